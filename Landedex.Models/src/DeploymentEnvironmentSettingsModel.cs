/*
 * Environment settings: provider settings and environment variables as securable variables, plus
 * notification entries.
 */
using System.Collections.Generic;

namespace Landedex.Models;

public class DeploymentEnvironmentSettingsModel
{
    public IList<SecurableVariable> ProviderSettings { get; set; }

    public IList<SecurableVariable> EnvironmentVariables { get; set; }

    public IList<NotificationEntry> Notifications { get; set; }
}
