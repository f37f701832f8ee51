using System;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Landedex.BuildAgent.Api
{
    /// <summary>
    /// Calls the REST API of the build agent that runs the current job, at LANDEDEX_API_URL.
    /// StartLandedexBuild calls the Landedex server at LANDEDEX_URL instead.
    /// </summary>
    public static class RestBuildServices
    {
        private static readonly HttpClient client = new HttpClient();

        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        public static void UpdateBuildDetails(string version, string message, string commitId, DateTimeOffset? committed,
            string authorName, string authorEmail, string authorUsername, string committerName, string committerEmail, string committerUsername)
        {
            CallAgent(HttpMethod.Put, "api/build", new UpdateBuildDetailsRequest
            {
                Version = version,
                Message = message,
                CommitId = commitId,
                Committed = committed,
                AuthorName = authorName,
                AuthorEmail = authorEmail,
                AuthorUsername = authorUsername,
                CommitterName = committerName,
                CommitterEmail = committerEmail,
                CommitterUsername = committerUsername
            });
        }

        public static void AddBuildMessage(string message, BuildMessageCategory category, string details)
        {
            CallAgent(HttpMethod.Post, "api/build/messages", new AddBuildMessageRequest { Message = message, Category = category.ToString(), Details = details });
        }

        public static void AddCompilationMessage(string message, BuildMessageCategory category, string details,
            string fileName, int? line, int? column, string projectName, string projectFileName)
        {
            CallAgent(HttpMethod.Post, "api/build/compilationmessages", new AddBuildCompilationMessageRequest
            {
                Message = message,
                Category = category.ToString(),
                Details = details,
                FileName = fileName,
                Line = line,
                Column = column,
                ProjectName = projectName,
                ProjectFileName = projectFileName
            });
        }

        public static void SetBuildVariable(string name, string value)
        {
            CallAgent(HttpMethod.Post, "api/build/variables", new SetBuildVariableRequest { Name = name, Value = value });
        }

        public static void AddTest(string name, string framework, string fileName, TestOutcome? outcome, long? duration,
            string errorMessage, string errorStackTrace, string stdOut, string stdErr)
        {
            CallAgent(HttpMethod.Post, "api/tests", FillTest(new AddTestRequest(), name, framework, fileName, outcome, duration, errorMessage, errorStackTrace, stdOut, stdErr));
        }

        public static void UpdateTest(string name, string framework, string fileName, TestOutcome outcome, long duration,
            string errorMessage, string errorStackTrace, string stdOut, string stdErr)
        {
            CallAgent(HttpMethod.Put, "api/tests", FillTest(new UpdateTestRequest(), name, framework, fileName, outcome, duration, errorMessage, errorStackTrace, stdOut, stdErr));
        }

        private static AddTestRequest FillTest(AddTestRequest test, string name, string framework, string fileName, TestOutcome? outcome, long? duration,
            string errorMessage, string errorStackTrace, string stdOut, string stdErr)
        {
            test.TestName = name;
            test.TestFramework = framework;
            test.FileName = fileName;
            test.Outcome = outcome?.ToString();
            test.DurationMilliseconds = duration;
            test.ErrorMessage = errorMessage;
            test.ErrorStackTrace = errorStackTrace;
            test.StdOut = stdOut;
            test.StdErr = stdErr;
            return test;
        }

        /// <summary>
        /// Registers the artifact with the job; the answer says where and how to upload the file.
        /// </summary>
        public static AddArtifactResponse AddArtifact(string path, string fileName, string name, ArtifactType? type)
        {
            var response = CallAgent(HttpMethod.Post, "api/artifacts", new AddArtifactRequest { Path = path, FileName = fileName, Name = name, Type = type?.ToString() });
            return JsonConvert.DeserializeObject<AddArtifactResponse>(response, jsonSettings);
        }

        public static void UpdateArtifact(string path, string fileName, long size)
        {
            CallAgent(HttpMethod.Put, "api/artifacts", new UpdateArtifactRequest { FileName = fileName, Size = size });
        }

        /// <summary>
        /// Starts a build of the project through the server's REST API, authorized by the account API key.
        /// </summary>
        public static void StartLandedexBuild(string apiKey, string accountName, string projectSlug, string branch, Hashtable environmentVariables)
        {
            var request = new Landedex.Models.StartBuildRequest { AccountName = accountName, ProjectSlug = projectSlug, Branch = branch };
            if (environmentVariables != null)
            {
                foreach (DictionaryEntry variable in environmentVariables)
                {
                    request.EnvironmentVariables[variable.Key.ToString()] = variable.Value?.ToString();
                }
            }

            Send(HttpMethod.Post, new Uri(GetBaseUri("LANDEDEX_URL"), "api/builds"), request, apiKey);
        }

        private static string CallAgent(HttpMethod method, string path, object request)
        {
            return Send(method, new Uri(GetBaseUri("LANDEDEX_API_URL"), path), request, null);
        }

        private static Uri GetBaseUri(string variableName)
        {
            var url = Environment.GetEnvironmentVariable(variableName);
            if (string.IsNullOrEmpty(url))
            {
                throw new Exception(variableName + " environment variable is not set.");
            }
            return new Uri(url.TrimEnd('/') + "/");
        }

        private static string Send(HttpMethod method, Uri uri, object request, string apiKey)
        {
            var message = new HttpRequestMessage(method, uri)
            {
                Content = new StringContent(JsonConvert.SerializeObject(request, jsonSettings), Encoding.UTF8, "application/json")
            };
            if (apiKey != null)
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }

            using (var response = client.SendAsync(message).GetAwaiter().GetResult())
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("{0} {1} returned {2} {3}: {4}", method, uri, (int)response.StatusCode, response.ReasonPhrase, body));
                }
                return body;
            }
        }
    }
}
