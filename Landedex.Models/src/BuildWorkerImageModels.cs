using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public partial class AddBuildWorkerImageRequest
    {
        [Required]
        public string Name { get; set; }
    
        /// <summary>
        /// Not marked Required, unlike Name and OsType, so it may be left null.
        /// </summary>
        public string BuildCloudName { get; set; }
    
        /// <summary>
        /// Build worker image OS type may be Windows, Linux, MacOs and Ubuntu
        /// </summary>
        [Required]
        public string OsType { get; set; }

        public AddBuildWorkerImageRequest() {}
    }

    public partial class BuildWorkerImageModel
    {
        public int BuildWorkerImageId { get; set; }
    
        public string Name { get; set; }
    
        public string BuildCloudName { get; set; }
    
        /// <summary>
        /// Build worker image OS type may be Windows, Linux, MacOs and Ubuntu
        /// </summary>
        public string OsType { get; set; }

        public BuildWorkerImageModel() {}
    }

    /// <summary>
    /// Build worker image OS type
    /// </summary>
    public partial class BuildWorkerImageOsType
    {
        /// <summary>
        /// The OsType values named in the image docs above. Ubuntu is a separate value beside
        /// Linux.
        /// </summary>
        public const string Windows = "Windows";
        public const string Linux = "Linux";
        public const string MacOS = "MacOS";
        public const string Ubuntu = "Ubuntu";
    }

    public partial class UpdateBuildWorkerImageRequest
    {
        /// <summary>
        /// A plain int, so an omitted id arrives as 0 rather than as missing.
        /// </summary>
        public int BuildWorkerImageId { get; set; }
    
        [Required]
        public string Name { get; set; }
    
        /// <summary>
        /// Optional here too, as in AddBuildWorkerImageRequest. Only Name and OsType are Required.
        /// </summary>
        public string BuildCloudName { get; set; }
    
        [Required]
        public string OsType { get; set; }

        public UpdateBuildWorkerImageRequest() {}
    }
}
