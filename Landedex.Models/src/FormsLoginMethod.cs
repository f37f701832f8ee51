namespace Landedex.Models
{
    /// <summary>
    /// Members take ints in declaration order, so insert new methods only at the end.
    /// </summary>
    public enum FormsLoginMethod
    {
        Credentials,
        GitHubOAuth,
        BitbucketOAuth,
        VstsOAuth,
        GitLabOAuth,
        Apiv1,
        Apiv2,
        // A sign-in with user name and password is a credentials login; a user's "v2." API
        // token is an API v2 login, and an account's API token an API v1 login.
        Standard = Credentials,
        Token = Apiv2,
        BuildWorkerApi = Apiv1
    }
}
