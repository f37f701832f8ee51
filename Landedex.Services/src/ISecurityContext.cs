/*
 * Declares per-request security state as settable properties (membership, user, account, login
 * method and permission list), plus permission and access-right checks. RequirePermission returns
 * nothing, while HasPermission returns a bool for the same params array.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;

namespace Landedex.Services
{
    public interface ISecurityContext
    {
        AccountUser Membership { get; set; }
        User User { get; set; }
        Account Account { get; set; }
        FormsLoginMethod LoginMethod { get; set; }
        IList<string> Permissions { get; set; }

        void RequirePermission(params string[] permissions);
        bool HasPermission(params string[] permissions);
        bool RequireAccessRight(IEnumerable<IAccessRight> accessRights, string accessRightName);
        /// <summary>
        /// This overload takes an explicit membership; the next one takes none.
        /// </summary>
        bool IsAccessRightAllowed(AccountUser membership, IEnumerable<IAccessRight> accessRights, string accessRightName);
        bool IsAccessRightAllowed(IEnumerable<IAccessRight> accessRights, string accessRightName);
    }
}
