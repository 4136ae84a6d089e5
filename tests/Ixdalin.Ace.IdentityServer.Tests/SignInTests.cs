using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Xunit;

namespace Ixdalin.Ace.IdentityServer.Tests
{
    [Collection("Server")]
    public class SignInTests
    {
        private const string RedirectUri = "https://localhost:44301/swagger/oauth2-redirect.html";
        private const string Authorize = "/connect/authorize?client_id=AccessApiSwaggerClient&redirect_uri=" + RedirectUri +
            "&response_type=code&scope=openid%20AccessApi&state=x";
        private readonly ServerFixture _fixture;

        public SignInTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task AuthorizationCode_SignsInTheUserAndGivesTokens()
        {
            using (var server = _fixture.CreateServer())
            {
                var (name, tokens) = await SignInAsync(ServerFixture.CreateClient(server));
                foreach (var token in new[] { "access_token", "id_token" })
                {
                    var payload = Base64UrlTextEncoder.Decode(tokens.GetProperty(token).GetString().Split('.')[1]);
                    Assert.Equal(name, JsonDocument.Parse(payload).RootElement.GetProperty("sub").GetString());
                }
            }
        }

        [Theory]
        [InlineData(true, "pw", null, 200, "NO_CONTEXT_FOUND")]
        [InlineData(false, "wrong", null, 401, "ERR_WRONG_USERNAME_OR_PASSWORD")]
        [InlineData(false, "pw", -1, 401, "ERR_USER_IS_BLOCKED")]
        [InlineData(false, "pw", 1, 401, "ERR_USER_IS_BLOCKED")]
        public async Task Login_RefusesWithoutSigningIn(bool otherEndpoint, string password, int? days, int status, string error)
        {
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var returnUrl = await AuthorizeAsync(client);
                if (otherEndpoint)
                {
                    returnUrl = returnUrl.Replace("/connect/authorize/callback", "/connect/endsession");
                }
                var name = "u" + Guid.NewGuid();
                var day = $"{DateTime.Now.AddDays(days ?? 0):yyyyMMdd}";
                await _fixture.AddUserAsync(name, "pw", days > 0 ? day : null, days < 0 ? day : null);

                var response = await client.PostAsJsonAsync("api/authenticate", new { Username = name, Password = password, ReturnUrl = returnUrl });
                var json = await response.Content.ReadFromJsonAsync<JsonElement>();
                Assert.Equal(status, (int)response.StatusCode);
                Assert.Equal("FAIL", json.GetProperty("status").GetString());
                Assert.Equal(error, json.GetProperty("error").GetString());
                Assert.False(response.Headers.Contains("Set-Cookie"));
            }
        }

        [Fact]
        public async Task Cancel_SendsBackAndTheClientGetsAccessDenied()
        {
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var returnUrl = await AuthorizeAsync(client);
                var response = await client.PostAsJsonAsync("api/authenticate/cancel", new { ReturnUrl = returnUrl });
                var json = await response.Content.ReadFromJsonAsync<JsonElement>();
                Assert.Equal("FAIL", json.GetProperty("status").GetString());
                Assert.Equal(returnUrl, json.GetProperty("redirectUrl").GetString());

                var callback = (await client.GetAsync(returnUrl)).Headers.Location;
                Assert.StartsWith(RedirectUri + "?", callback.AbsoluteUri);
                Assert.Equal("access_denied", QueryHelpers.ParseQuery(callback.Query)["error"]);
            }
        }

        [Fact]
        public async Task EndSession_LeadsToLogoutWhichSignsOut()
        {
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var (_, tokens) = await SignInAsync(client);
                var endSession = (await client.GetAsync("/connect/endsession?id_token_hint=" + tokens.GetProperty("id_token").GetString() +
                    "&post_logout_redirect_uri=https://localhost:44301/swagger/")).Headers.Location;
                Assert.Equal("https://localhost:44347/logout", endSession.GetLeftPart(UriPartial.Path));
                var logoutId = QueryHelpers.ParseQuery(endSession.Query)["logoutId"].ToString();

                var json = await client.GetFromJsonAsync<JsonElement>("api/authenticate/logout?logoutId=" + Uri.EscapeDataString(logoutId));
                Assert.Equal(logoutId, json.GetProperty("logoutId").GetString());
                Assert.Equal("https://localhost:44301/swagger/", json.GetProperty("postLogoutRedirectUri").GetString());
                Assert.Equal("AccessApi Swagger Client", json.GetProperty("clientName").GetString());
                await AuthorizeAsync(client);
            }
        }

        [Theory]
        [InlineData("Nobody", RedirectUri)]
        [InlineData("AccessApiSwaggerClient", "https://elsewhere.example/")]
        public async Task Error_GivesTheErrorWithoutItsDescription(string clientId, string redirectUri)
        {
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var location = (await client.GetAsync($"/connect/authorize?client_id={clientId}&redirect_uri={redirectUri}&response_type=code&scope=openid")).Headers.Location;
                Assert.Equal("https://localhost:44347/error", location.GetLeftPart(UriPartial.Path));
                var errorId = QueryHelpers.ParseQuery(location.Query)["errorId"].ToString();

                var json = await client.GetFromJsonAsync<JsonElement>("api/authenticate/error?errorId=" + Uri.EscapeDataString(errorId));
                Assert.Equal("unauthorized_client", json.GetProperty("error").GetString());
                Assert.Equal(clientId, json.GetProperty("clientId").GetString());
                Assert.Equal("An error occurred", json.GetProperty("errorDescription").GetString());
            }
        }

        // Starts the sign-in at the login page; gives the return URL.
        private static async Task<string> AuthorizeAsync(HttpClient client)
        {
            var location = (await client.GetAsync(Authorize)).Headers.Location;
            Assert.Equal("https://localhost:44347/login", location.GetLeftPart(UriPartial.Path));
            return QueryHelpers.ParseQuery(location.Query)["ReturnUrl"].ToString();
        }

        // Signs a new user in, follows the return URL, trades the code for tokens.
        private async Task<(string Name, JsonElement Tokens)> SignInAsync(HttpClient client)
        {
            var returnUrl = await AuthorizeAsync(client);
            var name = "u" + Guid.NewGuid();
            await _fixture.AddUserAsync(name, "pw");

            var login = await client.PostAsJsonAsync("api/authenticate", new { Username = name, Password = "pw", ReturnUrl = returnUrl });
            var json = await login.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("SUCCESS", json.GetProperty("status").GetString());
            Assert.Equal(returnUrl, json.GetProperty("redirectUrl").GetString());

            var callback = (await client.GetAsync(returnUrl)).Headers.Location;
            Assert.StartsWith(RedirectUri + "?", callback.AbsoluteUri);
            var query = QueryHelpers.ParseQuery(callback.Query);
            Assert.Equal("x", query["state"]);
            var (status, tokens) = await ServerFixture.PostFormAsync(client, "/connect/token", ("grant_type", "authorization_code"),
                ("client_id", "AccessApiSwaggerClient"), ("code", query["code"]), ("redirect_uri", RedirectUri));
            Assert.Equal(HttpStatusCode.OK, status);
            return (name, tokens);
        }
    }
}
