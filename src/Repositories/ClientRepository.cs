/*
 * Serves IdentityServer client definitions by id from three sources built at construction: API
 * clients keyed in the same format as ClaimsProvider's API keys, interactive clients from options,
 * and one generated Swagger client per API. GetClientAsync checks API clients first and builds a
 * new Client on each call, pulling division claims from the claims provider and a secret either
 * from configuration or through RegistryHelper. Interactive and Swagger clients are returned as
 * the stored instances. An empty or unknown id is logged and yields null. GetClientUrls gathers
 * the CORS origins of both stored groups.
 */
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Constants;
using Ixdalin.Ace.IdentityServer.Configuration;
using Ixdalin.Ace.IdentityServer.Policies;
using IdentityServer4.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Ixdalin.Ace.IdentityServer.Repositories
{
    /// <inheritdoc />
    public class ClientRepository
        : IClientRepository
    {
        private readonly ILogger<ClientRepository> _logger;
        private readonly IHostEnvironment _environment;
        private readonly ApiResources _apiResources;
        private readonly IClaimsProvider _claimsProvider;
        /// <summary>
        /// Stores API configurations rather than Client objects; the Client is assembled on each
        /// lookup, so its claims come from a fresh division query.
        /// </summary>
        private readonly Dictionary<string, ApiConfiguration> _apiClients;
        /// <summary>
        /// Holds configured clients and generated Swagger clients in one key space, so a Swagger id
        /// equal to a configured id makes construction throw.
        /// </summary>
        private readonly Dictionary<string, Client> _interactiveClients;

        public ClientRepository(
            ILogger<ClientRepository> logger,
            IHostEnvironment environment,
            ApiResources apiResources,
            ClientOptions clientOptions,
            IClaimsProvider claimsProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            _apiResources = apiResources ?? throw new ArgumentNullException(nameof(apiResources));
            _claimsProvider = claimsProvider ?? throw new ArgumentNullException(nameof(claimsProvider));

            if (clientOptions?.Clients == null)
            {
                throw new ArgumentNullException(nameof(clientOptions));
            }

            // API clients
            _apiClients = new Dictionary<string, ApiConfiguration>();
            foreach (var apiConfig in apiResources.Apis.Values)
            {
                // This key format must stay identical to ClaimsProvider's, so that
                // GetClientClaimsAsync recognizes the id as an API and returns division claims.
                if (_environment.IsDevelopment())
                {
                    _apiClients.Add(apiConfig.Name, apiConfig);
                }
                else
                {
                    var httpsEndpoint = apiConfig.GetHttpsEndpoint();
                    if (httpsEndpoint == null)
                    {
                        throw new InvalidOperationException($"Missing HTTPS configuration for {apiConfig.DisplayName}.");
                    }
                    var clientId = $"{apiConfig.Name}@{httpsEndpoint.Host}@{httpsEndpoint.Port}";
                    _apiClients.Add(clientId, apiConfig);
                }
            }

            // Interactive clients
            _interactiveClients = new Dictionary<string, Client>();
            foreach (var clientsConfig in clientOptions.Clients)
            {
                var client = clientsConfig.Value;
                _interactiveClients.Add(client.ClientId, client);
            }

            // Swagger clients
            var swaggerClients = CreateSwaggerClients(apiResources, environment);
            foreach (var clientConfig in swaggerClients)
            {
                // Swagger clients are added after configured ones, and Dictionary.Add throws on a
                // repeated ClientId.
                _interactiveClients.Add(clientConfig.ClientId, clientConfig);
            }
        }

        /// <inheritdoc />
        public async Task<Client> GetClientAsync(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                _logger.LogWarning("Client id cannot be null/empty");
                return null;
            }

            // API clients
            if (_apiClients.TryGetValue(clientId, out var apiConfig))
            {
                // API ids win over interactive ids when both match.
                return await CreateClientFromApiAsync(clientId, apiConfig);
            }

            // Interactive clients
            if (_interactiveClients.TryGetValue(clientId, out var clientConfig))
            {
                return clientConfig;
            }

            // No client configuration found
            _logger.LogWarning("Failed to find client {clientId}", clientId);
            return null;
        }

        /// <summary>
        /// For each API, builds a public authorization-code client with PKCE and no secret, whose
        /// id is the API name plus "SwaggerClient"; for example, "orders" becomes
        /// "ordersSwaggerClient".
        /// </summary>
        private static IEnumerable<Client> CreateSwaggerClients(ApiResources apiResources, IHostEnvironment environment)
        {
            var clients = new List<Client>();
            foreach (var keyValuePair in apiResources.Apis)
            {
                var apiConfig = keyValuePair.Value;
                var scope = new List<string> { "openid", "profile" };
                // The scopes are openid and profile plus the API's declared scope names, or the
                // API name alone when it declares none; for example, API "orders" with no scopes
                // gets openid, profile and orders.
                var apiScopes = (apiConfig.Scopes?.Count > 0) ? apiConfig.Scopes.Select(e => e.Name).ToList() : new List<string> { apiConfig.Name };
                scope.AddRange(apiScopes);

                var clientUrls = GetUrls(apiConfig, environment);
                var redirectUris = clientUrls.Select(e => e + "/swagger/oauth2-redirect.html").ToList();
                var postLogoutRedirectUris = clientUrls.Select(e => e + "/swagger/").ToList();

                var allowedGrantTypes = new List<string>();
                allowedGrantTypes.AddRange(GrantTypes.Code);

                // CORS origins come straight from the API configuration, not from the URLs
                // computed above.
                var allowedCorsOrigins = apiConfig.AllowedCorsOrigins;

                var clientConfig = new Client
                {
                    ClientId = apiConfig.Name + "SwaggerClient",
                    ClientName = apiConfig.Name + " Swagger Client",
                    AllowedGrantTypes = allowedGrantTypes,
                    RequireClientSecret = false,
                    RequireConsent = false,
                    AllowedScopes = scope,
                    RedirectUris = redirectUris,
                    PostLogoutRedirectUris = postLogoutRedirectUris,
                    AllowedCorsOrigins = allowedCorsOrigins,
                    RequirePkce = true,
                };

                clients.Add(clientConfig);
            }
            return clients;
        }

        private static IList<string> GetUrls(ApiConfiguration apiConfig, IHostEnvironment environment)
        {
            var urls = new List<string>();
            var endpoints = apiConfig.Endpoints.Values;
            foreach (var endpoint in endpoints)
            {
                // A missing port defaults by scheme: 443 for "https" and 80 for anything else.
                var port = endpoint.Port ?? (endpoint.Scheme == "https" ? 443 : 80);
                urls.Add(new UriBuilder(endpoint.Scheme, endpoint.Host, port).ToString().TrimEnd('/'));
                // In development, each endpoint whose host isn't localhost also gets a localhost
                // URL with the same scheme and port.
                if (environment.IsDevelopment() && !endpoint.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    urls.Add(new UriBuilder(endpoint.Scheme, "localhost", port).ToString().TrimEnd('/'));
                }
            }
            return urls;
        }

        private async Task<Client> CreateClientFromApiAsync(string clientId, ApiConfiguration apiConfig)
        {
            // The URLs returned by ApiResources.GetUrls become the CORS origins of every API
            // client; a null or empty result falls back to one local HTTPS origin.
            var clientUrls = _apiResources.GetUrls(_environment);
            if (clientUrls == null || clientUrls.Count == 0)
            {
                clientUrls = new List<string> { "https://localhost:44347" };
            }

            // Every API client may request every scope of every API, plus openid and profile.
            var allowedScopes = GetAllAllowedScopes();

            // Claims are fetched on every call, so each API lookup reaches the division repository
            // through the claims provider.
            var clientClaims = await _claimsProvider.GetClientClaimsAsync(clientId);
            var claims = clientClaims;

            var allowedGrantTypes = new List<string>();
            allowedGrantTypes.AddRange(GrantTypes.ClientCredentials);
            // The grant types are client credentials plus the custom "delegation" grant type name.
            allowedGrantTypes.Add("delegation");

            // When a secret is configured, its SHA-256 hash is used; otherwise a stored hash is
            // read through RegistryHelper under PathConstants.ApiKeysPath and the display name,
            // and used as is without hashing again. AlwaysSendClientClaims puts the division
            // claims into tokens issued to this client.
            var clientConfig = new Client
            {
                ClientId = clientId,
                ClientName = apiConfig.Name,

                AllowedGrantTypes = allowedGrantTypes,
                ClientSecrets =
                {
                    new Secret(string.IsNullOrEmpty(apiConfig.Secret)
                        ? RegistryHelper.GetKeyValue($"{PathConstants.ApiKeysPath}\\{apiConfig.DisplayName}", "ApiClientSecretHash")
                        : apiConfig.Secret.Sha256())
                },

                AllowedScopes = allowedScopes,
                Claims = claims.ToList(),

                AllowedCorsOrigins = clientUrls,
                AllowAccessTokensViaBrowser = true,
                AlwaysIncludeUserClaimsInIdToken = true,
                AlwaysSendClientClaims = true,
            };
            return clientConfig;
        }

        /// <summary>
        /// Applies the same scope rule as the Swagger clients, flattened across all APIs; duplicate
        /// scope names are kept.
        /// </summary>
        private List<string> GetAllAllowedScopes()
        {
            var scopes = new List<string> { "openid", "profile" };
            var apiScopes = _apiResources.Apis
                .SelectMany(configKvp =>
                {
                    var apiConfig = configKvp.Value;
                    if (apiConfig.Scopes?.Count > 0)
                    {
                        return apiConfig.Scopes.Select(e => e.Name).ToList();
                    }
                    return new List<string> { apiConfig.Name };
                });
            scopes.AddRange(apiScopes);
            return scopes;
        }

        /// <inheritdoc />
        public ICollection<string> GetClientUrls()
        {
            // API origins come from each ApiConfiguration and the others from each stored Client,
            // including Swagger clients; duplicates across sources are kept.
            ICollection<string> clientUrls = new List<string>();

            // Get the API client urls
            foreach (var apiClient in _apiClients.Values)
            {
                foreach (var url in apiClient.AllowedCorsOrigins)
                {
                    clientUrls.Add(url);
                }
            }

            // Get the other clients urls.
            foreach (var interactiveClient in _interactiveClients.Values)
            {
                foreach (var url in interactiveClient.AllowedCorsOrigins)
                {
                    clientUrls.Add(url);
                }
            }

            return clientUrls;
        }
    }
}
