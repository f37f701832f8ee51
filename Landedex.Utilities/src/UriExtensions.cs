using System;

namespace Landedex.Utilities
{
    public static class UriExtensions
    {
        public static Uri RemoveUserInfo(this Uri uri)
        {
            // Only the scheme, host, any explicit port, path and query are kept, so the user info
            // and the fragment are dropped.
            return new Uri(string.Format(
                "{0}://{1}{2}",
                uri.Scheme,
                uri.Authority,
                uri.PathAndQuery));
        }

        public static Uri UpdateHost(this Uri uri, Uri hostUri)
        {
            // Path, query, fragment and user info come from uri, while the scheme, host and port
            // come from hostUri.
            return new UriBuilder(uri) { Scheme = hostUri.Scheme, Host = hostUri.Host, Port = hostUri.Port }.Uri;
        }
    }
}
