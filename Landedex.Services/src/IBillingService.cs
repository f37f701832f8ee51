/*
 * Declares billing operations for plans, orders and upgrades, invoices, subscription cancellation,
 * credit cards and billing details, plus handling of incoming Stripe events.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public interface IBillingService
    {
        PlanModel ToModel(Plan plan);

        List<ProvinceTax> GetProvinceTaxes();

        IList<Plan> GetPlans();

        Plan GetPlan(string planId);

        IList<Plan> GetPlanUpgrades(Account account);

        Task OrderPlan(Account account, User user, OrderPlanRequest orderRequest);

        Task UpgradePlan(Account account, UpgradePlanRequest upgradeRequest);

        /// <summary>
        /// Takes the event body as a raw JSON string alongside a separate signature string, not a
        /// parsed event object.
        /// </summary>
        Task ProcessStripeEvent(string eventDataJson, string requestSignature);

        /// <summary>
        /// Paged lookup where a starting invoice id and a count select which of the account's
        /// invoices come back.
        /// </summary>
        Task<InvoicesListModel> GetInvoices(Account account, string startInvoiceId, int count);

        Task<InvoiceModel> GetInvoice(string invoiceId);

        /// <summary>
        /// Synchronous, and takes an InvoiceModel already obtained, such as from GetInvoice, rather
        /// than an invoice id.
        /// </summary>
        string GetInvoiceDocument(Account account, InvoiceModel invoice);

        Task PayInvoice(Account account, PayInvoiceRequest request);

        Task CancelSubscription(Account account);

        Task<CreditCardModel> GetCreditCard(Account account);

        Task UpdateCreditCard(Account account, UpdateCreditCardRequest request);

        AccountBillingDetails GetBillingDetails(Account account);

        Task UpdateBillingDetails(Account account, UpdateAccountBillingDetailsModel details);
    }
}
