/*
 * Registers the agent's components with Autofac, including the local API server and its
 * controllers.
 */
using Autofac;
using Autofac.Integration.WebApi;

namespace Landedex.DeploymentAgent
{
    public class AgentModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ApiServer>().As<IApiServer>();

            builder.RegisterApiControllers(typeof(AgentModule).Assembly);

            // One shared host serves as both interfaces, so controllers reach the same hub
            // connection the agent runs on.
            builder.RegisterType<DeploymentAgentHost>().As<IDeploymentAgentHost>().As<IDeploymentJobHubClient>().SingleInstance();

            // Resolved in a fresh child scope for each deployment.
            builder.RegisterType<AgentDeploymentProvider>().AsSelf();
        }
    }
}
