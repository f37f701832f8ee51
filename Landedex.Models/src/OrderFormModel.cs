/*
 * Combines one plan with a list of per-province tax entries.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class OrderFormModel
    {
        public List<ProvinceTax> ProvinceTaxes { get; set; }
        public PlanModel Plan { get; set; }
    }
}
