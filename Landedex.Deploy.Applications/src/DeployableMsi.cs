/*
 * Adds the MSI deployment and uninstall settings, both kept as strings.
 */
namespace Landedex.Deploy.Applications
{
    public class DeployableMsi : DeployableApplication
    {
        public string Deploy_Msi { get; set; }

        public string Uninstall_application { get; set; }
    }
}
