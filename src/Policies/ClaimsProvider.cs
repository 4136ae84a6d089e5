/*
 * Resolves the claims attached to a client or a user when tokens are issued. The constructor
 * indexes configured APIs and interactive clients into two dictionaries keyed by client id.
 * GetClientClaimsAsync checks the API dictionary first: an API id gets one division claim per
 * division read from the repository, a configured client id gets its configured claims, and an
 * unknown id gets none. GetUserClaimsAsync loads the user by logon name and returns a single
 * subject claim. ClientRepository builds API ids in the same format and calls GetClientClaimsAsync
 * when it assembles API clients.
 */
using Ixdalin.Ace.IdentityServer.Configuration;
using Ixdalin.Ace.IdentityServer.Repositories;
using Ixdalin.Ace.IdentityServer.Models;
using IdentityServer4.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Ixdalin.Ace.IdentityServer.Policies
{
    /// <summary>
    /// Contains the logic for providing Aces claims generated using the database.
    /// </summary>
    public class ClaimsProvider 
        : IClaimsProvider
    {
        private readonly ILogger<ClaimsProvider> _logger;
        private readonly IUserRepository _userRepository;
        private readonly IDivisionRepository _divisionRepository;

        /// <summary>
        /// The key is the API name in development and "name@host@port" of the HTTPS endpoint
        /// elsewhere; it must match the id ClientRepository derives, or the API branch of
        /// GetClientClaimsAsync is never taken.
        /// </summary>
        private readonly Dictionary<string, ApiConfiguration> _apiConfigs;
        private readonly Dictionary<string, Client> _clients;

        public ClaimsProvider(
            ILogger<ClaimsProvider> logger,
            IHostEnvironment environment,
            ApiResources apiResources,
            ClientOptions clientOptions,
            IUserRepository userRepository,
            IDivisionRepository divisionRepository)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            if (environment == null) 
            {
                throw new ArgumentNullException(nameof(environment));
            }
            if (apiResources?.Apis == null)
            {
                throw new ArgumentNullException(nameof(apiResources));
            }
            if (clientOptions?.Clients == null)
            {
                throw new ArgumentNullException(nameof(clientOptions));
            }

            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
            _divisionRepository = divisionRepository ?? throw new ArgumentNullException(nameof(divisionRepository));

            _apiConfigs = new Dictionary<string, ApiConfiguration>();
            foreach (var apiConfig in apiResources.Apis.Values)
            {
                // In development the bare API name is the key; in other environments every API
                // needs an HTTPS endpoint, and construction fails without one.
                if (environment.IsDevelopment())
                {
                    _apiConfigs.Add(apiConfig.Name, apiConfig);
                }
                else
                {
                    var httpsEndpoint = apiConfig.GetHttpsEndpoint();
                    if (httpsEndpoint == null)
                    {
                        throw new InvalidOperationException($"Missing HTTPS configuration for {apiConfig.DisplayName}.");
                    }
                    var clientId = $"{apiConfig.Name}@{httpsEndpoint.Host}@{httpsEndpoint.Port}";
                    _apiConfigs.Add(clientId, apiConfig);
                }
            }

            _clients = new Dictionary<string, Client>();
            foreach (var clientsConfig in clientOptions.Clients)
            {
                var clientConfig = clientsConfig.Value;
                // Client ids must be unique across the options, because a repeated id makes Add
                // throw during construction.
                _clients.Add(clientConfig.ClientId, clientConfig);
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<Claim>> GetClientClaimsAsync(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException(nameof(clientId));
            }

            // API ids are checked before interactive clients, so an id present in both gets
            // division claims.
            if (_apiConfigs.ContainsKey(clientId))
            {
                var divisions = await _divisionRepository.GetAllDivisionsAsync();
                // A null result from the repository is treated as no divisions, giving an empty
                // claim list instead of an exception.
                return ToClientDivisionClaims(divisions ?? Enumerable.Empty<AceDivision>());
            }

            if (_clients.TryGetValue(clientId, out var clientConfig))
            {
                return clientConfig.Claims.ToList();
            }

            // The doubled braces in the interpolated string leave a literal {ClientId} placeholder
            // for the structured logger; unknown ids are logged and yield no claims instead of
            // throwing.
            _logger.LogInformation($"Cannot resolve claims for unknown client: {{ClientId}}", clientId);
            return Enumerable.Empty<Claim>();
        }

        /// <inheritdoc />
        public async Task<IEnumerable<Claim>> GetUserClaimsAsync(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            // Only LogonName of the loaded user is used, and it becomes the "sub" claim.
            var aceUser = await _userRepository.GetUserByUsernameAsync(username);
            var claims = new List<Claim>
            {
                new Claim("sub", aceUser.LogonName),
            };
            return claims;
        }

        //
        // Private
        //
        static IEnumerable<Claim> ToClientDivisionClaims(IEnumerable<AceDivision> divisions)
        {
            var claimType = "http://boschsecurity.com/claims/granteddivision";
            // Each value is "DivisionId,'Name'"; for example, id "7" and name "North" give
            // "7,'North'". ClaimsExtensions reads back the text before the first comma, which is
            // "7".
            return divisions.Select(e => new Claim(claimType, $"{e.DivisionId},'{e.Name}'"));
        }

    }
}
