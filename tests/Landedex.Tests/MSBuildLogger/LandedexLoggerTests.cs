/*
 * Feeds hand-raised MSBuild events to LandedexLogger and checks the HTTP requests it posts to a
 * local listener. The listener's URL reaches the logger through LANDEDEX_API_URL. xUnit builds a
 * new class instance for each test, so each test gets its own listener and event source and sets
 * the variable before initializing a new logger. Dispose stops the listener afterwards. The fake
 * source raises only project-started, error and warning events, and tags each with a project
 * context id. That id decides which project's name and file a message is reported with.
 */
using System;
using System.Collections;
using Landedex.MSBuildLogger;
using Microsoft.Build.Framework;
using Xunit;

namespace Landedex.Tests.MSBuildLogger
{
    // LANDEDEX_API_URL is process-wide: these tests run alone.
    [CollectionDefinition("LANDEDEX_API_URL", DisableParallelization = true)]
    public class ApiUrlCollection { }

    [Collection("LANDEDEX_API_URL")]
    public class LandedexLoggerTests : IDisposable
    {
        /// <summary>
        /// The helpers invoke the events directly, so raising one the logger has not subscribed to
        /// throws NullReferenceException.
        /// </summary>
        private class EventSource : IEventSource
        {
#pragma warning disable CS0067 // the logger attaches to four of them
            public event BuildMessageEventHandler MessageRaised;
            public event BuildErrorEventHandler ErrorRaised;
            public event BuildWarningEventHandler WarningRaised;
            public event BuildStartedEventHandler BuildStarted;
            public event BuildFinishedEventHandler BuildFinished;
            public event ProjectStartedEventHandler ProjectStarted;
            public event ProjectFinishedEventHandler ProjectFinished;
            public event TargetStartedEventHandler TargetStarted;
            public event TargetFinishedEventHandler TargetFinished;
            public event TaskStartedEventHandler TaskStarted;
            public event TaskFinishedEventHandler TaskFinished;
            public event CustomBuildEventHandler CustomEventRaised;
            public event BuildStatusEventHandler StatusEventRaised;
            public event AnyEventHandler AnyEventRaised;
#pragma warning restore CS0067

            public void Start(int context, string file, params DictionaryEntry[] properties)
            {
                // The properties become the event's property list; the first test expects
                // projectName to come from its projectname entry.
                ProjectStarted(this, new ProjectStartedEventArgs("", null, file, "Build", properties, null) { BuildEventContext = Context(context) });
            }

            public void Error(int context, string file, int line, int column)
            {
                ErrorRaised(this, new BuildErrorEventArgs(null, "CS0029", file, line, column, 0, 0, "bad", null, null) { BuildEventContext = Context(context) });
            }

            public void Warning(int context, string file, int line, int column)
            {
                WarningRaised(this, new BuildWarningEventArgs(null, "CS0219", file, line, column, 0, 0, "unused", null, null) { BuildEventContext = Context(context) });
            }

            private static BuildEventContext Context(int id)
            {
                // Only the project context id varies; the node, target and task ids stay 0.
                return new BuildEventContext(0, 0, id, 0);
            }
        }

        private readonly AgentApiListener api = new AgentApiListener();
        private readonly EventSource events = new EventSource();

        public LandedexLoggerTests()
        {
            // Set before the logger is initialized and before any event is raised.
            Environment.SetEnvironmentVariable("LANDEDEX_API_URL", api.Url);
            // The logger is not stored; it stays reachable through the handlers Initialize
            // attaches to events.
            new LandedexLogger().Initialize(events);
        }

        public void Dispose()
        {
            api.Dispose();
        }

        [Fact]
        public void ErrorAndWarningArePostedWithTheirProjectFileLineAndColumn()
        {
            events.Start(7, "/src/app.csproj", new DictionaryEntry("projectname", "App"));
            events.Error(7, "/src/a.cs", 6, 20);
            events.Warning(7, "/src/b.cs", 5, 13);

            // One POST per message: projectName comes from the projectname property and
            // projectFileName from the started event, while the code goes into details and the
            // severity into category.
            Assert.Equal(new[]
            {
                "POST /api/build/compilationmessages {\"fileName\":\"/src/a.cs\",\"line\":6,\"column\":20,\"projectName\":\"App\",\"projectFileName\":\"/src/app.csproj\",\"message\":\"bad\",\"category\":\"Error\",\"details\":\"CS0029\"}",
                "POST /api/build/compilationmessages {\"fileName\":\"/src/b.cs\",\"line\":5,\"column\":13,\"projectName\":\"App\",\"projectFileName\":\"/src/app.csproj\",\"message\":\"unused\",\"category\":\"Warning\",\"details\":\"CS0219\"}"
            }, api.Received);
        }

        [Fact]
        public void WithoutProjectNameTheFileNameIsUsedAndZeroLineAndColumnAreLeftOut()
        {
            // With no projectname property, the project name is expected to be the file name
            // without its extension, Lib.
            events.Start(3, "/src/Lib.csproj");
            // Line and column 0 are expected to be left out of the JSON rather than sent as zeros.
            events.Warning(3, "/src/Lib.csproj", 0, 0);
            // Context 4 never started a project, so projectName and projectFileName are both
            // expected to be absent.
            events.Warning(4, "x.cs", 1, 1);

            Assert.Equal(new[]
            {
                "POST /api/build/compilationmessages {\"fileName\":\"/src/Lib.csproj\",\"projectName\":\"Lib\",\"projectFileName\":\"/src/Lib.csproj\",\"message\":\"unused\",\"category\":\"Warning\",\"details\":\"CS0219\"}",
                "POST /api/build/compilationmessages {\"fileName\":\"x.cs\",\"line\":1,\"column\":1,\"message\":\"unused\",\"category\":\"Warning\",\"details\":\"CS0219\"}"
            }, api.Received);
        }
    }
}
