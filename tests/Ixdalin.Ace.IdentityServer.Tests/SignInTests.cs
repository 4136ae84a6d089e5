/*
 * Drives the interactive authorization-code flow end to end, with a fresh server per test.
 * AuthorizeAsync starts at /connect/authorize for AccessApiSwaggerClient with a PKCE challenge,
 * expects a redirect to the login page on port 44347 and returns the ReturnUrl carried there.
 * SignInAsync then adds a user, posts the credentials with that return URL to api/authenticate,
 * follows the URL to get the code and trades it at /connect/token. The factory's client keeps
 * cookies between calls, which carries the sign-in from api/authenticate into the later callback
 * request. The other tests reuse the same start to check refused logins, cancel, logout and the
 * error page.
 */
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
        /// <summary>
        /// The right address for a return URL; Login_RefusesWithoutSigningIn swaps it for other
        /// addresses to see them refused.
        /// </summary>
        private const string Callback = "https://localhost/connect/authorize/callback";
        private const string RedirectUri = "https://localhost:44301/swagger/oauth2-redirect.html";
        /// <summary>
        /// state=x is expected back unchanged on the callback, which SignInAsync checks.
        /// </summary>
        private const string Authorize = "/connect/authorize?client_id=AccessApiSwaggerClient&redirect_uri=" + RedirectUri +
            "&response_type=code&scope=openid%20AccessApi&state=x&code_challenge_method=S256&code_challenge=" + Challenge;
        // The proof key pair of RFC 7636's example.
        private const string Verifier = "dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk";
        private const string Challenge = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM";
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
                // The new user's logon name is expected as the sub claim of both tokens.
                var (name, tokens) = await SignInAsync(ServerFixture.CreateClient(server));
                foreach (var token in new[] { "access_token", "id_token" })
                {
                    // The middle segment of a JWT is its base64url payload; the signature is not
                    // checked here.
                    var payload = Base64UrlTextEncoder.Decode(tokens.GetProperty(token).GetString().Split('.')[1]);
                    Assert.Equal(name, JsonDocument.Parse(payload).RootElement.GetProperty("sub").GetString());
                }
            }
        }

        /// <summary>
        /// A wrong address, another host or no return URL is expected to give 200 with
        /// NO_CONTEXT_FOUND, while the right address with a wrong password or an out-of-range
        /// account gives 401.
        /// </summary>
        [Theory]
        [InlineData("https://localhost/connect/endsession", "pw", null, 200, "NO_CONTEXT_FOUND")]
        [InlineData("https://elsewhere.example/connect/authorize/callback", "pw", null, 200, "NO_CONTEXT_FOUND")]
        [InlineData(null, "pw", null, 200, "NO_CONTEXT_FOUND")]
        [InlineData(Callback, "wrong", null, 401, "ERR_WRONG_USERNAME_OR_PASSWORD")]
        [InlineData(Callback, "pw", -1, 401, "ERR_USER_IS_BLOCKED")]
        [InlineData(Callback, "pw", 1, 401, "ERR_USER_IS_BLOCKED")]
        public async Task Login_RefusesWithoutSigningIn(string address, string password, int? days, int status, string error)
        {
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var returnUrl = await AuthorizeAsync(client);
                // The return URL's address before its query is replaced; null sends none.
                returnUrl = address == null ? null : address + returnUrl.Substring(returnUrl.IndexOf('?'));
                var name = "u" + Guid.NewGuid();
                // With days null both dates stay null; -1 stores yesterday as VALIDTHRU (the
                // account has ended) and 1 stores tomorrow as VALIDFROM (it hasn't begun). Both
                // are expected to give ERR_USER_IS_BLOCKED.
                var day = $"{DateTime.Now.AddDays(days ?? 0):yyyyMMdd}";
                await _fixture.AddUserAsync(name, "pw", days > 0 ? day : null, days < 0 ? day : null);

                var response = await client.PostAsJsonAsync("api/authenticate", new { Username = name, Password = password, ReturnUrl = returnUrl });
                var json = await response.Content.ReadFromJsonAsync<JsonElement>();
                Assert.Equal(status, (int)response.StatusCode);
                Assert.Equal("FAIL", json.GetProperty("status").GetString());
                Assert.Equal(error, json.GetProperty("error").GetString());
                // A missing Set-Cookie shows no sign-in happened, even in the rows answered with
                // 200.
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
                // Cancel is expected to hand back the same return URL, whose callback must then
                // reach the client with error=access_denied.
                var response = await client.PostAsJsonAsync("api/authenticate/cancel", new { ReturnUrl = returnUrl });
                var json = await response.Content.ReadFromJsonAsync<JsonElement>();
                Assert.Equal("FAIL", json.GetProperty("status").GetString());
                Assert.Equal(returnUrl, json.GetProperty("redirectUrl").GetString());

                // Redirects aren't followed, so this Location is the callback's redirect to the
                // client.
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
                // Sends the sign-in's id_token as the hint along with the client's post-logout
                // URI, expecting a redirect to the logout page carrying a logoutId.
                var endSession = (await client.GetAsync("/connect/endsession?id_token_hint=" + tokens.GetProperty("id_token").GetString() +
                    "&post_logout_redirect_uri=https://localhost:44301/swagger/")).Headers.Location;
                Assert.Equal("https://localhost:44347/logout", endSession.GetLeftPart(UriPartial.Path));
                var logoutId = QueryHelpers.ParseQuery(endSession.Query)["logoutId"].ToString();

                // The logoutId is escaped because it goes back as a query value.
                var json = await client.GetFromJsonAsync<JsonElement>("api/authenticate/logout?logoutId=" + Uri.EscapeDataString(logoutId));
                Assert.Equal(logoutId, json.GetProperty("logoutId").GetString());
                Assert.Equal("https://localhost:44301/swagger/", json.GetProperty("postLogoutRedirectUri").GetString());
                Assert.Equal("AccessApi Swagger Client", json.GetProperty("clientName").GetString());
                // Authorizing again must land on the login page, which is how the test shows the
                // user was signed out.
                await AuthorizeAsync(client);
            }
        }

        /// <summary>
        /// An unknown client, an unregistered redirect URI and a request without PKCE are each
        /// expected at the error page with only the generic description.
        /// </summary>
        [Theory]
        [InlineData("Nobody", RedirectUri, "unauthorized_client")]
        [InlineData("AccessApiSwaggerClient", "https://elsewhere.example/", "unauthorized_client")]
        [InlineData("AccessApiSwaggerClient", RedirectUri, "invalid_request")] // no PKCE code challenge
        public async Task Error_GivesTheErrorWithoutItsDescription(string clientId, string redirectUri, string error)
        {
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                // No code_challenge is sent, which the third row depends on.
                var location = (await client.GetAsync($"/connect/authorize?client_id={clientId}&redirect_uri={redirectUri}&response_type=code&scope=openid")).Headers.Location;
                Assert.Equal("https://localhost:44347/error", location.GetLeftPart(UriPartial.Path));
                var errorId = QueryHelpers.ParseQuery(location.Query)["errorId"].ToString();

                var json = await client.GetFromJsonAsync<JsonElement>("api/authenticate/error?errorId=" + Uri.EscapeDataString(errorId));
                Assert.Equal(error, json.GetProperty("error").GetString());
                Assert.Equal(clientId, json.GetProperty("clientId").GetString());
                Assert.Equal("An error occurred", json.GetProperty("errorDescription").GetString());
            }
        }

        // Starts the sign-in at the login page; gives the return URL.
        private static async Task<string> AuthorizeAsync(HttpClient client)
        {
            // The redirect isn't followed, so this is the login page's address with the ReturnUrl
            // in its query.
            var location = (await client.GetAsync(Authorize)).Headers.Location;
            Assert.Equal("https://localhost:44347/login", location.GetLeftPart(UriPartial.Path));
            return QueryHelpers.ParseQuery(location.Query)["ReturnUrl"].ToString();
        }

        // Signs a new user in, follows the return URL, trades the code for tokens.
        private async Task<(string Name, JsonElement Tokens)> SignInAsync(HttpClient client)
        {
            var returnUrl = await AuthorizeAsync(client);
            // The Guid keeps the name unique in the database shared across tests.
            var name = "u" + Guid.NewGuid();
            await _fixture.AddUserAsync(name, "pw");

            var login = await client.PostAsJsonAsync("api/authenticate", new { Username = name, Password = "pw", ReturnUrl = returnUrl });
            var json = await login.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("SUCCESS", json.GetProperty("status").GetString());
            Assert.Equal(returnUrl, json.GetProperty("redirectUrl").GetString());

            // With the sign-in cookie now set, the return URL is expected to redirect to the
            // client with a code and the state.
            var callback = (await client.GetAsync(returnUrl)).Headers.Location;
            Assert.StartsWith(RedirectUri + "?", callback.AbsoluteUri);
            var query = QueryHelpers.ParseQuery(callback.Query);
            Assert.Equal("x", query["state"]);
            // The verifier must match the Challenge sent by AuthorizeAsync, and the redirect_uri
            // must equal the one used there.
            var (status, tokens) = await ServerFixture.PostFormAsync(client, "/connect/token", ("grant_type", "authorization_code"),
                ("client_id", "AccessApiSwaggerClient"), ("code", query["code"]), ("redirect_uri", RedirectUri), ("code_verifier", Verifier));
            Assert.Equal(HttpStatusCode.OK, status);
            return (name, tokens);
        }
    }
}
