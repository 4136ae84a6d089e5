/*
 * Contract for finding an AceUser by username or by user ID, and for listing the divisions tied to
 * a user ID.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixdalin.Ace.IdentityServer.Models;

namespace Ixdalin.Ace.IdentityServer.Repositories
{
    public interface IUserRepository
    {
        Task<AceUser> GetUserByUsernameAsync(string username);

        Task<IEnumerable<AceDivision>> GetAllUserDivisionsAsync(string userId);

        Task<AceUser> GetUserByUserIdAsync(string userId);
    }
}
