/*
 * Runs one build-agent command per process. Main checks that arguments exist, parses them once
 * into the shared static cmdLine, and picks a verb handler by a case-insensitive match on the verb
 * name. Each handler reads its options from cmdLine, converts and checks them, and passes the
 * result to a RestBuildServices call, or to UploadDownloadUtility for file transfers. An option
 * problem raises CommandLineParsingException, which the handler catches to print its own option
 * list before exiting with 1. A problem before any verb is chosen goes to PrintUsage instead. Any
 * other exception escapes to Main, which logs it and exits with 2, while a handler that returns
 * normally lets the process end with 0.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using Landedex.BuildAgent.Api;
using Landedex.BuildAgent.CommandLine;
using Landedex.BuildAgent.Api.Utils;
using System.Net;
using System.Threading.Tasks;

namespace Landedex.BuildAgent.CommandLine
{
    /// <summary>
    /// Holds no instance state. The one static field is written by Main and read by the verb
    /// handlers, so a handler may only run after parsing has succeeded.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set once in Main from the parsed arguments and never changed afterwards. The handlers
        /// read Options and Values from it without null checks, so calling one before the Parse
        /// assignment would throw a NullReferenceException and end with exit code 2.
        /// </summary>
        private static CommandLine cmdLine;

        /// <summary>
        /// Exit codes: 1 for usage or option errors, 2 for any other failure, 0 when the verb
        /// finishes. A verb that matches no branch shows the usage and exits with 1.
        /// </summary>
        static void Main(string[] args)
        {
            // Every verb handler runs inside this try, so any uncaught error gets a printed
            // message and a non-zero exit code instead of an unhandled crash.
            try
            {
                // Checked before parsing so that running with no arguments never reaches Parse
                // with an empty array. It goes straight to the CommandLineParsingException catch
                // below, which prints the general usage.
                if (args.Length == 0)
                {
                    throw new CommandLineParsingException("Missing arguments");
                }

                // If Parse throws CommandLineVerbMissingException or CommandLineParsingException,
                // control jumps to the matching catch below and the general command list is
                // printed.
                cmdLine = CommandLine.Parse(args);

                // Verbs are compared with OrdinalIgnoreCase, so "version", "VERSION" and "Version"
                // all select the same branch. The chain stops at the first match, and no verb runs
                // more than one handler.
                if (cmdLine.Verb.Equals("Version", StringComparison.OrdinalIgnoreCase))
                {
                    DisplayVersion();
                }
                else if (cmdLine.Verb.Equals("UpdateBuild", StringComparison.OrdinalIgnoreCase))
                {
                    // Every UpdateBuild option is optional, so this verb can succeed with no
                    // options at all.
                    UpdateBuild();
                }
                else if (cmdLine.Verb.Equals("AddMessage", StringComparison.OrdinalIgnoreCase))
                {
                    AddMessage();
                }
                else if (cmdLine.Verb.Equals("AddCompilationMessage", StringComparison.OrdinalIgnoreCase))
                {
                    AddCompilationMessage();
                }
                else if (cmdLine.Verb.Equals("SetVariable", StringComparison.OrdinalIgnoreCase))
                {
                    SetVariable();
                }
                else if (cmdLine.Verb.Equals("AddTest", StringComparison.OrdinalIgnoreCase))
                {
                    AddTest();
                }
                else if (cmdLine.Verb.Equals("UpdateTest", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateTest();
                }
                else if (cmdLine.Verb.Equals("PushArtifact", StringComparison.OrdinalIgnoreCase))
                {
                    PushArtifact();
                }
                else if (cmdLine.Verb.Equals("DownloadFile", StringComparison.OrdinalIgnoreCase))
                {
                    DownloadFile();
                }
                else if (cmdLine.Verb.Equals("StartLandedexBuild", StringComparison.OrdinalIgnoreCase))
                {
                    StartLandedexBuild();
                }
                else if (cmdLine.Verb.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                {
                    Exit();
                }
                else
                {
                    // Thrown inside the try so that the CommandLineParsingException catch shows
                    // this message with the general command list. No handler has run at this
                    // point, so nothing has been sent.
                    throw new CommandLineParsingException("Unknown command: " + cmdLine.Verb);
                }
            }
            catch (CommandLineVerbMissingException ex)
            {
                // Both parsing failures get the same response: the message, then the command list,
                // then exit code 1 from PrintUsage.
                PrintUsage(ex.Message);
            }
            catch (CommandLineParsingException ex)
            {
                PrintUsage(ex.Message);
            }
            catch (Exception ex)
            {
                // ToString includes the exception type, stack trace and any inner exceptions, so
                // the trace log keeps detail that the console line below leaves out, since that
                // line shows only Message.
                Trace.TraceError("Error in landedex.exe: {0}", ex.ToString());

                Console.WriteLine(ex.Message);
                // Exit is called explicitly because returning from Main would report 0 even though
                // the verb failed.
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Prints an optional error line, then the general command list, and ends the process.
        /// Because error defaults to null, the list can also be shown with no error line.
        /// </summary>
        static void PrintUsage(String error = null)
        {
            if (error != null)
            {
                Console.WriteLine("Error: " + error);
            }
            Console.WriteLine("");
            Console.WriteLine("Usage:");
            Console.WriteLine("");
            Console.WriteLine("  landedex <command> [-option value] [-option value] ...");
            Console.WriteLine("");
            Console.WriteLine("Commands:");
            Console.WriteLine("");
            Console.WriteLine("  Version                   - displays Landedex version.");
            Console.WriteLine("  AddMessage                - adds a new message to the current build job.");
            Console.WriteLine("  AddCompilationMessage     - adds a new compilation message to the current build job.");
            Console.WriteLine("  SetVariable               - set build session variable.");
            Console.WriteLine("  AddTest                   - adds a new test results to the current build job.");
            Console.WriteLine("  UpdateTest                - updates test results on the current build job.");
            Console.WriteLine("  PushArtifact              - uploads file to job artifacts storage.");
            Console.WriteLine("  DownloadFile              - download file from URL.");
            Console.WriteLine("  StartLandedexBuild        - starts a new Landedex build.");
            Console.WriteLine("  Exit                      - exit build job with success.");

            // PrintUsage never returns, so callers need nothing after it.
            Environment.Exit(1);
        }

        static void DisplayVersion()
        {
            // Reads AssemblyFileVersionAttribute from the running assembly and prints its Version
            // string. The false argument limits the lookup to this assembly itself. If the
            // attribute is absent, GetCustomAttribute returns null, the Version access throws, and
            // Main reports it with exit code 2.
            Console.WriteLine(((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false)).Version);
        }

        /// <summary>
        /// Collects every UpdateBuild option as a string, converts only -Committed, and sends them
        /// all in a single UpdateBuildDetails call. The date parse is the only local check that can
        /// fail.
        /// </summary>
        static void UpdateBuild()
        {
            try
            {
                string version = cmdLine.Options.ContainsKey("Version") ? cmdLine.Options["Version"] : null;
                string message = cmdLine.Options.ContainsKey("Message") ? cmdLine.Options["Message"] : null;
                string commitId = cmdLine.Options.ContainsKey("CommitId") ? cmdLine.Options["CommitId"] : null;
                string authorName = cmdLine.Options.ContainsKey("AuthorName") ? cmdLine.Options["AuthorName"] : null;
                string authorEmail = cmdLine.Options.ContainsKey("AuthorEmail") ? cmdLine.Options["AuthorEmail"] : null;
                string authorUsername = cmdLine.Options.ContainsKey("AuthorUsername") ? cmdLine.Options["AuthorUsername"] : null;
                string committerName = cmdLine.Options.ContainsKey("CommitterName") ? cmdLine.Options["CommitterName"] : null;
                string committerEmail = cmdLine.Options.ContainsKey("CommitterEmail") ? cmdLine.Options["CommitterEmail"] : null;
                string committerUsername = cmdLine.Options.ContainsKey("CommitterUsername") ? cmdLine.Options["CommitterUsername"] : null;
                // Every option is optional here. Absent ones are passed on as null.
                string committedStr = cmdLine.Options.ContainsKey("Committed") ? cmdLine.Options["Committed"] : null;

                // Stays null when -Committed is absent, so the service call receives no date at
                // all rather than a placeholder date.
                DateTimeOffset? committed = null;
                if (committedStr != null)
                {
                    // MinValue only fills the out parameter. It is never sent, because a failed
                    // parse throws before the assignment below could use it.
                    var parsedCommittedDateTime = DateTimeOffset.MinValue;
                    // TryParse uses the current culture. A value that does not parse is rejected
                    // rather than dropped.
                    if (DateTimeOffset.TryParse(committedStr, out parsedCommittedDateTime))
                    {
                        committed = parsedCommittedDateTime;
                    }
                    else
                    {
                        throw new CommandLineParsingException("Invalid Committed date/time specified.");
                    }
                }

                // Exceptions from this call other than CommandLineParsingException skip the catch
                // below and reach Main, which exits with 2.
                RestBuildServices.UpdateBuildDetails(version, message, commitId, committed, authorName, authorEmail, authorUsername, committerName, committerEmail, committerUsername);
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("UpdateBuild options:");
                Console.WriteLine("");
                Console.WriteLine("  -Version            - Build version.");
                Console.WriteLine("  -Message            - Build message.");
                Console.WriteLine("  -CommitId           - Build commit ID.");
                Console.WriteLine("  -Committed          - Commit date/time in RFC format.");
                Console.WriteLine("  -AuthorName         - Author name.");
                Console.WriteLine("  -AuthorEmail        - Author email.");
                Console.WriteLine("  -AuthorUsername     - Author username.");
                Console.WriteLine("  -CommitterName      - Committer name.");
                Console.WriteLine("  -CommitterEmail     - Committer email.");
                Console.WriteLine("  -CommitterUsername  - Committer username.");

                // Exit with 1 so an option error in this verb gets the same exit code as the
                // general usage errors. Without it the method would return, and Main would end the
                // process with 0.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Requires a message. Category and details are optional and are passed to AddBuildMessage
        /// exactly as parsed.
        /// </summary>
        static void AddMessage()
        {
            try
            {
                string message = null;
                // A named -Message wins over a bare word. Only the first bare word is used.
                if (cmdLine.Options.ContainsKey("Message"))
                {
                    message = cmdLine.Options["Message"];
                }
                else if (cmdLine.Values.Count > 0)
                {
                    // For example, if Values holds ["Build started", "x"], the message is "Build
                    // started" and "x" is ignored.
                    message = cmdLine.Values[0];
                }
                else
                {
                    throw new CommandLineParsingException("-Message parameter is not specified.");
                }

                string categoryString = cmdLine.Options.ContainsKey("Category") ? cmdLine.Options["Category"] : null;
                // With no -Category given, the enum's default value is sent.
                BuildMessageCategory category = default(BuildMessageCategory);
                // Enum.TryParse also accepts numeric strings and comma-separated names.
                if (categoryString != null && !Enum.TryParse(categoryString, true, out category))
                {
                    // A rejected value stops here, before the service call, so nothing is sent for
                    // a bad category.
                    throw new CommandLineParsingException("-Category parameter value can be Information, Warning or Error.");
                }

                string details = cmdLine.Options.ContainsKey("Details") ? cmdLine.Options["Details"] : null;

                RestBuildServices.AddBuildMessage(message, category, details);
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("AddMessage options:");
                Console.WriteLine("");
                Console.WriteLine("  -Message    - Required. Message to push.");
                Console.WriteLine("  -Category   - Message category: Information, Warning or Error.");
                Console.WriteLine("  -Details    - Additional information.");

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Uses the same message and category rules as AddMessage, then adds the location fields.
        /// Every parsed value, null ones included, goes straight to AddCompilationMessage.
        /// </summary>
        static void AddCompilationMessage()
        {
            try
            {
                string message = null;
                if (cmdLine.Options.ContainsKey("Message"))
                {
                    message = cmdLine.Options["Message"];
                }
                else if (cmdLine.Values.Count > 0)
                {
                    message = cmdLine.Values[0];
                }
                else
                {
                    throw new CommandLineParsingException("-Message parameter is not specified.");
                }

                string categoryString = cmdLine.Options.ContainsKey("Category") ? cmdLine.Options["Category"] : null;
                BuildMessageCategory category = default(BuildMessageCategory);
                if (categoryString != null && !Enum.TryParse(categoryString, true, out category))
                {
                    throw new CommandLineParsingException("-Category parameter value can be Information, Warning or Error.");
                }

                string details = cmdLine.Options.ContainsKey("Details") ? cmdLine.Options["Details"] : null;

                string fileName = cmdLine.Options.ContainsKey("FileName") ? cmdLine.Options["FileName"] : null;

                // Int32.TryParse accepts a leading sign and surrounding whitespace, so "-5" and "
                // 12 " become numbers. "12a", or a value beyond Int32 range such as "3000000000",
                // fails and is reported.
                int? line = null;
                if (cmdLine.Options.ContainsKey("Line"))
                {
                    int lineNumber;
                    if (Int32.TryParse(cmdLine.Options["Line"], out lineNumber))
                    {
                        line = lineNumber;
                    }
                    else
                    {
                        throw new CommandLineParsingException("-Line parameter value must be a number.");
                    }
                }

                int? column = null;
                // The lookup is case-insensitive, so this matches -Column as shown in the help
                // text.
                if (cmdLine.Options.ContainsKey("column"))
                {
                    int columnNumber;
                    if (Int32.TryParse(cmdLine.Options["column"], out columnNumber))
                    {
                        column = columnNumber;
                    }
                    else
                    {
                        throw new CommandLineParsingException("-Column parameter value must be a number.");
                    }
                }

                string projectName = cmdLine.Options.ContainsKey("ProjectName") ? cmdLine.Options["ProjectName"] : null;
                string projectFileName = cmdLine.Options.ContainsKey("ProjectFileName") ? cmdLine.Options["ProjectFileName"] : null;

                // Line and column stay null when not given, so the service receives no position
                // rather than zero.
                RestBuildServices.AddCompilationMessage(message, category, details, fileName, line, column, projectName, projectFileName);
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("AddCompilationMessage options:");
                Console.WriteLine("");
                Console.WriteLine("  -Message          - Required. Message to push.");
                Console.WriteLine("  -Category         - Message category: Information, Warning or Error.");
                Console.WriteLine("  -Details          - Additional information.");
                Console.WriteLine("  -FileName         - File name where error or warning occured.");
                Console.WriteLine("  -Line             - Line number within the file.");
                Console.WriteLine("  -Column           - Column number.");
                Console.WriteLine("  -ProjectName      - Project name.");
                Console.WriteLine("  -ProjectFileName  - Project file path.");

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Both -Name and -Value must be present, and unlike the message verbs neither falls back
        /// to a bare word. Only the key's presence is tested, so a value that is present but empty
        /// passes.
        /// </summary>
        static void SetVariable()
        {
            try
            {
                string name = null;
                if (cmdLine.Options.ContainsKey("Name"))
                {
                    name = cmdLine.Options["Name"];
                }
                else
                {
                    throw new CommandLineParsingException("-Name parameter is not specified.");
                }

                string value = null;
                if (cmdLine.Options.ContainsKey("Value"))
                {
                    value = cmdLine.Options["Value"];
                }
                else
                {
                    throw new CommandLineParsingException("-Value parameter is not specified.");
                }

                // Reached only after both checks, so from this path SetBuildVariable never
                // receives a null name or value.
                RestBuildServices.SetBuildVariable(name, value);
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("SetVariable options:");
                Console.WriteLine("");
                Console.WriteLine("  -Name    - Required. Environment variable name.");
                Console.WriteLine("  -Value   - Required. Environment variable value.");

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Resolves the artifact path, type and verbosity, then uploads through
        /// UploadDownloadUtility, which streams its progress text to the console.
        /// </summary>
        static void PushArtifact()
        {
            // Built before the try block so the help text can list the same names.
            string artifactTypes = String.Join(", ", Enum.GetNames(typeof(ArtifactType)));
            string uploadVerbosityVariants = String.Join(", ", Enum.GetNames(typeof(UploadVerbosity)));

            try
            {
                string path = null;
                if (cmdLine.Options.ContainsKey("Path"))
                {
                    path = cmdLine.Options["Path"];
                }
                else if (cmdLine.Values.Count > 0)
                {
                    path = cmdLine.Values[0];
                }
                else
                {
                    throw new CommandLineParsingException("Artifact path is not specified.");
                }

                string typeString = cmdLine.Options.ContainsKey("Type") ? cmdLine.Options["Type"] : null;
                // Auto stays the type when -Type is absent.
                ArtifactType type = ArtifactType.Auto;
                if (typeString != null && !Enum.TryParse(typeString, true, out type))
                {
                    // The list of allowed values comes from the enum itself, so adding an
                    // ArtifactType member changes this message and the help text with no further
                    // edits.
                    throw new CommandLineParsingException("-Type parameter value can be: " + artifactTypes);
                }

                string fileName = cmdLine.Options.ContainsKey("FileName") ? cmdLine.Options["FileName"] : null;

                string deploymentName = cmdLine.Options.ContainsKey("DeploymentName") ? cmdLine.Options["DeploymentName"] : null;

                Uri pathUri;
                // An absolute URI (including a rooted Windows path such as "C:\a.zip") is kept
                // as-is. Anything else is put under the current directory after its leading
                // slashes are removed. For example, "/out/a.zip" run in "/work" becomes
                // "/work/out/a.zip".
                if (!Uri.TryCreate(path, UriKind.Absolute, out pathUri))
                {
                    // TrimStart strips both kinds of separator because Path.Combine returns its
                    // second argument alone when that argument is rooted, which would drop the
                    // current directory.
                    path = Path.Combine(Environment.CurrentDirectory, path.TrimStart('\\', '/'));
                    // GetFullPath folds "." and ".." segments, so "../a.zip" run in "/work/out"
                    // becomes "/work/a.zip". Invalid path characters make it throw an exception
                    // that is not a parsing error, so Main handles it and exits with 2.
                    path = Path.GetFullPath(path);
                }

                string uploadVerbosityString = cmdLine.Options.ContainsKey("Verbosity") ? cmdLine.Options["Verbosity"] : null;
                // Normal is kept when -Verbosity is absent, matching the "(default)" note in the
                // help text.
                UploadVerbosity uploadVerbosity = UploadVerbosity.Normal;
                if (uploadVerbosityString != null && !Enum.TryParse(uploadVerbosityString, true, out uploadVerbosity))
                {
                    throw new CommandLineParsingException("-Verbosity parameter value can be: " + uploadVerbosityVariants);
                }

                // Layout is left to the utility: the callback writes each piece of text as given,
                // with no newline added.
                UploadDownloadUtility.UploadArtifact(path, fileName, deploymentName, type, uploadVerbosity, (text) => Console.Write(text));
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("PushArtifact options:");
                Console.WriteLine("");
                Console.WriteLine("  -Path            - Local path to artifact file or directory.");
                Console.WriteLine("  -FileName        - Artifact file name in the cloud storage.");
                Console.WriteLine("  -DeploymentName  - Deployment name.");
                Console.WriteLine("  -Type            - Type. \"Auto\" if not specified. Possible values: " + artifactTypes);
                Console.WriteLine("  -Verbosity       - Upload progress to display:");
                Console.WriteLine("                        - Normal (default) - detailed percentage;");
                Console.WriteLine("                        - Minimal          - display 100% only when upload completed;");
                Console.WriteLine("                        - Quiet            - no output at all.");

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Needs a URL. It derives the local file name from that URL when -FileName is absent,
        /// resolves the name against the current directory, and blocks until the download ends.
        /// </summary>
        static void DownloadFile()
        {
            try
            {
                string url = null;
                if (cmdLine.Options.ContainsKey("Url"))
                {
                    url = cmdLine.Options["Url"];
                }
                else if (cmdLine.Values.Count > 0)
                {
                    url = cmdLine.Values[0];
                }
                else
                {
                    throw new CommandLineParsingException("-Url is not specified.");
                }

                string fileName = cmdLine.Options.ContainsKey("FileName") ? cmdLine.Options["FileName"] : null;

                int? timeout = null;
                // A timeout that does not parse is silently ignored and stays null.
                if (cmdLine.Options.ContainsKey("timeout"))
                {
                    var t = 0;
                    // For example, "30000" gives 30000, while "30s" leaves timeout null, so the
                    // utility receives null.
                    if (Int32.TryParse(cmdLine.Options["timeout"], out t))
                    {
                        timeout = t;
                    }
                }

                // new Uri(url) throws UriFormatException for a relative or malformed URL. That is
                // not a CommandLineParsingException, so it reaches Main and exits with 2. The URL
                // is parsed here only when the name has to be derived from it.
                if (fileName == null)
                {
                    // try determining filename from url
                    var path = new Uri(url).AbsolutePath;
                    if (path != "/")
                    {
                        fileName = path.Substring(path.LastIndexOf('/') + 1);
                    }
                    // still null
                    if (fileName == null)
                    {
                        throw new CommandLineParsingException("Parameter -FileName is not set");
                    }
                }

                Uri pathUri;
                // Same rule as PushArtifact: a relative name lands in the current directory with
                // its leading slashes removed.
                if (!Uri.TryCreate(fileName, UriKind.Absolute, out pathUri))
                {
                    // This runs after the name is derived, so a derived "a.zip" also lands in the
                    // current directory.
                    fileName = Path.Combine(Environment.CurrentDirectory, fileName.TrimStart('\\', '/'));
                    fileName = Path.GetFullPath(fileName);
                }

                // using HTTPS we should state what protocol was used
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // Wait blocks until the download ends. Any failure surfaces as an
                // AggregateException and is handled in Main, which exits with 2.
                Task.Run(() => UploadDownloadUtility.DownloadFile(url, fileName, timeout, (text) => Console.Write(text))).Wait();
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("DownloadFile options:");
                Console.WriteLine("");
                Console.WriteLine("  -Url             - URL of the file to download.");
                Console.WriteLine("  -FileName        - Optional. Local file name.");
                Console.WriteLine("  -Timeout         - optional. Request timeout in milliseconds. 60000 if not specified.");

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// AddTest and UpdateTest share one parser. The flag only selects the service call and
        /// decides whether outcome and duration are required.
        /// </summary>
        static void AddTest()
        {
            AddOrUpdateTest(true);
        }

        static void UpdateTest()
        {
            AddOrUpdateTest(false);
        }

        /// <summary>
        /// Both verbs need a name, a framework and a file name. Only UpdateTest also requires an
        /// outcome and a duration, and those are checked after parsing so bad values are still
        /// reported first.
        /// </summary>
        static void AddOrUpdateTest(bool add)
        {
            // cmdName only labels the help heading, so both verbs print the same option list under
            // their own name.
            var cmdName = add ? "AddTest" : "UpdateTest";
            // Built outside the try so that the Outcome error message and the help text list the
            // same TestOutcome names.
            string testOutcomes = String.Join(", ", Enum.GetNames(typeof(TestOutcome)));

            try
            {
                string name = null;
                if (cmdLine.Options.ContainsKey("Name"))
                {
                    name = cmdLine.Options["Name"];
                }
                else if (cmdLine.Values.Count > 0)
                {
                    name = cmdLine.Values[0];
                }
                else
                {
                    throw new CommandLineParsingException("-Name parameter is not specified.");
                }

                // Checks run in the order name, framework, file name, so only the first missing
                // value is reported on each run.
                string framework = cmdLine.Options.ContainsKey("Framework") ? cmdLine.Options["Framework"] : null;
                if (framework == null)
                {
                    throw new CommandLineParsingException("-Framework parameter is not specified.");
                }

                // The lookups are case-insensitive, so "fileName" matches -FileName.
                string fileName = cmdLine.Options.ContainsKey("fileName") ? cmdLine.Options["fileName"] : null;
                if (fileName == null)
                {
                    throw new CommandLineParsingException("-FileName parameter is not specified.");
                }

                // These four values are free text and optional for both verbs. Absent ones are
                // sent as null.
                string errorMessage = cmdLine.Options.ContainsKey("errorMessage") ? cmdLine.Options["errorMessage"] : null;
                string errorStackTrace = cmdLine.Options.ContainsKey("errorStackTrace") ? cmdLine.Options["errorStackTrace"] : null;
                string stdOut = cmdLine.Options.ContainsKey("stdOut") ? cmdLine.Options["stdOut"] : null;
                string stdErr = cmdLine.Options.ContainsKey("stdErr") ? cmdLine.Options["stdErr"] : null;

                TestOutcome? outcome = null;
                if (cmdLine.Options.ContainsKey("outcome"))
                {
                    // Passed only fills the out parameter. outcome stays null unless the parse
                    // succeeds, and a failed parse throws.
                    var testOutcome = TestOutcome.Passed;
                    if (Enum.TryParse(cmdLine.Options["outcome"], true, out testOutcome))
                    {
                        outcome = testOutcome;
                    }
                    else
                    {
                        throw new CommandLineParsingException(String.Format("-Outcome parameter value can be {0}.", testOutcomes));
                    }
                }

                // Duration is in milliseconds and parsed as Int64, so values past Int32 range are
                // accepted.
                long? duration = null;
                if (cmdLine.Options.ContainsKey("duration"))
                {
                    long durationMilliseconds;
                    if (Int64.TryParse(cmdLine.Options["duration"], out durationMilliseconds))
                    {
                        duration = durationMilliseconds;
                    }
                    else
                    {
                        throw new CommandLineParsingException("-Duration parameter value must be a number.");
                    }
                }

                // For AddTest, a missing outcome or duration is sent as null instead of being
                // rejected.
                if (add)
                {
                    RestBuildServices.AddTest(name, framework, fileName, outcome, duration, errorMessage, errorStackTrace, stdOut, stdErr);
                }
                else
                {
                    // The update call takes non-nullable values, so both must be present before
                    // it.
                    if (!outcome.HasValue)
                    {
                        throw new CommandLineParsingException("-Outcome value is not specified.");
                    }
                    if (!duration.HasValue)
                    {
                        throw new CommandLineParsingException("-Duration value is not specified.");
                    }

                    RestBuildServices.UpdateTest(name, framework, fileName, outcome.Value, duration.Value, errorMessage, errorStackTrace, stdOut, stdErr);
                }
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine(cmdName + " options:");
                Console.WriteLine("");
                Console.WriteLine("  -Name             - Required. The name of test.");
                Console.WriteLine("  -Framework        - Required. The name of testing framework, e.g. NUnit, xUnit, MSTest.");
                Console.WriteLine("  -FileName         - Required. File name containg test.");
                Console.WriteLine("  -Outcome          - Test outcome: " + testOutcomes);
                Console.WriteLine("  -Duration         - Test duration in milliseconds.");
                Console.WriteLine("  -ErrorMessage     - Error message of failed test.");
                Console.WriteLine("  -ErrorStackTrace  - Error stack trace of failed test.");
                Console.WriteLine("  -StdOut           - Standard console output from the test.");
                Console.WriteLine("  -StdErr           - Error output from the test.");

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Checks the API key and project slug, turns the environment-variables string into a
        /// Hashtable, and asks RestBuildServices to start the build. Account name and branch pass
        /// through unchecked and are null when absent.
        /// </summary>
        static void StartLandedexBuild()
        {
            try
            {
                string apiKey = cmdLine.Options.ContainsKey("ApiKey") ? cmdLine.Options["ApiKey"] : null;
                string accountName = cmdLine.Options.ContainsKey("AccountName") ? cmdLine.Options["AccountName"] : null;
                string projectSlug = cmdLine.Options.ContainsKey("ProjectSlug") ? cmdLine.Options["ProjectSlug"] : null;
                string branch = cmdLine.Options.ContainsKey("Branch") ? cmdLine.Options["Branch"] : null;
                string environmentVariables = cmdLine.Options.ContainsKey("EnvironmentVariables") ? cmdLine.Options["EnvironmentVariables"] : null;
                // Empty values count as missing, the same as absent ones.
                if (String.IsNullOrEmpty(apiKey))
                {
                    throw new CommandLineParsingException("-ApiKey parameter is not specified.");
                }
                if (String.IsNullOrEmpty(projectSlug))
                {
                    throw new CommandLineParsingException("-ProjectSlug parameter is not specified.");
                }

                // Stays null when the option is absent or empty, so the service call gets null
                // rather than an empty table.
                Hashtable envVariables = null;
                if (!String.IsNullOrEmpty(environmentVariables))
                {
                    envVariables = new Hashtable();
                    // Parses "a=1, b=2" into {a: "1", b: "2"}. Empty entries between commas are
                    // skipped, and a repeated name keeps its last value.
                    foreach (var keyValue in environmentVariables.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Only the entry's outer spaces are trimmed, and the split stops at the
                        // first '='. So " b = 2 " gives name "b " and value " 2", "x=a=b" gives
                        // name "x" with value "a=b", and "x=" gives an empty value. An entry with
                        // no '=', such as "debug", throws.
                        var kv = keyValue.Trim().Split(new[] { '=' }, 2);
                        if (kv.Length < 2)
                        {
                            throw new CommandLineParsingException("-EnvironmentVariables entries must be in the form name=value.");
                        }
                        // Hashtable keys use case-sensitive string equality here, so "A=1,a=2"
                        // stores two separate entries.
                        envVariables[kv[0]] = kv[1];
                    }
                }

                RestBuildServices.StartLandedexBuild(apiKey, accountName, projectSlug, branch, envVariables);
            }
            catch (CommandLineParsingException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("StartLandedexBuild options:");
                Console.WriteLine("");
                Console.WriteLine("  -ApiKey                 - Required. Landedex account API key.");
                Console.WriteLine("  -AccountName            - Optional. Landedex account name.");
                Console.WriteLine("  -ProjectSlug            - Required. Project slug (from URL).");
                Console.WriteLine("  -Branch                 - Optional. Default project branch is used if not specified.");
                Console.WriteLine("  -EnvironmentVariables   - Optional. Environment variables in the form var1=value1,var2=value2, ...");

                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Ends the process at once with exit code 253 and prints nothing.
        /// </summary>
        static void Exit()
        {
            // Because 253 differs from 0, 1 and 2, a caller can tell this verb apart from normal
            // success and from the error exits above.
            Environment.Exit(253);
        }
    }
}
