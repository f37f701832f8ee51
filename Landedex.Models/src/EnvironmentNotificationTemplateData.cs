namespace Landedex.Models
{
    /// <summary>
    /// Deployment environment as seen by notification templates ({{environment.name}}).
    /// </summary>
    public class EnvironmentNotificationTemplateData
    {
        public string Name { get; set; }
    }
}
