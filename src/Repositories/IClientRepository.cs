/*
 * Contract for loading an IdentityServer4 Client by ID and for listing client URLs synchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IdentityServer4.Models;

namespace Ixdalin.Ace.IdentityServer.Repositories
{
    public interface IClientRepository
    {
        Task<Client> GetClientAsync(string clientId);

        ICollection<string> GetClientUrls();
    }
}
