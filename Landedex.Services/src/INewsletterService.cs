/*
 * Manages newsletters: a paged list whose page count comes back through an out parameter, a lookup
 * with an optional preview, add, update and delete, and sending a newsletter to a named mailing
 * list.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface INewsletterService
{
    IList<NewsletterModel> GetNewslettersPaged(int pageIndex, out int totalPages);
    NewsletterModel GetNewsletter(int newsletterId, bool generatePreview);
    NewsletterModel AddNewsletter(AddNewsletterRequest request);
    void UpdateNewsletter(UpdateNewsletterRequest newsletter);
    void DeleteNewsletter(int newsletterId);

    Task SendNewsletter(int newsletterId, string mailingList);
    Task<List<string>> GetMailingLists();
}
