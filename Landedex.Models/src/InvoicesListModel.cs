/*
 * A list of invoices with a HasMoreRecords flag signalling further results.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class InvoicesListModel
    {
        public IList<InvoiceModel> Invoices { get; set; }

        public bool HasMoreRecords { get; set; }
    }
}
