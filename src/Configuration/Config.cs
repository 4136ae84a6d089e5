/*
 * Builds the IdentityServer4 identity and API resources from the bound API settings. For APIs that
 * save client secrets outside development, it generates random secrets and encrypts each one with
 * the RSA public key of the API's HTTPS certificate. It writes the encrypted values, a client id
 * and a secret hash to registry keys through RegistryHelper. Only SHA-256 hashes of secrets go
 * into the returned resources.
 */
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Configuration;
using Ixdalin.Ace.Hosting.Constants;
using IdentityServer4.Models;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Ixdalin.Ace.IdentityServer.Configuration
{
    public static class Config
    {
        public const string DefaultAddress = "https://localhost:44347";
        /// <summary>
        /// Exposes only the standard openid and profile identity resources.
        /// </summary>
        public static IEnumerable<IdentityResource> GetIdentityResources()
        {
            return new List<IdentityResource>
         {
             new IdentityResources.OpenId(),
             new IdentityResources.Profile(),
         };
        }

        /// <summary>
        /// Throws ArgumentNullException when the settings, their dictionary or any entry are null,
        /// or when environment is null.
        /// </summary>
        public static IEnumerable<ApiResource> CreateApiResources(ApiResources apiResources, IHostEnvironment environment)
        {
            if (apiResources?.Apis == null || apiResources.Apis.Any(e => e.Value == null))
            {
                throw new System.ArgumentNullException(nameof(apiResources));
            }
            if (environment == null)
            {
                throw new System.ArgumentNullException(nameof(environment));
            }

            var apiResourceList = new List<ApiResource>();

            foreach (var entry in apiResources.Apis)
            {
                var apiConfig = entry.Value;
                // Without configured scopes, the API gets a single scope named after itself, the
                // same fallback ApiResources.ValidateConfiguration uses.
                var scopeList = apiConfig.Scopes?.Any() != true ?
                             new List<Scope>() { new Scope(apiConfig.Name, apiConfig.DisplayName) }
                             : apiConfig.Scopes.Select(e => new Scope(e.Name, e.DisplayName)).ToList();

                var apiSecretList = new List<string>();
                // In development the display name itself serves as the plain secret, and nothing
                // is generated or written to the registry.
                if (apiConfig.SaveClientSecret && environment.IsDevelopment())
                {
                    apiSecretList.Add(apiConfig.DisplayName);
                }
                else if (apiConfig.SaveClientSecret)
                {
                    // Uses the HTTPS endpoint whose key sorts first.
                    var httpsEndpoint = apiConfig.GetHttpsEndpoint();
                    if (httpsEndpoint == null)
                    {
                        throw new System.InvalidOperationException("Missing HTTPS configuration for " + apiConfig.DisplayName + ".");
                    }

                    // For a bracketed thumbprint, the resource is added with an empty secret list,
                    // and continue skips the final add so the API is not added twice.
                    if (httpsEndpoint.Thumbprint.StartsWith("[", System.StringComparison.Ordinal)
                        && httpsEndpoint.Thumbprint.EndsWith("]", System.StringComparison.Ordinal))
                    {
                        apiResourceList.Add(new ApiResource
                        {
                            Name = apiConfig.Name,
                            DisplayName = apiConfig.DisplayName,
                            Scopes = scopeList,
                            ApiSecrets = new List<Secret>()
                        });
                        continue;
                    }

                    // If the endpoint does not save the client secret, apiSecretList stays empty
                    // and the resource ends up with no secrets.
                    if (httpsEndpoint.SaveClientSecret)
                    {
                        var certificate = CertificateHelper.LoadCertificate(httpsEndpoint, !environment.IsDevelopment());
                        var registryPath = $"{PathConstants.ApiKeysPath}\\{apiConfig.DisplayName}";
                        var apiClientId = $"{apiConfig.Name}@{httpsEndpoint.Host}@{httpsEndpoint.Port}";

                        RegistryHelper.SetKeyValue(registryPath, "ApiClientId", apiClientId);

                        // The two calls produce independent random secrets. Only the first is
                        // added to the resource; its encrypted form is stored as ApiKey. The
                        // second is stored encrypted as ApiClientSecret, and its hash as
                        // ApiClientSecretHash.
                        var apiSecret = CreateSecret(certificate, out string encryptedSecret);
                        var oldApiSecret = CreateSecret(certificate, out string encryptedOldSecret);

                        apiSecretList.Add(apiSecret);

                        RegistryHelper.SetKeyValue(registryPath, "ApiKey", encryptedSecret);
                        RegistryHelper.SetKeyValue(registryPath, "ApiClientSecret", encryptedOldSecret);
                        RegistryHelper.SetKeyValue(registryPath, "ApiClientSecretHash", oldApiSecret.Sha256());
                    }
                }

                apiResourceList.Add(new ApiResource
                {
                    Name = apiConfig.Name,
                    DisplayName = apiConfig.DisplayName,
                    Scopes = scopeList,
                    ApiSecrets = apiSecretList.Select(e => new Secret(e.Sha256())).ToArray()
                });
            }
            return apiResourceList;
        }

        /// <summary>
        /// Returns the plain secret and passes out its RSA-encrypted, Base64-encoded form; the
        /// certificate must have an RSA public key.
        /// </summary>
        static string CreateSecret(X509Certificate2 certificate, out string encryptedSecret)
        {
            var apiSecret = PasswordGenerator.Generate(32, 4, true, true, true, true);
            var apiSecretBytes = Encoding.UTF8.GetBytes(apiSecret);

            var encryptedSecretBytes = EncryptSecret(apiSecretBytes, certificate);
            encryptedSecret = Convert.ToBase64String(encryptedSecretBytes);
            return apiSecret;
        }

        static byte[] EncryptSecret(byte[] plainBytes, X509Certificate2 certificate)
        {
            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                // OAEP with SHA-1 padding; a holder of the certificate's private key must decrypt
                // with the same padding. The using block disposes the key object.
                return rsa.Encrypt(plainBytes, RSAEncryptionPadding.OaepSHA1);
            }
        }
    }
}
