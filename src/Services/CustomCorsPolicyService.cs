/*
 * Builds the CORS origin list once, at construction, and hands it to the default CORS policy
 * service. The list is the API resource URLs for the current host environment plus every client
 * URL from the repository. A small extension supplies AddRange for any IList.
 */
using System.Linq;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

using Ixdalin.Ace.IdentityServer.Repositories;
using IdentityServer4.Services;
using Ixdalin.Ace.IdentityServer.Configuration;
using System;

namespace Ixdalin.Ace.IdentityServer.Services
{
    public class CustomCorsPolicyService : DefaultCorsPolicyService
    {
        public CustomCorsPolicyService(ILogger<CustomCorsPolicyService> logger, IClientRepository clientRepository, IHostEnvironment environment, ApiResources apiResources)
            : base(logger)
        {
            var apiClients = apiResources.GetUrls(environment);
            var allowedOrigins = clientRepository.GetClientUrls();
            apiClients.AddRange(allowedOrigins);
            // If both sources are empty, a single fixed local origin is used so the allowed list
            // is never empty.
            if (apiClients?.Any() != true)
            {
                apiClients = new[] { "https://localhost:44347" };
            }
            base.AllowedOrigins = apiClients;
        }
    }

    public static class IListExtension
    {
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            if (list == null) throw new ArgumentNullException(nameof(list));
            if (items == null) throw new ArgumentNullException(nameof(items));

            // A List<T> uses its own bulk AddRange; any other IList falls back to one Add per
            // item, in order.
            if (list is List<T> asList)
            {
                asList.AddRange(items);
            }
            else
            {
                foreach (var item in items)
                {
                    list.Add(item);
                }
            }
        }
    }
}
