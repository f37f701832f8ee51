/*
 * Binds the SQL Server module's repository interfaces to the query bases shared by all providers.
 * Every class only forwards the database factory, so changes in behaviour belong in
 * ProviderRepositories. ArtifactRepository keeps the base CreatedBefore date comparison.
 */
namespace Landedex.Repositories
{
    // The repositories the SQL Server module registers besides ProjectRepository, on the queries
    // the providers share.
    public class ArtifactRepository : ArtifactRepositoryBase, IArtifactRepository { public ArtifactRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildJobTestRepository : BuildJobTestRepositoryBase, IBuildJobTestRepository { public BuildJobTestRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class BuildJobCompilationMessageRepository : BuildJobCompilationMessageRepositoryBase, IBuildJobCompilationMessageRepository { public BuildJobCompilationMessageRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class DeploymentEnvironmentRepository : DeploymentEnvironmentRepositoryBase, IDeploymentEnvironmentRepository { public DeploymentEnvironmentRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    public class DeploymentRepository : DeploymentRepositoryBase, IDeploymentRepository { public DeploymentRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
    /// <summary>
    /// DeleteJobMessages removes rows directly in the database through ExecuteDelete. Message
    /// entities the context already tracks therefore stay as they were in memory.
    /// </summary>
    public class JobMessageRepository : JobMessageRepositoryBase, IJobMessageRepository { public JobMessageRepository(IDatabaseFactory databaseFactory) : base(databaseFactory) { } }
}
