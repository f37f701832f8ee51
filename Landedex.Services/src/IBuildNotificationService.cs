using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

/// <summary>
/// Sends build notifications for an account.
/// </summary>
public interface IBuildNotificationService
{
    /// <summary> Sends build notification and stores details in log </summary>
    /// <param name="account">Customer account</param>
    /// <param name="notificationSettings">Notification settings (parsed from notification JSON)</param>
    /// <param name="data">Template data</param>
    Task SendNotification(Account account, NotificationSettings notificationSettings, object data);
}
