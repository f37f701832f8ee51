/*
 * Stored credentials for each source control provider: GitHub, GitHub Enterprise, GitLab, VSO and
 * Stash. Each record carries an AuthMethod string, its provider's credential fields and a
 * Timestamp. GitHub also has an update request with the same fields but no Timestamp.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class GitHubAuthorization
    {
        public string AuthMethod { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class UpdateGitHubAuthorizationRequest
    {
        public string AuthMethod { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
    }

    public class GitHubEnterpriseAuthorization
    {
        public string Url { get; set; }
        public bool SkipSslCheck { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string AuthMethod { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class GitLabAuthorization
    {
        public string AuthMethod { get; set; }
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        /// <summary>
        /// ExpiresIn is a plain int beside the RefreshToken and Timestamp; nothing here turns them
        /// into an expiry time.
        /// </summary>
        public int ExpiresIn { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class VsoAuthorization
    {
        public string AuthMethod { get; set; }
        public string AccountName { get; set; }
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        /// <summary>
        /// Same token fields as GitLab, plus AccountName.
        /// </summary>
        public int ExpiresIn { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class StashAuthorization
    {
        public string Url { get; set; }
        public string AuthMethod { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ConsumerKey { get; set; }
        public string SigningKey { get; set; }
        public string OAuthToken { get; set; }
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// MemberwiseClone copies each field. All of them are strings or a DateTimeOffset, so
        /// assigning any field on the copy leaves the original unchanged.
        /// </summary>
        public StashAuthorization DeepClone()
        {
            return (StashAuthorization)MemberwiseClone();
        }
    }
}
