/*
 * Checks a freshly built server: the discovery document and its key set, start-up failures for bad
 * settings, CORS and host filtering. Each test builds its own server from the shared fixture, so a
 * setting changed in one test doesn't reach another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Ixdalin.Ace.IdentityServer.Tests
{
    [Collection("Server")]
    public class StartTests
    {
        private readonly ServerFixture _fixture;

        public StartTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task Discovery_GivesTheEndpointsAndTheCertificateAsSigningKey()
        {
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var discovery = JsonDocument.Parse(await client.GetStringAsync("/.well-known/openid-configuration")).RootElement;
                Assert.Equal("https://localhost/connect/token", discovery.GetProperty("token_endpoint").GetString());

                var jwks = JsonDocument.Parse(await client.GetStringAsync(discovery.GetProperty("jwks_uri").GetString())).RootElement;
                var key = Assert.Single(jwks.GetProperty("keys").EnumerateArray());
                Assert.Equal("RS256", key.GetProperty("alg").GetString());
                // x5c holds the certificate's base64 DER, so matching the fixture certificate's
                // raw data shows the tests' certificate is the signing key.
                Assert.Equal(Convert.ToBase64String(_fixture.Certificate.RawData), key.GetProperty("x5c")[0].GetString());
            }
        }

        /// <summary>
        /// Each row overrides a single setting and expects start-up to fail with the given message.
        /// </summary>
        [Theory]
        [InlineData("HttpServer:Endpoints:Https:Scheme", "http", "Missing HTTPS settings.")]
        [InlineData("HttpServer:Endpoints:Https:Thumbprint", "0000", "Failed to find valid certificate for host 'localhost'.")]
        [InlineData("ApiResources:Apis:AccessApi:DisplayName", "", "Missing display name settings.")]
        [InlineData("ApiResources:Apis:AccessApi:Endpoints:Https:Thumbprint", "0000", "Failed to find valid certificate for host 'localhost'.")]
        public void BadSettings_FailBeforeTheServerStarts(string key, string value, string message)
        {
            using (var server = _fixture.CreateServer(settings: new Dictionary<string, string> { [key] = value }))
            {
                // Reading Server builds and starts the host, so start-up errors surface here,
                // inside the assertion.
                var exception = Assert.Throws<InvalidOperationException>(() => server.Server);
                Assert.Equal(message, exception.Message);
            }
        }

        [Theory]
        [InlineData("https://localhost:44301", true)]
        [InlineData("https://elsewhere.example", false)]
        public async Task Cors_AllowsTheApiUrlsOnly(string origin, bool allowed)
        {
            using (var server = _fixture.CreateServer())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/.well-known/openid-configuration");
                request.Headers.Add("Origin", origin);
                var response = await ServerFixture.CreateClient(server).SendAsync(request);
                // Allowed means the header is present and echoes the exact origin; a missing
                // header counts as refused.
                Assert.Equal(allowed, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) && values.Single() == origin);
            }
        }

        /// <summary>
        /// localhost with or without port 44347 is expected through; any other host is expected to
        /// get 400.
        /// </summary>
        [Theory]
        [InlineData("localhost", HttpStatusCode.OK)]
        [InlineData("localhost:44347", HttpStatusCode.OK)]
        [InlineData("other.example", HttpStatusCode.BadRequest)]
        public async Task HostFiltering_RefusesHostsNotAllowed(string host, HttpStatusCode status)
        {
            using (var server = _fixture.CreateServer())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/.well-known/openid-configuration");
                // Overrides the host that the client's base address would otherwise send.
                request.Headers.Host = host;
                var response = await ServerFixture.CreateClient(server).SendAsync(request);
                Assert.Equal(status, response.StatusCode);
            }
        }
    }
}
