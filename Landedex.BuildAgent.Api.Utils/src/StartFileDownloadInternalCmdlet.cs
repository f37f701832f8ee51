/*
 * Exposes file download as a PowerShell cmdlet whose ProcessRecord hands Url, FileName and Timeout
 * to UploadDownloadUtility.DownloadFile and writes its progress text to the host console.
 */
using System.Management.Automation;

namespace Landedex.BuildAgent.Api.Utils
{
    [Cmdlet(VerbsLifecycle.Start, "FileDownloadInternal")]
    public class StartFileDownloadInternalCmdlet : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Url { get; set; }

        [Parameter(Mandatory = true, Position = 1)]
        public string FileName { get; set; }

        /// <summary>
        /// When left unset, the utility falls back to the LANDEDEX_FILE_DOWNLOAD_TIMEOUT tweak
        /// value.
        /// </summary>
        [Parameter(Mandatory = false, Position = 2)]
        public int? Timeout { get; set; }

        protected override void ProcessRecord()
        {           
            UploadDownloadUtility.DownloadFile(this.Url, this.FileName, this.Timeout, text => {
                this.Host.UI.Write(text);
            });            
        }
    }
}
