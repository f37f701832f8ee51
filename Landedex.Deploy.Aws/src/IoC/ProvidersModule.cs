using Autofac;

namespace Landedex.Deploy.Aws.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Keys are looked up by exact string, so callers must resolve with "S3" or
            // "ElasticBeanstalk" verbatim.
            builder.RegisterType<S3DeploymentProvider>().Keyed<IDeploymentProvider>("S3");
            builder.RegisterType<ElasticBeanstalkDeploymentProvider>().Keyed<IDeploymentProvider>("ElasticBeanstalk");
        }
    }
}
