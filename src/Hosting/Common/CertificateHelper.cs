using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Ace.Hosting.Configuration;

namespace Ixdalin.Ace.Hosting.Common
{
    public static class CertificateHelper
    {
        /// <summary>
        /// Finds the endpoint's certificate by thumbprint in the My store of the local machine. On
        /// systems other than Windows .NET has only the current user's My store, which stands in
        /// for it. It returns null when there is none.
        /// </summary>
        public static X509Certificate2 LoadCertificate(EndpointConfiguration endpoint, bool validOnly)
        {
            if (string.IsNullOrEmpty(endpoint?.Thumbprint))
            {
                return null;
            }

            var location = OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            using (var store = new X509Store(StoreName.My, location))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates
                    .Find(X509FindType.FindByThumbprint, endpoint.Thumbprint, validOnly)
                    .OfType<X509Certificate2>()
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Takes the certificate of the server's https endpoint; when it is required, only a valid
        /// one. It throws when there is none.
        /// </summary>
        public static X509Certificate2 GetSigningCertificate(HttpServerConfiguration httpServerConfiguration, bool required)
        {
            var endpoint = httpServerConfiguration?.GetHttpsEndpoint();
            return LoadCertificate(endpoint, required)
                ?? throw new InvalidOperationException("Failed to find the signing certificate of host '" + endpoint?.Host + "'.");
        }
    }
}
