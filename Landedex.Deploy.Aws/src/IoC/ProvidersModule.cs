using Autofac;

namespace Landedex.Deploy.Aws.IoC
{
    public class ProvidersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Keys are looked up by exact string: "S3" and "ElasticBeanstalk" here, and the base
            // module's "s3" and "elasticbeanstalk".
            base.Load(builder);
            builder.RegisterType<S3DeploymentProvider>().Keyed<IDeploymentProvider>("S3");
            builder.RegisterType<ElasticBeanstalkDeploymentProvider>().Keyed<IDeploymentProvider>("ElasticBeanstalk");
        }
    }
}
