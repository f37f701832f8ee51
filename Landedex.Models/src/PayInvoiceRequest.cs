/*
 * Request naming the invoice to pay by its required id string.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class PayInvoiceRequest
    {
        [Required]
        public string InvoiceId { get; set; }
    }
}
