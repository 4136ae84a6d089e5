/*
 * Extends the user repository with a check of a password against a stored hash.
 */
using Ixdalin.Ace.IdentityServer.Repositories;

namespace Ixdalin.Ace.IdentityServer.Services
{


    public interface IUserService : IUserRepository
    {
        bool ValidatePassword(string password, string hash);
    }
}
