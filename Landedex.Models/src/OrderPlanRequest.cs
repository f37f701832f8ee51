/*
 * Order for a plan: a plan id, a payment token id, optional coupon, company and VAT details, and a
 * billing address. Validation requires PlanId, TokenId and the billing address, city, zip and
 * country. BillingState and BillingEmail may be left empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class OrderPlanRequest
    {
        [Required]
        public string PlanId { get; set; }
        [Required]
        public string TokenId { get; set; }
        public string CouponId { get; set; }
		public string CompanyName { get; set; }
		public string VatNumber { get; set; }
        [Required]
        public string BillingAddress { get; set; }
        [Required]
        public string BillingCity { get; set; }
        public string BillingState { get; set; }
        [Required]
        public string BillingZip { get; set; }
        [Required]
        public string BillingCountry { get; set; }
        public string BillingEmail { get; set; }
    }
}
