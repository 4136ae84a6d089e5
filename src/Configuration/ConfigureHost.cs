/*
 * Sets up Kestrel listeners from the HttpServer:Endpoints configuration section. Each child
 * section is bound to an EndpointConfiguration, its port is defaulted by scheme, and its host is
 * mapped to one or more IP addresses, with one listener per address. HTTPS listeners get a
 * certificate from CertificateHelper. The method needs ApplicationServices to be built already,
 * because it resolves IConfiguration and IHostEnvironment from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixdalin.Ace.IdentityServer.Configuration
{
    public static class ConfigureHost
    {
        public static void ConfigureKestrel(this KestrelServerOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));

            var config = options.ApplicationServices.GetRequiredService<IConfiguration>();
            var environment = options.ApplicationServices.GetRequiredService<IHostEnvironment>();
            var endpoints = config.GetSection("HttpServer:Endpoints")
                .GetChildren()
                .ToDictionary(section => section.Key, section =>
                {
                    var endpoint = new EndpointConfiguration();
                    section.Bind(endpoint);

                    return endpoint;
                });

            foreach (var kvPair in endpoints)
            {
                var endpoint = kvPair.Value;
                // With no port, https gets 443 and any other scheme gets 80. The comparison is
                // exact, so a scheme written as "HTTPS" gets 80 and no TLS.
                var port = endpoint.Port ?? (endpoint.Scheme == "https" ? 443 : 80);
                var ipAddresses = new List<IPAddress>();

                // localhost binds both the IPv6 and IPv4 loopback addresses, an IP literal binds
                // itself, and any other host, including null or empty, binds IPv6Any.
                if (endpoint.Host == "localhost")
                {
                    ipAddresses.Add(IPAddress.IPv6Loopback);
                    ipAddresses.Add(IPAddress.Loopback);
                }
                else if (IPAddress.TryParse(endpoint.Host, out var address))
                {
                    ipAddresses.Add(address);
                }
                else
                {
                    ipAddresses.Add(IPAddress.IPv6Any);
                }

                foreach (var ipAddress in ipAddresses)
                {
                    options.Listen(ipAddress, port, listenOptions =>
                    {
                        if (endpoint.Scheme != "https")
                            return;

                        // The certificate is loaded inside the callback, so it is loaded once per
                        // address; the flag is true whenever the environment is not Development.
                        var certificate = CertificateHelper.LoadCertificate(endpoint, !environment.IsDevelopment());

                        listenOptions.UseHttps(certificate);
                    });
                }
            }

            // A null minimum data rate removes Kestrel's limit, so slow request bodies are not
            // aborted for low throughput.
            options.Limits.MinRequestBodyDataRate = null;
        }
    }
}
