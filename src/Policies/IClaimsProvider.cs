/*
 * Contract for fetching the claims for a client ID or for a username, both asynchronously.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Ixdalin.Ace.IdentityServer.Policies
{
    public interface IClaimsProvider
    {
        Task<IEnumerable<Claim>> GetClientClaimsAsync(string clientId);

        Task<IEnumerable<Claim>> GetUserClaimsAsync(string username);
    }
}
