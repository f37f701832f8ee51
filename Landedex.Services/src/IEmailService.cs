namespace Landedex.Services;

/// <summary>
/// Sends template-based emails.
/// </summary>
public interface IEmailService
{
    /// <summary> Send (possibly bcc) email </summary>
    /// <param name="toEmail">Recipient email address</param>
    /// <param name="toName">Recipient name. If not specified recipient email will be used instead</param>
    /// <param name="templateName">Template name</param>
    /// <param name="templateData">Template data</param>
    /// <param name="bccEmails">Used to create correct mandrill message data block</param>
    /// <param name="fromEmail">Sender email address. Defaults to DEFAULT_NOTIFICATION_SENDER_EMAIL if not specified</param>
    /// <param name="fromName">Sender name. Defaults to DEFAULT_NOTIFICATION_SENDER_NAME if not specified</param>
    /// <param name="attachments">Files that will be attached to the mail</param>
    Task SendEmail(
        string toEmail,
        string toName,
        string templateName,
        object templateData,
        string[] bccEmails = null,
        string fromEmail = null,
        string fromName = null,
        MailMessageAttachment[] attachments = null);

    /// <summary> Send (possibly bcc) email </summary>
    /// <param name="toEmail">Recipient email address</param>
    /// <param name="toName">Recipient name. If not specified recipient email will be used instead</param>
    /// <param name="subjectTemplate">Email subject</param>
    /// <param name="htmlBodyTemplate">Message html body</param>
    /// <param name="plainTextBodyTemplate">Message plain text body</param>
    /// <param name="bccEmails">Used to create correct mandrill message data block</param>
    /// <param name="fromEmail">Sender email address. Defaults to DEFAULT_NOTIFICATION_SENDER_EMAIL if not specified</param>
    /// <param name="fromName">Sender name. Defaults to DEFAULT_NOTIFICATION_SENDER_NAME if not specified</param>
    /// <param name="attachments">Files that will be attached to the mail</param>
    Task SendEmail(
        string toEmail,
        string toName,
        string subjectTemplate,
        string htmlBodyTemplate,
        string plainTextBodyTemplate,
        object templateData,
        string[] bccEmails = null,
        string fromEmail = null,
        string fromName = null,
        MailMessageAttachment[] attachments = null);

    /// <summary>
    /// Mailing list membership.
    /// </summary>
    Task<bool> IsMailingListMemberSubscribed(string mailingList, string email);
    Task AddMailingListMember(string mailingList, string email);
    Task DeleteMailingListMember(string mailingList, string email);
}
