/*
 * Request naming the target plan by a required PlanId string.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpgradePlanRequest
    {
        [Required]
        public string PlanId { get; set; }
    }
}
