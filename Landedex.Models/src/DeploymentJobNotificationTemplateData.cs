namespace Landedex.Models
{
    /// <summary>
    /// One job of a deployment as seen by notification templates.
    /// </summary>
    public class DeploymentJobNotificationTemplateData
    {
    }
}
