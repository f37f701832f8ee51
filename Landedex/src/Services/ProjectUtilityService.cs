
/*
 * Builds a project's webhook address from the configured application URL, the project's
 * lower-cased repository type and its webhook id.
 */
namespace Landedex.Services
{
    public class ProjectUtilityService : IProjectUtilityService
    {
        private ISystemSettingsService systemSettings;

        public ProjectUtilityService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public string GetWebhookUrl(Entities.Project project)
        {
            // Trailing slashes on the base are trimmed so the path joins with exactly one slash,
            // e.g. base ending "/" plus type "Git" gives ".../api/git/webhook?id=" then the id.
            return $"{systemSettings.GetGeneralSettings().ApplicationUrl.TrimEnd('/')}/api/{project.RepositoryType.ToLower()}/webhook?id={project.WebhookId}";
        }
    }
}
