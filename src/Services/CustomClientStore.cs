/*
 * Resolves clients for the token service by id through the injected client repository. A null or
 * empty id short-circuits to a null client.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.Ace.IdentityServer.Repositories;
using IdentityServer4.Models;
using IdentityServer4.Stores;

namespace Ixdalin.Ace.IdentityServer.Services
{
    public class CustomClientStore : IClientStore
    {
        private readonly IClientRepository _clientRepository;
        public CustomClientStore(IClientRepository clientRepository)
        {
            _clientRepository = clientRepository ?? throw new ArgumentNullException(nameof(clientRepository));
        }

        public Task<Client> FindClientByIdAsync(string clientId)
        {
            // A null or empty id yields a completed null result without touching the repository.
            if (string.IsNullOrEmpty(clientId))
                return Task.FromResult<Client>(null);
            return _clientRepository.GetClientAsync(clientId);
        }
    }
}
