/*
 * Wizard output: server URL, account name, API token and the two custom scripts held as Base64
 * strings.
 */
namespace Landedex.Models
{
    public class AddBuildCloudWizardResults
    {
        public string LandeDexUrl { get; set; }

        public string AccountName { get; set; }

        public string ApiToken { get; set; }

        public string BuildImageCustomScriptBase64 { get; set; }

        public string BuildImageCustomScriptAfterRebootBase64 { get; set; }
    }
}
