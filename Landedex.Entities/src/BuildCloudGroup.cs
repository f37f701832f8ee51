/*
 * Names a group within one build cloud; each row belongs to exactly one cloud through
 * BuildCloudId, and names are limited to 30 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildCloudGroup
    {
        public int BuildCloudGroupId { get; set; }

        #region BuildCloud

        [ForeignKey("BuildCloud")]
        public int BuildCloudId { get; set; }
        public virtual BuildCloud BuildCloud { get; set; }

        #endregion

        [StringLength(30)]
        public string Name { get; set; }
    }
}
