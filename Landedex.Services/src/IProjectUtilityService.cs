/*
 * Builds the webhook URL string for a project.
 */
using Landedex.Entities;

namespace Landedex.Services;

public interface IProjectUtilityService
{
    string GetWebhookUrl(Project project);
}
