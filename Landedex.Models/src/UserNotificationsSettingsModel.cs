/*
 * Holds a user's per-account notification settings as a list.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class UserNotificationsSettingsModel
    {
        public IList<UserAccountNotificationSettingsModel> AccountProfiles { get; set; }
    }
}
