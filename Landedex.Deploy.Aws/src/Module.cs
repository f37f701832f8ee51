/*
 * Registers both AWS providers with Autofac, keyed "s3" and "elasticbeanstalk", so each resolves
 * as IDeploymentProvider by key.
 */
using Autofac;

namespace Landedex.Deploy.Aws
{
    public class Module
        : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<S3DeploymentProvider>().Keyed<IDeploymentProvider>("s3");
            builder.RegisterType<ElasticBeanstalkDeploymentProvider>().Keyed<IDeploymentProvider>("elasticbeanstalk");
        }
    }
}
