/*
 * Contract for sending one email with HTML and text bodies, optional BCC addresses and
 * attachments, and for managing mailing list membership by list and address.
 */
namespace Landedex.Services;

public interface IEmailSenderService
{
    Task SendEmail(
        string from,
        string to,
        string subject,
        string htmlBody,
        string textBody,
        string[] bccEmails = null,
        MailMessageAttachment[] attachments = null);

    Task<bool> IsMailingListMemberSubscribed(string mailingList, string email);
    Task AddMailingListMember(string mailingList, string email);
    Task DeleteMailingListMember(string mailingList, string email);
}
