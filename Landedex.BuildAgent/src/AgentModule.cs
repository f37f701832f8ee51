/*
 * Autofac registrations for the build agent. The hub client is one shared instance exposed both as
 * the job hub client and as the remote console client, so both views share one connection and one
 * set of buffers. Types registered without SingleInstance get a new object on each resolution.
 */
using Autofac;
using System.Reflection;
using Autofac.Integration.WebApi;
using Landedex.Deploy;

namespace Landedex.BuildAgent
{
    public class AgentModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<BuildJobHubClient>().As<IBuildJobHubClient>().As<Landedex.RemoteConsole.IRemoteConsoleClient>().SingleInstance();
            builder.RegisterType<BuildContext>().As<IBuildContext>().SingleInstance();
            builder.RegisterType<BuildState>().As<IBuildState>();
            builder.RegisterType<BuildAgentHost>().As<IBuildAgentHost>().SingleInstance();
            builder.RegisterType<BuildRunner>().As<IBuildRunner>().SingleInstance();
            builder.RegisterType<ApplicationSettings>().As<IApplicationSettings>();
            builder.RegisterType<VsTestRunner>().As<ITestRunner>();
            // Several test runners share ITestRunner: resolving a collection yields all of them,
            // while resolving a single one yields the last registered.
            builder.RegisterType<NUnit2TestRunner>().As<ITestRunner>();
            builder.RegisterType<NUnit3TestRunner>().As<ITestRunner>();
            builder.RegisterType<XUnitTestRunner>().As<ITestRunner>();
            builder.RegisterType<XUnit20TestRunner>().As<ITestRunner>();
            builder.RegisterType<MSpecTestRunner>().As<ITestRunner>();
            builder.RegisterType<ApiServer>().As<IApiServer>();

            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());

            // Deployment providers are resolved by key, and this one answers to "Environment".
            builder.RegisterType<EnvironmentDeploymentProvider>().Keyed<IDeploymentProvider>("Environment");
        }
    }
}
