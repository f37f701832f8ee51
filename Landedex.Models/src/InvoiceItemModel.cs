/*
 * One invoice line: a description, a plan id and a decimal amount, with an optional period start
 * and end that use DateTime rather than DateTimeOffset.
 */
using System;

namespace Landedex.Models
{
    public class InvoiceItemModel
    {
        public string Description { get; set; }
        public string PlanId { get; set; }
        public decimal Amount { get; set; }

        public DateTime? PeriodStart { get; set; }
        public DateTime? PeriodEnd { get; set; }
    }
}
