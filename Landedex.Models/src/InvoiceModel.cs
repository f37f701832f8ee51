/*
 * Invoice with its line items, paid and void flags, plan period, subtotal and total, plus coupon
 * and tax details. The coupon and tax data are held as separate flags and values: HasCoupon,
 * IsCouponPercent, IsCouponAmount and HasTax. No rule here ties those flags to CouponPercent,
 * CouponAmount, TaxPercent or TaxAmount.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class InvoiceModel
    {
        public string InvoiceId { get; set; }
        public string CustomerId { get; set; }
        public DateTime Date { get; set; }
        public bool Paid { get; set; }
        public bool Void { get; set; }
        public string TransactionId { get; set; }
        /// <summary>
        /// Not initialized here, so Items is null until it is assigned.
        /// </summary>
        public List<InvoiceItemModel> Items { get; set; }

        public string PlanName { get; set; }
        public DateTime? PlanStart { get; set; }
        public DateTime? PlanEnd { get; set; }

        public decimal SubTotal { get; set; }
        public decimal Total { get; set; }

        public bool HasCoupon { get; set; }
        public string CouponId { get; set; }
        public bool IsCouponPercent { get; set; }
        public bool IsCouponAmount { get; set; }
        public decimal CouponAmount { get; set; }
        /// <summary>
        /// A whole-number percentage held as int, while CouponAmount is decimal.
        /// </summary>
        public int CouponPercent { get; set; }

        public bool HasTax { get; set; }
        public int TaxPercent { get; set; }
        public decimal TaxAmount { get; set; }
    }
}
