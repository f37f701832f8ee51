/*
 * Returns the IEmailSenderService instance that callers send mail through.
 */
namespace Landedex.Services;

public interface IEmailSenderFactoryService
{
    IEmailSenderService GetService();
}
