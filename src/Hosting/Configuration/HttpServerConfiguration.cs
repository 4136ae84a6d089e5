/*
 * Holds the server's named endpoints, picks one https endpoint for the signing certificate, and
 * checks at startup that endpoints exist and, in production, that each https endpoint has a valid
 * certificate in the machine's store.
 */
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Ace.Hosting.Common;

namespace Ixdalin.Ace.Hosting.Configuration
{
    /// <summary>
    /// The server's own endpoints keyed by name, bound from "HttpServer".
    /// </summary>
    public class HttpServerConfiguration
    {
        public IDictionary<string, EndpointConfiguration> Endpoints { get; set; } = new Dictionary<string, EndpointConfiguration>();

        /// <summary>
        /// Takes the https endpoint whose key sorts first. It returns null when there is none.
        /// </summary>
        public EndpointConfiguration GetHttpsEndpoint()
        {
            // A null dictionary gives null here. Sorting by key makes the choice independent of
            // dictionary order: with https endpoints keyed "B" and "A", "A" wins. The scheme test
            // is case-sensitive, so "HTTPS" does not match.
            return Endpoints?
                .Where(e => e.Value.Scheme == "https")
                .OrderBy(e => e.Key)
                .Select(e => e.Value)
                .FirstOrDefault();
        }

        public void ValidateConfiguration(bool production)
        {
            if (Endpoints == null || !Endpoints.Any())
            {
                throw new System.InvalidOperationException("Missing endpoint settings.");
            }

            // Outside production neither an https endpoint nor a certificate is required.
            if (!production)
            {
                return;
            }

            var httpsEndpoints = Endpoints.Values.Where(e => e.Scheme == "https").ToList();
            if (httpsEndpoints.Count == 0)
            {
                throw new System.InvalidOperationException("Missing HTTPS settings.");
            }

            foreach (var httpsEndpoint in httpsEndpoints)
            {
                // validOnly is true, so a certificate that is found but fails validation counts as
                // missing, and the first such endpoint throws.
                if (CertificateHelper.LoadCertificate(httpsEndpoint, true) == null)
                {
                    throw new System.InvalidOperationException("Failed to find valid certificate for host '" + httpsEndpoint.Host + "'.");
                }
            }
        }
    }
}
