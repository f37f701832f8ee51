/*
 * Lists mailing lists, sends an HTML message to one by name, creates one from a name and address,
 * and deletes one by address.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IMailingListService
{
    Task<List<string>> GetMailingLists();
    Task SendMessageToMailingList(string fromEmail, string mailingListName, string subject, string htmlBody);
    Task<bool> CreateMailingList(string mailingListName, string mailingListAddress);
    Task DeleteMailingList(string mailingListAddress);
}
