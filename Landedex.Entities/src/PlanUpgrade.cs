/*
 * Lists the plans a given plan can move to, with SortOrder setting their order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class PlanUpgrade
    {
        /// <summary>
        /// Both ids refer to Plan rows, each through its own navigation: Plan and UpgradePlan.
        /// </summary>
        [ForeignKey("Plan"), StringLength(128)]
        public string PlanId { get; set; }

        public virtual Plan Plan { get; set; }

        [ForeignKey("UpgradePlan"), StringLength(128)]
        public string UpgradePlanId { get; set; }

        public virtual Plan UpgradePlan { get; set; }

        public int SortOrder { get; set; }
    }
}
