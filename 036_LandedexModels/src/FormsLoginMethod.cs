namespace Landedex.Models
{
    /// <summary>
    /// Members take ints in declaration order, so insert new methods only at the end.
    /// </summary>
    public enum FormsLoginMethod
    {
        Credentials,
        GitHub,
        Bitbucket,
        Vsts,
        GitLab,
        APIv1,
        APIv2
    }
}
