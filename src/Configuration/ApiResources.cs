/*
 * Holds every configured API keyed by name. It validates each API and checks scope uniqueness
 * across all of them, and it builds the list of base URLs the APIs are served on. An API without
 * scopes counts as one scope named after the API, matching Config.CreateApiResources.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.Ace.IdentityServer.Configuration
{
    public class ApiResources
    {
        public IDictionary<string, ApiConfiguration> Apis { get; set; }
        public void ValidateConfiguration(IHostEnvironment environment)
        {
            // A null or empty dictionary is rejected before any per-API check runs.
            if (Apis == null || !Apis.Any())
            {
                throw new InvalidOperationException("Missing API settings");
            }
            foreach (var api in Apis)
            {
                api.Value.ValidateConfiguration(environment);
            }

            // Example: API "orders" with no scopes plus another API declaring scope "orders" gives
            // "orders" twice, and the check below throws.
            var apiScopeList = Apis.SelectMany(configKvp =>
            {
                var config = configKvp.Value;
                if (config.Scopes?.Any() != true)
                {
                    return new List<string>() { config.Name };
                }
                else
                {
                    return config.Scopes.Select(e => e.Name).ToList();
                }
            })
            .ToList();

            var apiScopeDistinctList = apiScopeList.Distinct().ToList();
            if (apiScopeList.Count != apiScopeDistinctList.Count)
            {
                throw new InvalidOperationException("API scopes are not unique");
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when no API is configured.
        /// </summary>
        public IList<string> GetUrls(IHostEnvironment environment)
        {
            if (Apis == null || !Apis.Any())
            {
                return null;
            }
            var urlList = new List<string>();
            // Takes the endpoints of every scheme, not only HTTPS ones.
            var httpsEndpointList = Apis.SelectMany(e => e.Value.Endpoints.Values).ToList();
            foreach (var httpsEndpoint in httpsEndpointList)
            {
                // A missing port defaults to the scheme's standard port: 443 for "https", 80 for
                // anything else.
                var port = httpsEndpoint.Port ?? (httpsEndpoint.Scheme == "https" ? 443 : 80);
                urlList.Add(new UriBuilder(httpsEndpoint.Scheme, httpsEndpoint.Host, port).ToString().TrimEnd('/'));
                // In development, every non-localhost endpoint also yields a localhost URL on the
                // same scheme and port.
                if (environment.IsDevelopment() && !httpsEndpoint.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                {
                    urlList.Add(new UriBuilder(httpsEndpoint.Scheme, "localhost", port).ToString().TrimEnd('/'));
                }
            }
            return urlList;
        }
    }
}
