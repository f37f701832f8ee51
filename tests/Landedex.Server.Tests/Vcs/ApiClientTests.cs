/*
 * Tests two outgoing HTTP clients against fixed expectations: VsoApi, served by a local listener,
 * and an OAuth 1.0a signing handler, whose request is captured by an in-memory handler. The first
 * test checks the URL built from a repository path, the Basic header made from a personal access
 * token and the mapping of the commit JSON. The second pins the nonce and the timestamp so the
 * Authorization header comes out the same on every run.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Vcs;
using Landedex.Vcs.VisualStudioOnline;
using Xunit;

namespace Landedex.Server.Tests.Vcs
{
    public class ApiClientTests
    {
        [Fact]
        public async Task VsoApiGetsAGitCommitWithThePersonalAccessToken()
        {
            using var server = new LocalHttpListener();
            // The listener answers with this commit JSON, and its task yields the request it
            // received.
            var served = server.Answer(200, @"{
                    ""commitId"": ""be67f8871a4d2c75f13a51c1d3c30ac0d74d4ef4"",
                    ""author"": { ""name"": ""Norman Paulk"", ""email"": ""norman@localhost"", ""date"": ""2014-06-30T18:10:55Z"" },
                    ""committer"": { ""name"": ""Chuck Reinhart"", ""email"": ""chuck@localhost"", ""date"": ""2014-06-30T18:12:00Z"" },
                    ""comment"": ""Better description for hello world"",
                    ""changes"": [
                        { ""item"": { ""path"": ""/MyWebSite"", ""isFolder"": true }, ""changeType"": ""edit"" },
                        { ""item"": { ""path"": ""/MyWebSite/Views/Home/_Home.cshtml"" }, ""changeType"": ""edit"" } ]
                }");

            // The second URL is a template whose {0} takes the first segment after git/ in the
            // repository path; the token is the last argument.
            var api = new VsoApi(server.Url, server.Url + "{0}/DefaultCollection/_apis/", null, "pat-secret");
            // git/fabrikam/Fiber Project/web splits into fabrikam for the template, the project
            // Fiber Project and the repository web, as the asserted URL shows.
            var commit = await api.GetCommit("git/fabrikam/Fiber Project/web", "be67f8871a4d2c75f13a51c1d3c30ac0d74d4ef4");

            var request = await served;
            Assert.Equal("GET", request.Method);
            // The space in the project name is escaped as %20, and the query carries
            // changeCount=1000 and api-version=1.0.
            Assert.Equal("/fabrikam/DefaultCollection/_apis/git/Fiber%20Project/repositories/web/commits/be67f8871a4d2c75f13a51c1d3c30ac0d74d4ef4?changeCount=1000&api-version=1.0", request.RawUrl);
            // Basic auth with an empty user name: the base64 of a colon followed by the token.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(":pat-secret")), request.Authorization);

            Assert.Equal("be67f8871a4d2c75f13a51c1d3c30ac0d74d4ef4", commit.CommitId);
            Assert.Equal("Norman Paulk", commit.AuthorName);
            Assert.Equal("chuck@localhost", commit.CommitterEmail);
            Assert.Equal("Better description for hello world", commit.Message);
            // Timestamp is taken from the committer's date, not the author's.
            Assert.Equal(new DateTimeOffset(2014, 6, 30, 18, 12, 0, TimeSpan.Zero), commit.Timestamp);
            // The folder change, marked isFolder, is left out of CommitFiles.
            Assert.Equal(new[] { "/MyWebSite/Views/Home/_Home.cshtml" }, commit.CommitFiles);
        }

        /// <summary>
        /// Stores the last request sent and answers 200 without touching the network, so the
        /// handler under test can be inspected afterwards.
        /// </summary>
        class Recorder : HttpMessageHandler
        {
            public HttpRequestMessage Sent;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Sent = request;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// Replaces the two values that OAuth varies per request with constants, which makes the
        /// signature repeatable.
        /// </summary>
        class FixedNonceHandler : OAuthMessageHandler
        {
            public FixedNonceHandler(HttpMessageHandler inner, string consumerKey, string consumerSecret, string token, string tokenSecret)
                : base(inner, consumerKey, consumerSecret, token, tokenSecret) { }

            protected override string GetNonce()
            {
                return "kYjzVBB8Y0ZFabxSWbWovY3uYSQ2pTgmZeNu2VS4cg";
            }

            protected override string GetTimestamp()
            {
                return "1318622958";
            }
        }

        // Twitter's documented OAuth 1.0a example ("Creating a signature"), signed with HMAC-SHA1.
        [Fact]
        public async Task OAuthMessageHandlerSignsTheDocumentedExample()
        {
            var recorder = new Recorder();
            var handler = new FixedNonceHandler(recorder, "xvz1evFS4wEEPTGEFPHBog", "kAcSOqF21Fu85e7zjz7ZN2U4ZRhfV3WpwPAoE3Z7kBw",
                "379629081-TrCcUDmFiGpMDrEGElAFRpVFFO2IwXVlP3tqZFKd", "LswwdoUaIvS8ltyTt5jkRh4J50vUPVVHtR2YPi5kE");
            using var client = new HttpClient(handler);

            // Under OAuth 1.0a the signature base string covers the include_entities query
            // parameter and the form's status field, so the expected signature matches only if the
            // handler reads both.
            await client.PostAsync("https://api.twitter.com/1.1/statuses/update.json?include_entities=true",
                new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("status", "Hello Ladies + Gentlemen, a signed OAuth request!") }));

            Assert.Equal("OAuth", recorder.Sent.Headers.Authorization.Scheme);
            // Parameters appear sorted by name, each value quoted and percent-encoded, so the
            // signature's + and = show as %2B and %3D.
            Assert.Equal("oauth_consumer_key=\"xvz1evFS4wEEPTGEFPHBog\", oauth_nonce=\"kYjzVBB8Y0ZFabxSWbWovY3uYSQ2pTgmZeNu2VS4cg\", " +
                "oauth_signature=\"hCtSmYh%2BiHYCEqBWrE7C7hYmtUk%3D\", oauth_signature_method=\"HMAC-SHA1\", oauth_timestamp=\"1318622958\", " +
                "oauth_token=\"379629081-TrCcUDmFiGpMDrEGElAFRpVFFO2IwXVlP3tqZFKd\", oauth_version=\"1.0\"",
                recorder.Sent.Headers.Authorization.Parameter);
        }
    }
}
