/*
 * Card update using a required payment token id and billing address. BillingState is optional, and
 * PayOutstandingInvoices defaults to false when it is omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateCreditCardRequest
    {
        [Required]
        public string TokenId { get; set; }
        public bool PayOutstandingInvoices { get; set; }
        [Required]
        public string BillingAddress { get; set; }
        [Required]
        public string BillingCity { get; set; }
        public string BillingState { get; set; }
        [Required]
        public string BillingZip { get; set; }
        [Required]
        public string BillingCountry { get; set; }
    }
}
