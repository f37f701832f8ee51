/*
 * Holds an account's name, plan, plan status and plan period; PlanEnd and Updated are nullable,
 * while PlanStart and Created default to DateTimeOffset.MinValue when unset.
 */
using System;

namespace Landedex.Models
{
    public class AccountModel
    {
		public int AccountId { get; set; }
		public string AccountName { get; set; }
		public string PlanId { get; set; }
		public DateTimeOffset PlanStart { get; set; }
		public DateTimeOffset? PlanEnd { get; set; }
		public string PlanStatus { get; set; }
		public DateTimeOffset Created { get; set; }
		public DateTimeOffset? Updated { get; set; }
    }
}
