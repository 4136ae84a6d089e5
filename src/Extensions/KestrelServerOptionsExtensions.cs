/*
 * Sets up Kestrel listeners from the "HttpServer:Endpoints" configuration section. Each child
 * section is bound to an endpoint configuration, and its host decides which IP addresses to listen
 * on. HTTPS endpoints get a certificate loaded through CertificateHelper. The method reads
 * IConfiguration and IHostEnvironment from options.ApplicationServices, so those services must be
 * registered when Kestrel options are configured.
 */
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.Ace.Hosting.Common;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Ixdalin.Ace.IdentityServer.Extensions
{
    public static class KestrelServerOptionsExtensions
    {
        public static void ConfigureEndpoints(this KestrelServerOptions options)
        {
            var configuration = options.ApplicationServices.GetRequiredService<IConfiguration>();
            var environment = options.ApplicationServices.GetRequiredService<IHostEnvironment>();
            // The child section names become the keys; the sections must have distinct names.
            var endpointConfigurations = configuration.GetSection("HttpServer:Endpoints")
                                      .GetChildren()
                                      .ToDictionary(section => section.Key, section =>
                                      {
                                          var endpointConfig = new EndpointConfiguration();
                                          section.Bind(endpointConfig);
                                          return endpointConfig;
                                      });

            foreach (var kvp in endpointConfigurations)
            {
                var endpoint = kvp.Value;
                // A missing port defaults to 443 for "https" and to 80 for any other scheme.
                int port = endpoint.Port ?? (endpoint.Scheme == "https" ? 443 : 80);
                var ipList = new List<IPAddress>();
                // Only the exact, case-sensitive host "localhost" maps to both the IPv6 and IPv4
                // loopback addresses.
                if (endpoint.Host == "localhost")
                {
                    ipList.Add(IPAddress.IPv6Loopback);
                    ipList.Add(IPAddress.Loopback);
                }
                else
                {
                    if (IPAddress.TryParse(endpoint.Host, out IPAddress address))
                    {
                        ipList.Add(address);
                    }
                    else
                    {
                        ipList.Add(IPAddress.IPv6Any);
                    }
                }

                foreach (var ipAddress in ipList)
                {
                    // Each address gets its own listener on the same port, so localhost yields two
                    // listeners.
                    options.Listen(ipAddress, port, listenOptions =>
                    {
                        if (endpoint.Scheme == "https")
                        {
                            // The certificate is loaded inside the callback, once for each
                            // listener of an HTTPS endpoint.
                            var certificate = CertificateHelper.LoadCertificate(endpoint, !environment.IsDevelopment());
                            listenOptions.UseHttps(certificate);
                        }
                    });
                }
            }
        }
    }
}
