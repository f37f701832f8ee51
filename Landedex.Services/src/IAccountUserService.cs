using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    /// <summary>
    /// Users, invitations, collaborators and API tokens of an account.
    /// </summary>
    public interface IAccountUserService
    {
        /// <summary>
        /// With generatePassword true a password is created instead of taking the given one.
        /// </summary>
        Task<AccountUser> AddUser(Account account, string name, string email, string password, bool generatePassword, Role role);
        /// <exception cref="AccountPlanException">Thrown when additional collaborator cannot be added to current account.</exception>
        AccountUser UpdateUser(AccountUser membership, string name, string email, string newPassword, Role role);
        /// <exception cref="AccountException">Thrown when user cannot login after making this change.</exception>
        AccountUser UpdateUser(AccountUser membership);
        /// <summary>
        /// Removes a membership from the account.
        /// </summary>
        void DeleteUser(AccountUser membership);

        UserInvitationModel GetUserInvitation(string userInvitationId);
        IList<UserInvitationModel> GetUserInvitations(Account account);
        /// <exception cref="UserAlreadyExistsException">Thrown when the user has already been invited.</exception>
        /// <exception cref="AccountPlanException">Thrown when additional user cannot be invited to current account.</exception>
        Task InviteUser(Account account, User inviter, string email, Role role);
        UserInvitationModel DeleteUserInvitation(Account account, string userInvitationId);

        /// <exception cref="UserAlreadyExistsException">Thrown when the user has already been added to the account.</exception>
        /// <exception cref="AccountPlanException">Thrown when additional user cannot be added to current account.</exception>
        Task<AccountUser> AddCollaborator(User manager, Account account, string emailOrUsername, Role role);
        /// <summary>
        /// Changes only the collaborator's role.
        /// </summary>
        AccountUser UpdateCollaborator(AccountUser collaborator, Role role);
        void DeleteCollaborator(AccountUser collaborator);

        /// <summary>
        /// Finds the membership an API token belongs to.
        /// </summary>
        AccountUser GetMembershipByApiToken(string token);

        ApiTokenModel GetApiToken(AccountUser membership);
        /// <summary>
        /// Creates a new API token for the membership.
        /// </summary>
        ApiTokenModel GenerateApiToken(AccountUser membership);
    }
}
