/*
 * Holds server-wide options: secure connection and application URL, feature toggles, HTTPS mode
 * with Let's Encrypt account data, and certificate signing request fields.
 */
namespace Landedex.Models
{
    public class GeneralSystemSettings
    {
        public bool RequireSecureConnection { get; set; }
        public string ApplicationUrl { get; set; }
        public bool EnableBuildBranchesTagsIndexing { get; set; }
        public bool UseStoredProcToReadAccountClouds { get; set; }
        public bool EnableJobsSchedulerCaching { get; set; }
        public bool DisableNuGetPackageIdsCaching { get; set; }

        public string HttpsMode { get; set; }
        public string LetsEncryptAccountEmail { get; set; }
        /// <summary>
        /// The account certificate and both certificate passwords carry EncryptedSetting; the email
        /// and challenges strings do not.
        /// </summary>
        [EncryptedSetting]
        public string LetsEncryptAccountCertificate { get; set; }
        public string LetsEncryptChallenges { get; set; }
        [EncryptedSetting]
        public string LetsEncryptCertificatePassword { get; set; }
        [EncryptedSetting]
        public string CustomCertificatePassword { get; set; }
        /// <summary>
        /// The Csr fields supply the subject parts for a certificate signing request.
        /// </summary>
        public string CsrOrganizationalUnit { get; set; }
        public string CsrOrganization { get; set; }
        public string CsrCountry { get; set; }
        public string CsrState { get; set; }
        public string CsrCity { get; set; }
    }
}
