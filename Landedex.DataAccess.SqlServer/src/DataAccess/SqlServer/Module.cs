/*
 * Registers the SQL Server data-access types with an Autofac container, binding each repository to
 * its interface and sharing one database factory per lifetime scope.
 */
using Landedex.Repositories;
using Autofac;

namespace Landedex.DataAccess.SqlServer;

public class Module : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Within one lifetime scope, every repository resolved gets this same factory instance;
        // the repositories below use Autofac's default of a new instance per resolve.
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
