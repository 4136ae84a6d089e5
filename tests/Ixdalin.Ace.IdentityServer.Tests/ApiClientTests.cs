/*
 * Integration tests of the API client registered for "Access API". Each test seeds users or client
 * rows through the shared fixture, starts a server, reads the client id and secrets saved under
 * the API's registry key, and decrypts them with the fixture certificate's private key. It then
 * uses them at the token and introspection endpoints. Together they cover client credentials,
 * delegation, introspection, a bracketed thumbprint and the Development environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ixdalin.Ace.Hosting.Common;
using Ixdalin.Ace.Hosting.Constants;
using Ixdalin.Ace.IdentityServer.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Xunit;

namespace Ixdalin.Ace.IdentityServer.Tests
{
    /// <summary>
    /// xUnit runs the tests of the "Server" collection one after another and gives them one shared
    /// ServerFixture.
    /// </summary>
    [Collection("Server")]
    public class ApiClientTests
    {
        /// <summary>
        /// The API's key is named by its display name, "Access API", while its scope and
        /// introspection name is "AccessApi".
        /// </summary>
        private const string ApiKeyPath = PathConstants.ApiKeysPath + "\\Access API";
        private readonly ServerFixture _fixture;

        public ApiClientTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ClientCredentials_WithTheSavedSecret_GivesTheDivisionClaims()
        {
            // This client row is what the division claims are built from: "CD1" with name "North"
            // becomes the value "CD1,'North'".
            await _fixture.ExecuteAsync("INSERT INTO [bsUser].[Clients] (CLIENTID, NAME) VALUES (@id, @name)", ("@id", "CD1"), ("@name", "North"));
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                Assert.Equal(ServerFixture.ApiClientId, RegistryHelper.GetKeyValue(ApiKeyPath, "ApiClientId"));
                var (status, json) = await ServerFixture.PostFormAsync(client, "/connect/token", ("grant_type", "client_credentials"),
                    ("client_id", ServerFixture.ApiClientId), ("client_secret", Decrypt("ApiClientSecret")), ("scope", "AccessApi"));
                Assert.Equal(HttpStatusCode.OK, status);

                // The token carries each client claim with the "client_" prefix.
                var divisionClaims = ReadClaims(json.GetProperty("access_token").GetString())
                    .Where(e => e.Type.StartsWith("client_") && e.Type.EndsWith("/granteddivision"))
                    .Select(e => new Claim(e.Type.Substring("client_".Length), e.Value))
                    .ToList();
                // Once the "client_" prefix is stripped, both GetClientDivisions and
                // GetUserDivisions have to yield the id "CD1" from these claims.
                Assert.Contains("CD1,'North'", divisionClaims.Select(e => e.Value));
                Assert.Contains("CD1", divisionClaims.GetClientDivisions());
                Assert.Contains("CD1", divisionClaims.GetUserDivisions());

                // The same client with a wrong secret is refused with 400, not 401.
                var (refused, _) = await ServerFixture.PostFormAsync(client, "/connect/token", ("grant_type", "client_credentials"),
                    ("client_id", ServerFixture.ApiClientId), ("client_secret", "wrong"), ("scope", "AccessApi"));
                Assert.Equal(HttpStatusCode.BadRequest, refused);
            }
        }

        [Fact]
        public async Task Delegation_TradesAUsersTokenForOneOfTheApisForTheSameSubject()
        {
            await _fixture.AddUserAsync("delegating-user", "Pa55word!");
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var (_, user) = await ServerFixture.PasswordGrantAsync(client, "delegating-user", "Pa55word!");
                var secret = Decrypt("ApiClientSecret");
                // There are three tokens: a real one, an empty one and a malformed one. Only the
                // real one is longer than 20 characters, and the other two must each give
                // invalid_grant.
                foreach (var token in new[] { user.GetProperty("access_token").GetString(), "", "not-a-token" })
                {
                    var (status, json) = await ServerFixture.PostFormAsync(client, "/connect/token", ("grant_type", "delegation"),
                        ("client_id", ServerFixture.ApiClientId), ("client_secret", secret), ("scope", "AccessApi"), ("token", token));
                    if (token.Length > 20)
                    {
                        Assert.Equal(HttpStatusCode.OK, status);
                        var claims = ReadClaims(json.GetProperty("access_token").GetString());
                        // The delegated token keeps the user as subject but names the API client
                        // as client_id.
                        Assert.Equal("delegating-user", claims.Single(e => e.Type == "sub").Value);
                        Assert.Equal(ServerFixture.ApiClientId, claims.Single(e => e.Type == "client_id").Value);
                    }
                    else
                    {
                        Assert.Equal("invalid_grant", json.GetProperty("error").GetString());
                    }
                }
            }
        }

        [Fact]
        public async Task Introspection_WithTheSavedApiKey_SaysTheTokenIsActive()
        {
            await _fixture.AddUserAsync("introspected-user", "Pa55word!");
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var (_, user) = await ServerFixture.PasswordGrantAsync(client, "introspected-user", "Pa55word!");
                var token = user.GetProperty("access_token").GetString();
                // The decrypted ApiKey serves as the introspection secret of AccessApi. Any other
                // secret gives 401.
                Assert.True((await IntrospectAsync(client, Decrypt("ApiKey"), token)).Json.GetProperty("active").GetBoolean());
                Assert.Equal(HttpStatusCode.Unauthorized, (await IntrospectAsync(client, "wrong", token)).Status);
            }
        }

        [Fact]
        public async Task BracketedThumbprint_RegistersTheApiWithNoSecret()
        {
            // The preset value lets the test see at 858 that the server wrote no new key. The 401
            // at 857 shows that "unchanged" is not accepted as a secret either.
            RegistryHelper.SetKeyValue(ApiKeyPath, "ApiKey", "unchanged");
            var settings = new Dictionary<string, string> { ["ApiResources:Apis:AccessApi:Endpoints:Https:Thumbprint"] = "[" + _fixture.Thumbprint + "]" };
            using (var server = _fixture.CreateServer(settings: settings))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await IntrospectAsync(ServerFixture.CreateClient(server), "unchanged", "x")).Status);
                Assert.Equal("unchanged", RegistryHelper.GetKeyValue(ApiKeyPath, "ApiKey"));
            }
        }

        [Fact]
        public async Task Development_TheDisplayNameIsTheIntrospectionSecret()
        {
            await _fixture.AddUserAsync("development-user", "Pa55word!");
            using (var server = _fixture.CreateServer("Development"))
            {
                var client = ServerFixture.CreateClient(server);
                var (_, user) = await ServerFixture.PasswordGrantAsync(client, "development-user", "Pa55word!");
                // In Development the display name "Access API" is accepted as the introspection
                // secret instead of the saved key.
                var (_, json) = await IntrospectAsync(client, "Access API", user.GetProperty("access_token").GetString());
                Assert.True(json.GetProperty("active").GetBoolean());
            }
        }

        /// <summary>
        /// The registry value is base64 text of RSA-OAEP-SHA1 ciphertext, and the plaintext is
        /// UTF-8. An absent value makes FromBase64String throw.
        /// </summary>
        private string Decrypt(string name)
        {
            var encrypted = Convert.FromBase64String(RegistryHelper.GetKeyValue(ApiKeyPath, name));
            return Encoding.UTF8.GetString(_fixture.Certificate.GetRSAPrivateKey().Decrypt(encrypted, RSAEncryptionPadding.OaepSHA1));
        }

        private static Task<(HttpStatusCode Status, JsonElement Json)> IntrospectAsync(HttpClient client, string apiSecret, string token)
        {
            // The header is set on the client's defaults, so it stays on every later request made
            // through this client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("AccessApi:" + apiSecret)));
            return ServerFixture.PostFormAsync(client, "/connect/introspect", ("token", token));
        }

        private static List<Claim> ReadClaims(string jwt)
        {
            var claims = new List<Claim>();
            // Reads only the JWT payload, the second dot-separated part, without checking the
            // signature. An array claim becomes one Claim per element, for example "aud":
            // ["a","b"] gives two Claims; any other value becomes a single Claim.
            foreach (var property in JsonDocument.Parse(Base64UrlTextEncoder.Decode(jwt.Split('.')[1])).RootElement.EnumerateObject())
            {
                var values = property.Value.ValueKind == JsonValueKind.Array ? property.Value.EnumerateArray().ToList() : new List<JsonElement> { property.Value };
                claims.AddRange(values.Select(e => new Claim(property.Name, e.ToString())));
            }
            return claims;
        }
    }
}
