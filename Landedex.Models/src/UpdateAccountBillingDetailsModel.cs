/*
 * Billing update: account billing details together with a list of province taxes.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class UpdateAccountBillingDetailsModel
    {
        public AccountBillingDetails BillingDetails { get; set; }
        public List<ProvinceTax> ProvinceTaxes { get; set; }
    }
}
