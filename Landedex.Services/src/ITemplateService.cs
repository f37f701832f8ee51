/*
 * Declares asynchronous rendering of a template string with a data object into a string.
 */
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface ITemplateService
    {
        Task<string> Render(string template, object data);
    }
}
