/*
 * Exposes the artifact upload as a PowerShell cmdlet. ProcessRecord passes its bound parameters
 * unchanged to UploadDownloadUtility.UploadArtifact and sends the progress text that comes back to
 * the host console.
 */
using Landedex.Utilities;
using System;
using System.Management.Automation;

namespace Landedex.BuildAgent.Api.Utils
{
    [Cmdlet(VerbsCommon.Push, "LandedexArtifactInternal")]
    public class PushLandedexArtifactInternalCmdlet : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string FullPath { get; set; }

        [Parameter(Mandatory = false, Position = 1)]
        public string FileName { get; set; }

        [Parameter(Mandatory = false, Position = 2)]
        public string DeploymentName { get; set; }

        [Parameter(Mandatory = false, Position = 3)]
        public ArtifactType? Type { get; set; }

        [Parameter(Mandatory = false, Position = 4)]
        public UploadVerbosity Verbosity { get; set; }

        protected override void ProcessRecord()
        {            
            // Host.UI.Write adds no line break, so the utility's carriage returns and trailing
            // newlines decide whether progress lines overwrite each other or end.
            UploadDownloadUtility.UploadArtifact(this.FullPath, this.FileName, this.DeploymentName, this.Type, this.Verbosity, text => {
                this.Host.UI.Write(text);
            });
        }
    }    
}
