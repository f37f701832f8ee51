/*
 * Sends a PATCH request whose body is a value serialized to JSON, returning the unawaited task
 * from the client's SendAsync with the caller's cancellation token.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy.GitHub
{
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PatchAsJsonAsync<T>(this HttpClient client, string requestUri, T value, CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            // An empty URI is rejected like a null one, with the same ArgumentNullException.
            if (String.IsNullOrEmpty(requestUri))
            {
                throw new ArgumentNullException("requestUri");
            }
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            ObjectContent<T> content = new ObjectContent<T>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = content };
            // The response status is not checked here, so callers must inspect it themselves.
            return client.SendAsync(request, cancellationToken);
        }
    }
}
