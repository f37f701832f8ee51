/*
 * Registers the SQLite data-access services with Autofac: one database factory shared within each
 * lifetime scope, and seven repositories, each bound to its repository interface.
 */
#nullable enable

using Autofac;
using Landedex.Repositories;

namespace Landedex.DataAccess.SQLite;

public class Module : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<DatabaseFactory>().As<IDatabaseFactory>().InstancePerLifetimeScope();

        // These registrations keep Autofac's default lifetime, so every resolve builds a new
        // repository instance.
        builder.RegisterType<ArtifactRepository>().As<IArtifactRepository>();
        builder.RegisterType<BuildJobTestRepository>().As<IBuildJobTestRepository>();
        builder.RegisterType<BuildJobCompilationMessageRepository>().As<IBuildJobCompilationMessageRepository>();
        builder.RegisterType<DeploymentEnvironmentRepository>().As<IDeploymentEnvironmentRepository>();
        builder.RegisterType<DeploymentRepository>().As<IDeploymentRepository>();
        builder.RegisterType<JobMessageRepository>().As<IJobMessageRepository>();
        builder.RegisterType<ProjectRepository>().As<IProjectRepository>();
    }
}
