/*
 * Lists ten build cloud type names as string constants; the Process, Parallels, LocalProcess and
 * VMware settings classes refer to their matching entries here.
 */
namespace Landedex.Models
{
    /// <summary>
    /// All supported build cloud types
    /// </summary>
    public partial class BuildCloudType
    {

        public const string HyperV = "HyperV";

        public const string Docker = "Docker";

        public const string Process = "Process";

        public const string Parallels = "Parallels";

        public const string LocalProcess = "LocalProcess";

        public const string LocalDocker = "LocalDocker";

        public const string GCE = "GCE";

        public const string Azure = "Azure";

        public const string AmazonEC2 = "AmazonEC2";

        public const string VMware = "VMware";
    }
}
