// Plain stand-in for the AWS Elastic Beanstalk API (query protocol) on this machine; moto does not
// serve the version and update calls. It knows the applications/environments it is started with
// (all "Ready"), keeps the versions created, checks an update's environment and version, and
// prints every call it receives. Signatures are not checked.
//   dotnet run --project stubs/ElasticBeanstalkServer -- http://127.0.0.1:5002/ <storage bucket> <app>/<env> ...
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Web;

namespace Landedex.Stubs
{
    public class ElasticBeanstalkServer : StandInServer<NameValueCollection>
    {
        private readonly string storageBucket;
        private readonly List<(string App, string Env, string Id)> environments = new List<(string, string, string)>();
        private readonly List<(string App, string Label)> versions = new List<(string, string)>();

        public ElasticBeanstalkServer(string prefix, string storageBucket, params string[] applicationEnvironments) : base(prefix)
        {
            this.storageBucket = storageBucket;
            foreach (var item in applicationEnvironments)
                environments.Add((item.Split('/')[0], item.Split('/')[1], "e-" + (environments.Count + 1)));
        }

        public static void Main(string[] args)
        {
            Run(new ElasticBeanstalkServer(args[0], args[1], args.Skip(2).ToArray()), $"Elastic Beanstalk stand-in listening on {args[0]}");
        }

        /// <summary>
        /// Keeps the form parameters of the call in Requests.
        /// </summary>
        protected override void Receive(HttpListenerContext context, MemoryStream body)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(body).ReadToEnd());
            Requests.Add(form);
            Console.WriteLine(string.Join("&", form.AllKeys.Select(k => k + "=" + form[k])));
            try { Reply(context.Response, 200, "text/xml", Handle(form)); }
            catch (ArgumentException ex) { Reply(context.Response, 400, "text/xml", $"<ErrorResponse><Error><Type>Sender</Type><Code>InvalidParameterValue</Code><Message>{SecurityElement.Escape(ex.Message)}</Message></Error><RequestId>1</RequestId></ErrorResponse>"); }
        }

        private string Handle(NameValueCollection form)
        {
            var action = form["Action"];
            string app = form["ApplicationName"], result;
            switch (action)
            {
                case "DescribeEnvironments":
                    var names = form.AllKeys.Where(k => k.StartsWith("EnvironmentNames.member.")).Select(k => form[k]).ToList();
                    result = Members("Environments", environments.Where(e => (app == null || e.App == app) && (names.Count == 0 || names.Contains(e.Env))).Select(EnvironmentXml));
                    break;
                case "DescribeApplicationVersions":
                    // Each version carries only its VersionLabel here; Elastic Beanstalk also
                    // returns ApplicationName, SourceBundle, dates and status for each.
                    result = Members("ApplicationVersions", versions.Where(v => v.App == app).Select(v => $"<VersionLabel>{v.Label}</VersionLabel>"));
                    break;
                case "CreateStorageLocation":
                    result = $"<S3Bucket>{storageBucket}</S3Bucket>";
                    break;
                case "CreateApplicationVersion":
                    if (!environments.Any(e => e.App == app))
                        throw new ArgumentException($"No Application named '{app}' found.");
                    if (versions.Any(v => v.App == app && v.Label == form["VersionLabel"]))
                        throw new ArgumentException($"Application Version {form["VersionLabel"]} already exists.");
                    versions.Add((app, form["VersionLabel"]));
                    // The result is empty here, where Elastic Beanstalk returns the description of
                    // the new ApplicationVersion.
                    result = "";
                    break;
                case "UpdateEnvironment":
                    var environment = environments.FirstOrDefault(e => e.Env == form["EnvironmentName"]);
                    if (environment.Env == null)
                        throw new ArgumentException($"No Environment found for EnvironmentName = '{form["EnvironmentName"]}'.");
                    if (!versions.Any(v => v.App == environment.App && v.Label == form["VersionLabel"]))
                        throw new ArgumentException($"No Application Version named '{form["VersionLabel"]}' found.");
                    // Nothing changes: the environment stays Ready and the result is empty, where
                    // Elastic Beanstalk moves it to Updating and returns its description.
                    result = "";
                    break;
                default:
                    throw new ArgumentException($"Action {action} is not served by this stand-in.");
            }
            return $"<{action}Response xmlns=\"http://elasticbeanstalk.amazonaws.com/docs/2010-12-01/\"><{action}Result>{result}</{action}Result><ResponseMetadata><RequestId>1</RequestId></ResponseMetadata></{action}Response>";
        }

        private static string EnvironmentXml((string App, string Env, string Id) e)
        {
            // Only EnvironmentId and Status, always Ready; Elastic Beanstalk also returns names,
            // version label, health and more.
            return $"<EnvironmentId>{e.Id}</EnvironmentId><Status>Ready</Status>";
        }

        private static string Members(string name, IEnumerable<string> items)
        {
            return $"<{name}>{string.Concat(items.Select(i => $"<member>{i}</member>"))}</{name}>";
        }
    }
}
