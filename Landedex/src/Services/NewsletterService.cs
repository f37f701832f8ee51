/*
 * Stores newsletters, pages through them and sends one rendered newsletter to a named mailing
 * list. Add, update and delete validate or look up the row, change it through the repository, then
 * commit the unit of work. Preview and sending share RenderHtml, which reads the template from the
 * system settings on each call. A missing newsletter raises ResourceNotFoundException, and a blank
 * subject, body, mailing list or sender raises BusinessLogicException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;

namespace Landedex.Services
{
    /// <summary>
    /// A newsletter's HTML is the newsletter template of the system settings rendered with its
    /// subject and body ({{subject}}, {{&amp;body}}); without a template it is the body itself.
    /// </summary>
    public class NewsletterService : INewsletterService
    {
        /// <summary>
        /// Fixed number of newsletters per page, used both for the page count and for Skip/Take.
        /// </summary>
        private const int PAGE_SIZE = 20;
        /// <summary>
        /// Used when the settings template is blank; the triple-brace form inserts the body without
        /// escaping it.
        /// </summary>
        private const string DEFAULT_TEMPLATE = "{{&body}}";

        private INewsletterRepository newsletterRepository;
        private IMailingListService mailingListService;
        private ISystemSettingsService systemSettings;
        private ITemplateService templateService;
        private IUnitOfWork unitOfWork;

        public NewsletterService(INewsletterRepository newsletterRepository, IMailingListService mailingListService, ISystemSettingsService systemSettings, ITemplateService templateService, IUnitOfWork unitOfWork)
        {
            this.newsletterRepository = newsletterRepository;
            this.mailingListService = mailingListService;
            this.systemSettings = systemSettings;
            this.templateService = templateService;
            this.unitOfWork = unitOfWork;
        }

        public IList<NewsletterModel> GetNewslettersPaged(int pageIndex, out int totalPages)
        {
            // The page count is rounded up: 41 rows give (41 + 19) / 20 = 3 pages, and 0 rows give
            // 0 pages. The count and the page are fetched by two separate GetAll queries.
            totalPages = (newsletterRepository.GetAll().Count() + PAGE_SIZE - 1) / PAGE_SIZE;
            // A negative pageIndex is treated as page 0. NewsletterId breaks ties between equal
            // dates, so page edges stay stable. ToList runs the query before ToModel is applied in
            // memory.
            return newsletterRepository.GetAll().OrderByDescending(n => n.CreatedDate).ThenByDescending(n => n.NewsletterId)
                .Skip(Math.Max(pageIndex, 0) * PAGE_SIZE).Take(PAGE_SIZE).ToList()
                .Select(n => ToModel(n, null)).ToList();
        }

        public NewsletterModel GetNewsletter(int newsletterId, bool generatePreview)
        {
            var newsletter = GetExistingNewsletter(newsletterId);
            // When a preview is requested, the method waits synchronously for the async rendering
            // to finish.
            return ToModel(newsletter, generatePreview ? RenderHtml(newsletter).GetAwaiter().GetResult() : null);
        }

        public NewsletterModel AddNewsletter(AddNewsletterRequest request)
        {
            // Validation runs before anything is written, so an invalid request leaves the
            // repository untouched.
            Validate(request.Subject, request.Body);
            var newsletter = new Newsletter { Subject = request.Subject, Body = request.Body, CreatedDate = DateTime.UtcNow };
            newsletterRepository.Add(newsletter);
            Save();
            return ToModel(newsletter, null);
        }

        public void UpdateNewsletter(UpdateNewsletterRequest request)
        {
            Validate(request.Subject, request.Body);
            var newsletter = GetExistingNewsletter(request.NewsletterId);
            newsletter.Subject = request.Subject;
            newsletter.Body = request.Body;
            // The creation date is overwritten from the request, which can move the newsletter to
            // another position in the paged list.
            newsletter.CreatedDate = request.CreatedDate;
            newsletterRepository.Update(newsletter);
            Save();
        }

        public void DeleteNewsletter(int newsletterId)
        {
            newsletterRepository.Delete(GetExistingNewsletter(newsletterId));
            Save();
        }

        public async Task SendNewsletter(int newsletterId, string mailingList)
        {
            // Inputs are checked in order: the mailing list, then the sender setting, then the
            // newsletter's existence. No mail is sent if any check fails.
            if (string.IsNullOrWhiteSpace(mailingList))
            {
                throw new BusinessLogicException("Mailing list is required.");
            }
            var settings = systemSettings.GetNewsletterSettings();
            if (string.IsNullOrWhiteSpace(settings.SenderEmail))
            {
                throw new BusinessLogicException("Newsletter sender email is not configured in system settings.");
            }
            var newsletter = GetExistingNewsletter(newsletterId);
            // The HTML is rendered at send time with the current settings template, not from a
            // stored preview.
            await mailingListService.SendMessageToMailingList(settings.SenderEmail, mailingList, newsletter.Subject, await RenderHtml(newsletter));
        }

        public Task<List<string>> GetMailingLists()
        {
            return mailingListService.GetMailingLists();
        }

        private Task<string> RenderHtml(Newsletter newsletter)
        {
            var template = systemSettings.GetNewsletterSettings().Template;
            // A template that is null or whitespace falls back to DEFAULT_TEMPLATE. The anonymous
            // object's subject and body names are the keys the template refers to.
            return templateService.Render(string.IsNullOrWhiteSpace(template) ? DEFAULT_TEMPLATE : template, new { subject = newsletter.Subject, body = newsletter.Body });
        }

        private Newsletter GetExistingNewsletter(int newsletterId)
        {
            var newsletter = newsletterRepository.GetById(newsletterId);
            if (newsletter == null)
            {
                throw new ResourceNotFoundException("Newsletter with ID={0} was not found", newsletterId);
            }
            return newsletter;
        }

        private static void Validate(string subject, string body)
        {
            if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body))
            {
                throw new BusinessLogicException("Newsletter subject and body are required.");
            }
        }

        private static NewsletterModel ToModel(Newsletter newsletter, string htmlPreview)
        {
            return new NewsletterModel
            {
                NewsletterId = newsletter.NewsletterId,
                Subject = newsletter.Subject,
                Body = newsletter.Body,
                HtmlPreview = htmlPreview,
                CreatedDate = newsletter.CreatedDate
            };
        }

        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
