/*
 * Top-level session: setup and two-factor flags, the user, the accounts listed for them, and
 * system settings.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class SessionModel
    {
        public bool SetupRequired { get; set; }
        public bool TwoFactorAuthRequired { get; set; }
        public SessionUserModel User { get; set; }
        public IList<SessionUserAccountModel> Accounts { get; set; }
        public SystemSettingsModel SystemSettings { get; set; }
    }
}
