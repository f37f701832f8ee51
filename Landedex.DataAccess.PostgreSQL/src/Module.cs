/*
 * Autofac module that wires up the PostgreSQL data layer by mapping the database factory and each
 * repository interface to its concrete type, so callers get them from the container.
 */
using Autofac;
using Autofac.Core;
using Landedex.Repositories;

namespace Landedex.DataAccess.PostgreSQL
{
    public class Module : Autofac.Module
    {
        protected override void Load(Autofac.ContainerBuilder builder)
        {
            // One factory per lifetime scope, while the repositories below use Autofac's default
            // of a new instance per resolve, so every repository resolved within one scope gets
            // this same factory.
            builder.RegisterType<DatabaseFactory>().As<IDatabaseFactory>().InstancePerLifetimeScope();

            builder.RegisterType<ArtifactRepository>().As<IArtifactRepository>();
            builder.RegisterType<BuildJobTestRepository>().As<IBuildJobTestRepository>();
            builder.RegisterType<BuildJobCompilationMessageRepository>().As<IBuildJobCompilationMessageRepository>();
            builder.RegisterType<DeploymentEnvironmentRepository>().As<IDeploymentEnvironmentRepository>();
            builder.RegisterType<DeploymentRepository>().As<IDeploymentRepository>();
            builder.RegisterType<JobMessageRepository>().As<IJobMessageRepository>();
            builder.RegisterType<ProjectRepository>().As<IProjectRepository>();
        }
    }
}
