using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Landedex
{
    public static class HttpExtensions
    {
        /// <summary>
        /// Throws HttpRequestException for a status outside 2xx, with the method, address, status
        /// and the response body in its message.
        /// </summary>
        public static async Task EnsureSuccessfulResponse(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            string body = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
            throw new HttpRequestException(string.Format("{0} {1} returned {2} ({3}){4}",
                response.RequestMessage?.Method, response.RequestMessage?.RequestUri, (int)response.StatusCode, response.ReasonPhrase,
                string.IsNullOrEmpty(body) ? "" : ": " + body));
        }

        /// <summary>
        /// Posts the value as JSON with a Content-Length header, not in chunks, for servers that
        /// refuse chunked requests.
        /// </summary>
        public static Task<HttpResponseMessage> PostAsJsonUnchunkedAsync<T>(this HttpClient client, string requestUri, T value, CancellationToken cancellationToken)
        {
            var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
            return client.PostAsync(requestUri, content, cancellationToken);
        }
    }
}
