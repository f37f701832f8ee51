/*
 * Visual Studio Online OAuth app settings plus fixed endpoint and scope constants.
 */
namespace Landedex.Models
{
    public class VsoSystemSettings
    {
        public const string GLOBAL_URL = "https://app.vssps.visualstudio.com/";
        /// <summary>
        /// Contains a {0} placeholder, so it must be formatted before use.
        /// </summary>
        public const string ACCOUNT_API_URL = "https://{0}.visualstudio.com/DefaultCollection/_apis/";
        /// <summary>
        /// The scopes are space-separated within one string.
        /// </summary>
        public const string OAUTH_SCOPE = "vso.chat_write vso.code vso.code_status vso.project";

        public string AppId { get; set; }
        [EncryptedSetting]
        public string AppSecret { get; set; }
        public string WebhookAllowedIPs { get; set; }
    }
}
