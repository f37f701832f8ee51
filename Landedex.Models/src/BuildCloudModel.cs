namespace Landedex.Models
{
    /// <summary>
    /// Build cloud
    /// </summary>
    public partial class BuildCloudModel
    {
        /// <summary>
        /// Build cloud id
        /// </summary>
        public int BuildCloudId { get; set; }
    
        /// <summary>
        /// Build cloud name; starts null until set.
        /// </summary>
        public string Name { get; set; }

        public BuildCloudModel() {}
    }
}
