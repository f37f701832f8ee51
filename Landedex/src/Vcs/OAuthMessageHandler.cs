/*
 * Signs each outgoing HTTP request with an OAuth 1.0a Authorization header and then passes it to
 * the inner handler. SendAsync gathers the oauth_ values, the query parameters and any
 * form-encoded body into one sorted, encoded parameter string. It joins that string with the
 * method and base URI into the signature base string and signs it with RSA-SHA1 or HMAC-SHA1.
 * GetNonce and GetTimestamp supply the only changing inputs; overriding them with fixed values
 * makes the header the same for the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Vcs
{
    /// <summary>
    /// Signs each request with OAuth 1.0a (RFC 5849): RSA-SHA1 with the signing key when one is
    /// given (Stash), HMAC-SHA1 with the consumer and token secrets otherwise (Bitbucket).
    /// </summary>
    public class OAuthMessageHandler : DelegatingHandler
    {
        private readonly string _consumerKey;
        private readonly string _consumerSecret;
        private readonly string _token;
        private readonly string _tokenSecret;
        private readonly RSA _signingKey;

        public OAuthMessageHandler(HttpMessageHandler innerHandler, string consumerKey, string consumerSecret, string token, string tokenSecret, RSA signingKey = null)
            : base(innerHandler)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            _token = token;
            _tokenSecret = tokenSecret;
            _signingKey = signingKey;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The ordinal SortedDictionary only sets the order of the header's entries; the
            // signature is computed from the separately sorted list below.
            var oauth = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "oauth_consumer_key", _consumerKey },
                { "oauth_nonce", GetNonce() },
                { "oauth_signature_method", _signingKey != null ? "RSA-SHA1" : "HMAC-SHA1" },
                { "oauth_timestamp", GetTimestamp() },
                { "oauth_version", "1.0" }
            };
            // With no token, oauth_token is left out of both the signature and the header.
            if (!string.IsNullOrEmpty(_token))
                oauth.Add("oauth_token", _token);

            // The signed parameters are the query, a form-encoded body and the oauth_ values.
            var parameters = ParseForm(request.RequestUri.Query.TrimStart('?')).Concat(oauth).ToList();
            // A body is read only when it is form-encoded; any other body is not part of the
            // signature.
            if (request.Content?.Headers.ContentType?.MediaType == "application/x-www-form-urlencoded")
                parameters.AddRange(ParseForm(await request.Content.ReadAsStringAsync()));

            // Pairs are encoded first and then sorted as whole "key=value" strings, so duplicate
            // keys are ordered by value, e.g. a=2 and a=1 give "a=1&a=2".
            var normalized = string.Join("&", parameters
                .Select(p => Encode(p.Key) + "=" + Encode(p.Value))
                .OrderBy(p => p, StringComparer.Ordinal));
            var uri = request.RequestUri;
            var baseUri = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? "" : ":" + uri.Port) + uri.AbsolutePath;
            // The URI and parameter string are encoded again, so their own '&' and '=' become %26
            // and %3D and only the two joining '&' remain.
            var baseString = request.Method.Method.ToUpperInvariant() + "&" + Encode(baseUri) + "&" + Encode(normalized);

            byte[] signature;
            if (_signingKey != null)
            {
                signature = _signingKey.SignData(Encoding.ASCII.GetBytes(baseString), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            else
            {
                // The HMAC key is the encoded consumer secret, '&', and the encoded token secret;
                // a null token secret gives "secret&".
                using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(_consumerSecret) + "&" + Encode(_tokenSecret))))
                    signature = hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString));
            }
            // The signature is added only after signing, so it is never part of its own input.
            oauth.Add("oauth_signature", Convert.ToBase64String(signature));

            request.Headers.Authorization = new AuthenticationHeaderValue("OAuth",
                string.Join(", ", oauth.Select(p => Encode(p.Key) + "=\"" + Encode(p.Value) + "\"")));

            return await base.SendAsync(request, cancellationToken);
        }

        protected virtual string GetNonce()
        {
            return Guid.NewGuid().ToString("N");
        }

        protected virtual string GetTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        // RFC 3986 percent-encoding: all but the unreserved characters, upper-case hex.
        private static string Encode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseForm(string form)
        {
            // Empty pieces are dropped and each piece is split at its first '=' only, so values
            // may contain '='; a piece with no '=' gets an empty value.
            return form.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .Select(kv => new KeyValuePair<string, string>(Decode(kv[0]), kv.Length > 1 ? Decode(kv[1]) : ""));
        }

        private static string Decode(string value)
        {
            // '+' becomes a space before unescaping, as form encoding writes spaces.
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
