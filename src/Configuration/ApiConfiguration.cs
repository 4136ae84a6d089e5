/*
 * Loads and checks the settings of one API: its name, display name, secret, scopes, CORS origins
 * and named server endpoints. ValidateConfiguration enforces the required fields and unique scope
 * names. Outside development it also requires at least one HTTPS endpoint whose certificate can be
 * loaded. GetHttpsEndpoint picks one HTTPS endpoint by key order, and Config.CreateApiResources
 * uses it when client secrets are saved.
 */
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Configuration;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Ace.IdentityServer.Configuration
{
    public class ApiConfiguration
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Only checked for emptiness here; when it is empty, ValidateConfiguration requires at
        /// least one endpoint instead.
        /// </summary>
        public string Secret { get; set; }
        /// <summary>
        /// ApiScope does not override equality, so this set does not merge scopes with the same
        /// name; ValidateConfiguration checks name uniqueness itself.
        /// </summary>
        public ICollection<ApiScope> Scopes { get; set; } = new HashSet<ApiScope>();
        public ICollection<string> AllowedCorsOrigins { get; set; } = new List<string>();
        /// <summary>
        /// Keyed by endpoint name; the keys decide which HTTPS endpoint GetHttpsEndpoint returns.
        /// </summary>
        public IDictionary<string, EndpointConfiguration> Endpoints { get; set; } = new Dictionary<string, EndpointConfiguration>();
        /// <summary>
        /// When true, Config.CreateApiResources attaches a secret to the API resource; when false,
        /// the resource gets no secrets.
        /// </summary>
        public bool SaveClientSecret { get; set; }

        /// <summary>
        /// Returns the HTTPS endpoint whose key sorts first, or null when there is none. For
        /// example, HTTPS keys "b" and "a" give the endpoint under "a".
        /// </summary>
        public EndpointConfiguration GetHttpsEndpoint()
        {
            // The scheme match is exact and case-sensitive, so "HTTPS" is not counted.
            var endpoints = Endpoints
                            .Where(e => e.Value.Scheme == "https")
                            .Select(e => e.Key)
                            .ToList();

            if (endpoints.Count == 0)
            {
                return null;
            }
            // Sorting the keys makes the choice independent of dictionary enumeration order.
            endpoints.Sort();
            return Endpoints[endpoints[0]];
        }

        /// <summary>
        /// Throws InvalidOperationException on the first rule that fails; returns normally when
        /// every rule holds.
        /// </summary>
        public void ValidateConfiguration(IHostEnvironment environment)
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new System.InvalidOperationException("Missing name settings.");
            }
            if (string.IsNullOrEmpty(DisplayName))
            {
                throw new System.InvalidOperationException("Missing display name settings.");
            }

            if (Scopes != null)
            {
                if (Scopes.Any(e => string.IsNullOrEmpty(e.Name)))
                {
                    throw new System.InvalidOperationException("Scope name cannot be empty.");
                }
                // Distinct uses ordinal, case-sensitive equality, so "Read" and "read" count as
                // different names.
                var distinctScopeNames = Scopes.Select(e => e.Name).Distinct().ToList();
                if (distinctScopeNames.Count != Scopes.Count)
                {
                    throw new System.InvalidOperationException("Scope names must be distinct.");
                }
            }

            // An API may omit the secret only when it declares at least one endpoint.
            if (string.IsNullOrEmpty(Secret))
            {
                if (Endpoints == null || !Endpoints.Any())
                {
                    throw new System.InvalidOperationException("Missing secret or endpoint settings.");
                }
            }
            
            if (environment.IsDevelopment())
            {
                // The HTTPS settings are not mandatory in development.
                return;
            }

            var httpsEndpoints = Endpoints.Values
                .Where(e => e.Scheme == "https")
                .ToList();

            if (httpsEndpoints.Count == 0)
            {
                throw new System.InvalidOperationException("Missing HTTPS settings.");
            }

            foreach (var httpsEndpoint in httpsEndpoints)
            {
                // A thumbprint wrapped in square brackets is not loaded as a certificate here;
                // Config.CreateApiResources gives such an API a resource without secrets.
                if (!(httpsEndpoint.Thumbprint.StartsWith("[", System.StringComparison.Ordinal)
                      && httpsEndpoint.Thumbprint.EndsWith("]", System.StringComparison.Ordinal)))
                {
                    // A null result means no usable certificate, so validation fails and names the
                    // endpoint host.
                    var certificate = CertificateHelper.LoadCertificate(httpsEndpoint, !environment.IsDevelopment());
                    if (certificate == null)
                    {
                        throw new System.InvalidOperationException("Failed to find valid certificate for host '" + httpsEndpoint.Host + "'.");
                    }
                }
            }
        }
    }
}
