/*
 * Turns a command-line verb and its options into one call on the build agent's services. Main
 * parses the arguments once into the shared cmdLine field, matches the verb without regard to
 * case, and hands off to one private method per verb. Each verb method reads its options from
 * cmdLine, checks and converts them, then calls RestBuildServices or UploadDownloadUtility, or
 * ends the process. An option error is thrown as CommandLineParsingException and caught inside the
 * same verb method, which prints that verb's option list and exits with code 1. Any other
 * exception escapes to Main, which prints its message and exits with code 2.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Landedex.BuildAgent.Api.CommandLine;
using Landedex.BuildAgent.Api.Utils;

namespace Landedex.BuildAgent.Api.CommandLine
{
    /// <summary>
    /// Its only state is the parsed command line; every member is static and runs once per process.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set by Main before any verb method runs, then read by all of them. If parsing throws, it
        /// stays null, but then no verb method is called.
        /// </summary>
        static CommandLine cmdLine;

        /// <summary>
        /// Exit codes: 1 after usage or option errors, 2 for any other failure, 99101 from the Exit
        /// verb, otherwise the normal 0. An unrecognised verb shows the usage and ends with 1.
        /// </summary>
        static void Main(string[] args)
        {
            // Option errors thrown inside a verb method never reach these handlers, because that
            // method prints its own help and calls Environment.Exit first. Only errors thrown in
            // Main itself, and non-parsing exceptions from the verbs, arrive here.
            try
            {
                // Checked before parsing, so a bare "landedex" prints "Error: Missing arguments"
                // and the general usage, then exits with code 1.
                if (args.Length == 0)
                {
                    throw new CommandLineParsingException("Missing arguments");
                }
                // A duplicate option throws ArgumentException from Parse and so lands in the
                // generic handler with exit code 2, not in the usage output.
                cmdLine = CommandLine.Parse(args);
                // Each comparison uses OrdinalIgnoreCase, so "version", "VERSION" and "Version"
                // all select this branch. The chain is tested from top to bottom and the first
                // match wins.
                if (cmdLine.Verb.Equals("Version", StringComparison.OrdinalIgnoreCase))
                {
                    // Prints the version and returns normally, so the process ends with exit code
                    // 0.
                    DisplayVersion();
                }
                else if (cmdLine.Verb.Equals("UpdateBuild", StringComparison.OrdinalIgnoreCase))
                {
                    // Sends commit and version details for the current build. Every option is
                    // optional.
                    UpdateBuild();
                }
                else if (cmdLine.Verb.Equals("AddMessage", StringComparison.OrdinalIgnoreCase))
                {
                    // Pushes a plain build message with an optional category and details.
                    AddMessage();
                }
                else if (cmdLine.Verb.Equals("AddCompilationMessage", StringComparison.OrdinalIgnoreCase))
                {
                    // Pushes a build message that also carries file, line, column and project
                    // information.
                    AddCompilationMessage();
                }
                else if (cmdLine.Verb.Equals("SetVariable", StringComparison.OrdinalIgnoreCase))
                {
                    // Needs both -Name and -Value. There is no positional form.
                    SetVariable();
                }
                else if (cmdLine.Verb.Equals("AddTest", StringComparison.OrdinalIgnoreCase))
                {
                    // AddTest and UpdateTest below both go through AddOrUpdateTest. The two verbs
                    // differ only in which fields are required and which service call is made.
                    AddTest();
                }
                else if (cmdLine.Verb.Equals("UpdateTest", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateTest();
                }
                else if (cmdLine.Verb.Equals("PushArtifact", StringComparison.OrdinalIgnoreCase))
                {
                    // Uploads a local file or directory as a job artifact, with progress written
                    // to the console.
                    PushArtifact();
                }
                else if (cmdLine.Verb.Equals("DownloadFile", StringComparison.OrdinalIgnoreCase))
                {
                    DownloadFile();
                }
                else if (cmdLine.Verb.Equals("StartLandedexBuild", StringComparison.OrdinalIgnoreCase))
                {
                    // Starts a new build from this command line, keyed by an API key and project
                    // slug.
                    StartLandedexBuild();
                }
                else if (cmdLine.Verb.Equals("RegisterXamarinLicense", StringComparison.OrdinalIgnoreCase))
                {
                    RegisterXamarinLicense();
                }
                else if (cmdLine.Verb.Equals("UnregisterXamarinLicense", StringComparison.OrdinalIgnoreCase))
                {
                    UnregisterXamarinLicense();
                }
                else if (cmdLine.Verb.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                {
                    // Exit is dispatched like any other verb, so "landedex exit" in lower case
                    // also ends the process with its special code.
                    Exit();
                }
                else
                {
                    // Thrown inside the try so the handler below prints the general usage. For
                    // example, "landedex Foo" prints "Error: Unknown command: Foo" and exits with
                    // code 1.
                    throw new CommandLineParsingException("Unknown command: " + cmdLine.Verb);
                }
            }
            catch (CommandLineVerbMissingException exc)
            {
                // Handled the same way as a parsing error: the exception message becomes the Error
                // line above the general usage.
                PrintUsage(exc.Message);
            }
            catch (CommandLineParsingException exc)
            {
                // Reached for the missing-arguments and unknown-verb cases above. PrintUsage ends
                // the process, so nothing after this handler runs.
                PrintUsage(exc.Message);
            }
            catch (Exception exc)
            {
                // The full exception goes to the trace listeners while the console gets only the
                // message.
                Trace.TraceError("Error in landedex.exe: {0}", exc.ToString());
                // The console gets only the one-line message. The stack trace is available only
                // through whatever trace listeners are configured.
                Console.WriteLine(exc.Message);
                // Exit is called explicitly because simply returning from Main here would leave
                // the exit code at 0 despite the failure.
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Never returns: it always ends the process with exit code 1.
        /// </summary>
        private static void PrintUsage(string error = null)
        {
            // The parameter defaults to null, in which case the Error line is skipped and only the
            // usage text is printed.
            if (error != null)
            {
                Console.WriteLine("Error: " + error);
            }
            // Blank lines separate the error line, the syntax line and the command list.
            Console.WriteLine("");
            Console.WriteLine("Usage:");
            Console.WriteLine("");
            Console.WriteLine("  landedex <command> [-option value] [-option value] ...");
            Console.WriteLine("");
            Console.WriteLine("Commands:");
            Console.WriteLine("");
            Console.WriteLine("  Version                   - displays LandeDex version.");
            Console.WriteLine("  AddMessage                - adds a new message to the current build job.");
            Console.WriteLine("  AddCompilationMessage     - adds a new compilation message to the current build job.");
            Console.WriteLine("  SetVariable               - set build session variable.");
            Console.WriteLine("  AddTest                   - adds a new test results to the current build job.");
            Console.WriteLine("  UpdateTest                - updates test results on the current build job.");
            Console.WriteLine("  PushArtifact              - uploads file to job artifacts storage.");
            Console.WriteLine("  DownloadFile              - download file from URL.");
            Console.WriteLine("  StartLandedexBuild        - starts a new LandeDex build.");
            Console.WriteLine("  RegisterXamarinLicense    - activates Xamarin license for specific product.");
            Console.WriteLine("  UnregisterXamarinLicense  - deactivates Xamarin license.");
            Console.WriteLine("  Exit                      - exit build job with success.");
            // The process ends here rather than returning, so no code placed after a PrintUsage
            // call is ever reached.
            Environment.Exit(1);
        }

        /// <summary>
        /// Prints the AssemblyFileVersion of the assembly that contains Program, not its
        /// AssemblyVersion. The two attributes are set separately and can differ.
        /// </summary>
        private static void DisplayVersion()
        {
            // GetExecutingAssembly returns the assembly holding this code, which is the
            // command-line executable itself.
            var assembly = Assembly.GetExecutingAssembly();
            // Returns null if the assembly has no AssemblyFileVersionAttribute, so the next line
            // depends on that attribute being present.
            var fileVersionAttribute = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyFileVersionAttribute), false);
            Console.WriteLine(fileVersionAttribute.Version);
        }

        /// <summary>
        /// Maps each optional option onto the matching argument of
        /// RestBuildServices.UpdateBuildDetails. Only -Committed is converted; the other values
        /// pass through as text.
        /// </summary>
        private static void UpdateBuild()
        {
            // Only option errors are caught here. A failure inside UpdateBuildDetails propagates
            // to Main and ends the process with code 2.
            try
            {
                // Every lookup follows the same pattern: the option's text when the option was
                // given, and null otherwise.
                var version = cmdLine.Options.ContainsKey("Version") ? cmdLine.Options["Version"] : null;
                var message = cmdLine.Options.ContainsKey("Message") ? cmdLine.Options["Message"] : null;
                var commitId = cmdLine.Options.ContainsKey("CommitId") ? cmdLine.Options["CommitId"] : null;
                var authorName = cmdLine.Options.ContainsKey("AuthorName") ? cmdLine.Options["AuthorName"] : null;
                var authorEmail = cmdLine.Options.ContainsKey("AuthorEmail") ? cmdLine.Options["AuthorEmail"] : null;
                var authorUsername = cmdLine.Options.ContainsKey("AuthorUsername") ? cmdLine.Options["AuthorUsername"] : null;
                var committerName = cmdLine.Options.ContainsKey("CommitterName") ? cmdLine.Options["CommitterName"] : null;
                var committerEmail = cmdLine.Options.ContainsKey("CommitterEmail") ? cmdLine.Options["CommitterEmail"] : null;
                var committerUsername = cmdLine.Options.ContainsKey("CommitterUsername") ? cmdLine.Options["CommitterUsername"] : null;
                // The option is named "Committed"; the variable only holds its raw text before
                // parsing.
                var committedTo = cmdLine.Options.ContainsKey("Committed") ? cmdLine.Options["Committed"] : null;
                // Stays null when -Committed is absent, so the request carries no commit time
                // rather than a default date.
                DateTimeOffset? committed = null;
                // Parsing is attempted only when the option is present, so leaving out -Committed
                // can never cause an error.
                if (committedTo != null)
                {
                    // TryParse always assigns its out argument, so this starting value is never
                    // actually read.
                    var tmpCommitted = DateTimeOffset.MinValue;
                    // Parsed with the current culture, so a value such as "2/3" can mean different
                    // days on machines with different regional settings.
                    if (DateTimeOffset.TryParse(committedTo, out tmpCommitted))
                    {
                        // A parsed value keeps its offset. For example,
                        // "2020-01-02T03:04:05+02:00" is sent with the +02:00 offset intact.
                        committed = tmpCommitted;
                    }
                    else
                    {
                        // A value that is present but cannot be parsed is an error, not silently
                        // dropped. For example, "yesterday" prints this message and the
                        // UpdateBuild help, then exits with code 1.
                        throw new CommandLineParsingException("Invalid Committed date/time specified.");
                    }
                }
                // Options that were not given are passed as null.
                RestBuildServices.UpdateBuildDetails(version, message, commitId, committed, authorName, authorEmail, authorUsername, committerName, committerEmail, committerUsername);
            }
            catch (CommandLineParsingException exc)
            {
                // Prints this verb's own option list instead of the general usage. Each verb
                // method ends its handler with the same pattern.
                Console.WriteLine("Error: " + exc.Message);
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
                // Code 1 matches PrintUsage, so callers see the same exit code for any option
                // error, whichever verb raised it.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Sends one build message. The text can come from -Message or from the first positional
        /// value, so "landedex AddMessage Done" sends "Done" with the Information category.
        /// </summary>
        private static void AddMessage()
        {
            try
            {
                // An explicit -Message option wins over the first positional value; further
                // positional values are ignored.
                string message = null;
                // Checked before the positional values, so "landedex AddMessage A -Message B"
                // sends "B".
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
                    // Raised only when neither -Message nor any positional value was given.
                    throw new CommandLineParsingException("-Message parameter is not specified.");
                }

                // Null here means the category default below is kept.
                var categoryVal = cmdLine.Options.ContainsKey("Category") ? cmdLine.Options["Category"] : null;
                // Defaults to Information when -Category is absent; TryParse ignores case, so
                // "warning" is accepted.
                var category = BuildMessageCategory.Information;
                // Enum.TryParse also accepts numeric strings, including numbers that match no
                // named category, so "7" passes this check.
                if (categoryVal != null && !Enum.TryParse<BuildMessageCategory>(categoryVal, true, out category))
                {
                    // Raised for a text that names no category, such as "fatal". The help then
                    // lists the three accepted names.
                    throw new CommandLineParsingException("-Category parameter value can be Information, Warning or Error.");
                }

                // Optional. Details is sent as null when absent.
                var details = cmdLine.Options.ContainsKey("Details") ? cmdLine.Options["Details"] : null;
                // Service failures are not caught here and reach Main's generic handler.
                RestBuildServices.AddBuildMessage(message, category, details);
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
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
        /// Applies the same message, category and details handling as AddMessage, plus location
        /// fields. Line and Column are the only values converted to numbers.
        /// </summary>
        private static void AddCompilationMessage()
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

                // Parsed exactly as in AddMessage: case is ignored, and the default is
                // Information.
                var categoryValue = cmdLine.Options.ContainsKey("Category") ? cmdLine.Options["Category"] : null;
                var category = BuildMessageCategory.Information;
                if (categoryValue != null && !Enum.TryParse<BuildMessageCategory>(categoryValue, true, out category))
                {
                    throw new CommandLineParsingException("-Category parameter value can be Information, Warning or Error.");
                }

                var details = cmdLine.Options.ContainsKey("Details") ? cmdLine.Options["Details"] : null;
                // The file name is forwarded as given, without being resolved against the current
                // directory.
                var fileName = cmdLine.Options.ContainsKey("FileName") ? cmdLine.Options["FileName"] : null;

                // Null means no line number was given. Zero and negative numbers pass int.TryParse
                // and are forwarded as they are.
                int? line = null;
                if (cmdLine.Options.ContainsKey("Line"))
                {
                    var lineInt = 0;
                    // int.TryParse with no style argument accepts surrounding whitespace and a
                    // leading sign, but not a decimal point. So "12" is accepted and "12.0" is
                    // rejected.
                    if (int.TryParse(cmdLine.Options["Line"], out lineInt))
                    {
                        line = lineInt;
                    }
                    else
                    {
                        // A bad -Line value stops the command before -Column is examined. Only the
                        // first bad number is reported.
                        throw new CommandLineParsingException("-Line parameter value must be a number.");
                    }
                }

                int? column = null;
                // Option lookup ignores case, so "column" here matches the "-Column" shown in the
                // help text.
                if (cmdLine.Options.ContainsKey("column"))
                {
                    var columnInt = 0;
                    if (int.TryParse(cmdLine.Options["column"], out columnInt))
                    {
                        column = columnInt;
                    }
                    else
                    {
                        // Same rule as -Line: a present but non-numeric value is an error, and an
                        // absent one gives null.
                        throw new CommandLineParsingException("-Column parameter value must be a number.");
                    }
                }

                var projectName = cmdLine.Options.ContainsKey("ProjectName") ? cmdLine.Options["ProjectName"] : null;
                var projectFileName = cmdLine.Options.ContainsKey("ProjectFileName") ? cmdLine.Options["ProjectFileName"] : null;

                // The message and category are always set by this point. The location and project
                // fields may each be null.
                RestBuildServices.AddCompilationMessage(message, category, details, fileName, line, column, projectName, projectFileName);
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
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
        /// Both -Name and -Value are required, and there is no positional fallback. Only presence
        /// is checked, so a value given as an empty string is sent as it is.
        /// </summary>
        private static void SetVariable()
        {
            try
            {
                string varName = null;
                if (cmdLine.Options.ContainsKey("Name"))
                {
                    varName = cmdLine.Options["Name"];
                }
                else
                {
                    // Name is checked before Value, so when both are missing only the -Name error
                    // is shown.
                    throw new CommandLineParsingException("-Name parameter is not specified.");
                }

                string varValue = null;
                if (cmdLine.Options.ContainsKey("Value"))
                {
                    varValue = cmdLine.Options["Value"];
                }
                else
                {
                    throw new CommandLineParsingException("-Value parameter is not specified.");
                }

                // Not reached when either check fails, because the handler below exits the
                // process.
                RestBuildServices.SetBuildVariable(varName, varValue);
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
                Console.WriteLine("");
                Console.WriteLine("SetVariable options:");
                Console.WriteLine("");
                Console.WriteLine("  -Name    - Required. Environment variable name.");
                Console.WriteLine("  -Value   - Required. Environment variable value.");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Resolves the artifact path, turns -Type and -Verbosity into enum values, then hands the
        /// upload to UploadDownloadUtility with progress text written to the console.
        /// </summary>
        private static void PushArtifact()
        {
            // The allowed names are computed before the try block so the catch handler can print
            // them too.
            string artifactTypeValues = String.Join(", ", Enum.GetNames(typeof(ArtifactType)));
            string uploadVerbosityValues = String.Join(", ", Enum.GetNames(typeof(UploadVerbosity)));
            try
            {
                string artifactPath = null;
                // -Path takes precedence over the first positional value, as -Message does in
                // AddMessage.
                if (cmdLine.Options.ContainsKey("Path"))
                {
                    artifactPath = cmdLine.Options["Path"];
                }
                else if (cmdLine.Values.Count > 0)
                {
                    artifactPath = cmdLine.Values[0];
                }
                else
                {
                    throw new CommandLineParsingException("Artifact path is not specified.");
                }

                var typeValue = cmdLine.Options.ContainsKey("Type") ? cmdLine.Options["Type"] : null;
                // Defaults to ArtifactType.Auto when -Type is absent. Name matching ignores case.
                var type = ArtifactType.Auto;
                if (typeValue != null && !Enum.TryParse<ArtifactType>(typeValue, true, out type))
                {
                    throw new CommandLineParsingException("-Type parameter value can be: " + artifactTypeValues);
                }

                var fileName = cmdLine.Options.ContainsKey("FileName") ? cmdLine.Options["FileName"] : null;
                // Both the storage file name and the deployment name stay null when not given.
                var deploymentName = cmdLine.Options.ContainsKey("DeploymentName") ? cmdLine.Options["DeploymentName"] : null;

                // Receives TryCreate's result only. The parsed Uri is not used afterwards; the
                // call just decides whether the path is already absolute.
                Uri path;
                // A value that is not an absolute URI is treated as relative to the current
                // directory, e.g. "/out/app.zip" becomes "<cwd>\out\app.zip" because the leading
                // slashes are trimmed before combining.
                if (!Uri.TryCreate(artifactPath, UriKind.Absolute, out path))
                {
                    // Without the trim, Path.Combine would discard the current directory for a
                    // rooted value such as "\out".
                    artifactPath = Path.Combine(Environment.CurrentDirectory, artifactPath.TrimStart('\\', '/'));
                    // GetFullPath resolves "." and ".." segments, so "..\x.zip" ends up outside
                    // the current directory.
                    artifactPath = Path.GetFullPath(artifactPath);
                }

                var verbosityArg = cmdLine.Options.ContainsKey("Verbosity") ? cmdLine.Options["Verbosity"] : null;
                var verbosity = UploadVerbosity.Normal;
                // Defaults to Normal; the type parameter is inferred from the out variable.
                if (verbosityArg != null && !Enum.TryParse(verbosityArg, true, out verbosity))
                {
                    // The message lists every UploadVerbosity name, built before the try from the
                    // enum itself.
                    throw new CommandLineParsingException("-Verbosity parameter value can be: " + uploadVerbosityValues);
                }

                // Upload the file
                UploadDownloadUtility.UploadArtifact(artifactPath, fileName, deploymentName, type, verbosity, text => Console.Write(text));
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
                Console.WriteLine("");
                Console.WriteLine("PushArtifact options:");
                Console.WriteLine("");
                Console.WriteLine("  -Path            - Local path to artifact file or directory.");
                Console.WriteLine("  -FileName        - Artifact file name in the cloud storage.");
                Console.WriteLine("  -DeploymentName  - Deployment name.");
                Console.WriteLine("  -Type            - Type. \"Auto\" if not specified. Possible values: " + artifactTypeValues);
                Console.WriteLine("  -Verbosity       - Upload progress to display:");
                Console.WriteLine("                        - Normal (default) - detailed percentage;");
                Console.WriteLine("                        - Minimal          - display 100% only when upload completed;");
                Console.WriteLine("                        - Quiet            - no output at all.");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Downloads a URL to a local file. The URL comes from -Url or the first positional value.
        /// When -FileName is absent, the local name is taken from the last segment of the URL's
        /// path.
        /// </summary>
        private static void DownloadFile()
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

                var fileName = cmdLine.Options.ContainsKey("FileName") ? cmdLine.Options["FileName"] : null;

                // Null passes the choice of timeout on to UploadDownloadUtility.DownloadFile.
                int? requestTimeout = null;
                // A -Timeout value that is not a number is ignored without any error, leaving the
                // timeout null.
                if (cmdLine.Options.ContainsKey("timeout"))
                {
                    var timeoutNum = 0;
                    if (int.TryParse(cmdLine.Options["timeout"], out timeoutNum))
                    {
                        requestTimeout = timeoutNum;
                    }
                }
                // The name is taken from the URL only when -FileName is absent, so an explicit
                // -FileName always wins.
                if (fileName == null)
                {
                    // Throws UriFormatException for a relative or malformed URL; that is not a
                    // parsing exception, so it exits with code 2.
                    var tmpuri = new Uri(url);
                    // AbsolutePath is percent-escaped, so a URL ending in "my%20file.zip" gives a
                    // local name that keeps "%20" rather than a space.
                    var filenamefromurl = tmpuri.AbsolutePath;

                    if (filenamefromurl != "/")
                    {
                        // Keeps only the last path segment, e.g. "/files/v1/setup.exe" gives
                        // "setup.exe"; the query string is not part of AbsolutePath.
                        fileName = filenamefromurl.Substring(filenamefromurl.LastIndexOf('/')+1);
                    }
                    else
                    {
                        throw new CommandLineParsingException("Parameter -FileName is not set");
                    }
                }

                Uri path;
                // A local absolute path such as "C:\out\a.txt" also parses as an absolute file URI
                // and is therefore kept as given.
                if (!Uri.TryCreate(fileName, UriKind.Absolute, out path))
                {
                    // Uses the same relative-path handling as PushArtifact: leading slashes are
                    // trimmed and the result is resolved against the current directory.
                    fileName = Path.Combine(Environment.CurrentDirectory, fileName.TrimStart('\\', '/'));
                    fileName = Path.GetFullPath(fileName);
                }

                // Download the file
                UploadDownloadUtility.DownloadFile(url, fileName, requestTimeout, text => Console.Write(text));
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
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
        /// Adding lets -Outcome and -Duration be left out.
        /// </summary>
        private static void AddTest()
        {
            AddOrUpdateTest(true);
        }

        /// <summary>
        /// Updating requires -Outcome and -Duration in addition to the three identifying options.
        /// </summary>
        private static void UpdateTest()
        {
            AddOrUpdateTest(false);
        }

        /// <summary>
        /// Shared by AddTest and UpdateTest; adding allows a missing outcome and duration, updating
        /// requires both.
        /// </summary>
        private static void AddOrUpdateTest(bool add)
        {
            // Used only in the help header, so the error output names the verb that was actually
            // run.
            var operationName = add ? "AddTest" : "UpdateTest";
            // Built before the try so the outcome error and the help list the same names in
            // declaration order: "Running, None, Passed, Failed, Ignored, Skipped, Inconclusive,
            // NotFound".
            var testOutcomes = String.Join(", ", Enum.GetNames(typeof(TestOutcome)));

            try
            {
                // Name, Framework and FileName are checked in that order, so only the first
                // missing one is reported.
                var testName = cmdLine.Options.ContainsKey("Name") ? cmdLine.Options["Name"] : null;
                if (testName == null)
                {
                    throw new CommandLineParsingException("-Name parameter is not specified.");
                }

                var testFramework = cmdLine.Options.ContainsKey("Framework") ? cmdLine.Options["Framework"] : null;
                if (testFramework == null)
                {
                    throw new CommandLineParsingException("-Framework parameter is not specified.");
                }

                // Lookup ignores case, so "fileName" matches "-FileName".
                var testFileName = cmdLine.Options.ContainsKey("fileName") ? cmdLine.Options["fileName"] : null;
                if (testFileName == null)
                {
                    throw new CommandLineParsingException("-FileName parameter is not specified.");
                }

                // The error and output fields are optional and passed through unchanged. Each is
                // null when absent.
                var errorMessage = cmdLine.Options.ContainsKey("errorMessage") ? cmdLine.Options["errorMessage"] : null;
                var errorStackTrace = cmdLine.Options.ContainsKey("errorStackTrace") ? cmdLine.Options["errorStackTrace"] : null;
                var stdOut = cmdLine.Options.ContainsKey("stdOut") ? cmdLine.Options["stdOut"] : null;
                var stdErr = cmdLine.Options.ContainsKey("stdErr") ? cmdLine.Options["stdErr"] : null;

                // Nullable so that AddTest can send no outcome at all. The update path checks it
                // later.
                TestOutcome? testOutCome = null;
                if (cmdLine.Options.ContainsKey("outcome"))
                {
                    // Enum.TryParse ignores case here and also accepts numeric strings.
                    var outCome = default(TestOutcome);
                    // A non-matching text such as "ok" fails, and the error message lists every
                    // outcome name.
                    if (Enum.TryParse(cmdLine.Options["outcome"], true, out outCome))
                    {
                        testOutCome = outCome;
                    }
                    else
                    {
                        throw new CommandLineParsingException(String.Format("-Outcome parameter value can be {0}.", testOutcomes));
                    }
                }

                // Null when -Duration is absent. The update branch below rejects that case.
                long? testDuration = null;
                if (cmdLine.Options.ContainsKey("duration"))
                {
                    long testDurationInt = 0;
                    // Parsed as a long, so durations above the int range are accepted.
                    if (long.TryParse(cmdLine.Options["duration"], out testDurationInt))
                    {
                        testDuration = testDurationInt;
                    }
                    else
                    {
                        throw new CommandLineParsingException("-Duration parameter value must be a number.");
                    }
                }

                // The add branch forwards the nullable outcome and duration as they are. The
                // update branch unwraps them only after its own null checks.
                if (add)
                {
                    RestBuildServices.AddTest(testName, testFramework, testFileName, testOutCome, testDuration, errorMessage, errorStackTrace, stdOut, stdErr);
                }
                else
                {
                    // These checks run after all other options are validated, so a bad -Outcome
                    // value is reported before a missing one.
                    if (testOutCome == null)
                    {
                        throw new CommandLineParsingException("-Outcome value is not specified.");
                    }
                    if (testDuration == null)
                    {
                        throw new CommandLineParsingException("-Duration value is not specified.");
                    }
                    // Both .Value reads follow the null checks above, so neither can throw
                    // InvalidOperationException.
                    RestBuildServices.UpdateTest(testName, testFramework, testFileName, testOutCome.Value, testDuration.Value, errorMessage, errorStackTrace, stdOut, stdErr);
                }
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
                Console.WriteLine("");
                // The same help text serves both verbs; only this header line changes.
                Console.WriteLine(operationName + " options:");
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
        /// Gathers Xamarin account credentials and a product name and passes them to
        /// RestBuildServices.RegisterXamarinLicense. The product text is passed on unchanged; this
        /// method does not restrict it to the two values named in the help.
        /// </summary>
        private static void RegisterXamarinLicense()
        {
            try
            {
                // All three values are read before any check, so the checks below report the first
                // missing one in the order Email, Password, Product.
                string email = cmdLine.Options.ContainsKey("Email") ? cmdLine.Options["Email"] : null;
                string password = cmdLine.Options.ContainsKey("Password") ? cmdLine.Options["Password"] : null;
                string product = cmdLine.Options.ContainsKey("Product") ? cmdLine.Options["Product"] : null;

                // IsNullOrEmpty rejects an empty value as well as a missing option, unlike the
                // ContainsKey-only checks in other commands.
                if (string.IsNullOrEmpty(email))
                    throw new CommandLineParsingException("-Email parameter is not specified.");

                if (string.IsNullOrEmpty(password))
                    throw new CommandLineParsingException("-Password parameter is not specified.");

                if (string.IsNullOrEmpty(product))
                    throw new CommandLineParsingException("-Product parameter is not specified.");

                // Any failure during sign-in or activation escapes to Main and ends the process
                // with code 2.
                RestBuildServices.RegisterXamarinLicense(email, password, product);
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
                Console.WriteLine("");
                Console.WriteLine("RegisterXamarinLicense options:");
                Console.WriteLine("");
                Console.WriteLine("  -Email      - Required. Xamarin account email address.");
                Console.WriteLine("  -Password   - Required. Xamarin account password.");
                Console.WriteLine("  -Product    - Requried. Product to activate: \"Android\" or \"iOS\".");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Reads only the credentials; no product option is used.
        /// </summary>
        private static void UnregisterXamarinLicense()
        {
            try
            {
                string email = cmdLine.Options.ContainsKey("Email") ? cmdLine.Options["Email"] : null;
                string password = cmdLine.Options.ContainsKey("Password") ? cmdLine.Options["Password"] : null;

                if (string.IsNullOrEmpty(email))
                    throw new CommandLineParsingException("-Email parameter is not specified.");

                if (string.IsNullOrEmpty(password))
                    throw new CommandLineParsingException("-Password parameter is not specified.");

                // As with registration, any service failure is left to Main's generic handler.
                RestBuildServices.UnregisterXamarinLicense(email, password);
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
                Console.WriteLine("");
                Console.WriteLine("UnregisterXamarinLicense options:");
                Console.WriteLine("");
                Console.WriteLine("  -Email      - Required. Xamarin account email address.");
                Console.WriteLine("  -Password   - Required. Xamarin account password.");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Starts a build through RestBuildServices using an API key, a project slug, and an
        /// optional account name, branch and environment variables given as a comma-separated list.
        /// </summary>
        private static void StartLandedexBuild()
        {
            try
            {
                // All options are read first. Only ApiKey and ProjectSlug are then required to be
                // non-empty.
                string apiKey = cmdLine.Options.ContainsKey("ApiKey") ? cmdLine.Options["ApiKey"] : null;
                string accountName = cmdLine.Options.ContainsKey("AccountName") ? cmdLine.Options["AccountName"] : null;
                string projectSlug = cmdLine.Options.ContainsKey("ProjectSlug") ? cmdLine.Options["ProjectSlug"] : null;
                string branch = cmdLine.Options.ContainsKey("Branch") ? cmdLine.Options["Branch"] : null;
                string environmentVariables = cmdLine.Options.ContainsKey("EnvironmentVariables") ? cmdLine.Options["EnvironmentVariables"] : null;

                if (string.IsNullOrEmpty(apiKey))
                    throw new CommandLineParsingException("-ApiKey parameter is not specified.");

                if (string.IsNullOrEmpty(projectSlug))
                    throw new CommandLineParsingException("-ProjectSlug parameter is not specified.");

                // Stays null when -EnvironmentVariables is absent or empty.
                Hashtable envVariables = null;
                // Hashtable compares keys case-sensitively, so "A=1,a=2" keeps both entries.
                if (!string.IsNullOrEmpty(environmentVariables))
                {
                    // var1=value1,var2=value2,...
                    envVariables = new Hashtable();
                    // Empty items are dropped, so "a=1,,b=2" gives two entries; values therefore
                    // cannot contain commas.
                    var parts = environmentVariables.Split(new [] {','}, StringSplitOptions.RemoveEmptyEntries);
                    // Each item is trimmed as a whole before it is split. So " a=1" gives key "a",
                    // while spaces around the '=' itself stay in the key and value: "a = 1" gives
                    // key "a " and value " 1".
                    foreach(var part in parts)
                    {
                        // The split stops at the first '=', so "url=a=b" gives key "url" and value
                        // "a=b".
                        var keyValue = part.Trim().Split(new [] {'='}, 2);
                        // An item with no '=' has only one element, so keyValue[1] throws
                        // IndexOutOfRangeException and the program exits with code 2. A repeated
                        // key keeps its last value.
                        envVariables[keyValue[0]] = keyValue[1];
                    }
                }

                // AccountName and Branch may be null here; only ApiKey and ProjectSlug are checked
                // above.
                RestBuildServices.StartLandeDexBuild(apiKey, accountName, projectSlug, branch, envVariables);
            }
            catch (CommandLineParsingException exc)
            {
                Console.WriteLine("Error: " + exc.Message);
                Console.WriteLine("");
                Console.WriteLine("StartLandedexBuild options:");
                Console.WriteLine("");
                Console.WriteLine("  -ApiKey                 - Required. LandeDex account API key.");
                Console.WriteLine("  -AccountName            - Optional. LandeDex account name.");
                Console.WriteLine("  -ProjectSlug            - Required. Project slug (from URL).");
                Console.WriteLine("  -Branch                 - Optional. Default project branch is used if not specified.");
                Console.WriteLine("  -EnvironmentVariables   - Optional. Environment variables in the form var1=value1,var2=value2, ...");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Takes no options. Anything else on the command line is parsed in Main but ignored here.
        /// </summary>
        private static void Exit()
        {
            // A distinct exit code, unlike the 0 of a normal return, so whatever runs this tool
            // can tell that the job was asked to end with success.
            Environment.Exit(99101);
        }
    }
}
