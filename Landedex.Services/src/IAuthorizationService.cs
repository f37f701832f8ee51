namespace Landedex.Services
{
    /// <summary>
    /// Checks callers by identity or token and by account access.
    /// </summary>
    public interface IAuthorizationService
    {
        /// <exception cref="AuthenticationException">Thrown when authentication or authorization failed.</exception>
        bool AuthorizeIdentity(string identityName);

        /// <exception cref="AuthenticationException">Thrown when authentication or authorization failed.</exception>
        bool AuthorizeToken(string authToken);

        /// <summary>
        /// Restricts to the system account.
        /// </summary>
        void AuthorizeSystemAccount();
        void AuthorizeAccount(int accountId);
        void AuthorizeAccount(string accountName);
    }
}
