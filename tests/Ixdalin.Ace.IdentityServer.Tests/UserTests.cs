/*
 * Tests the password and refresh-token grants of AceClient against users written straight into the
 * shared database, and calls the user service and the hash validator directly. Grants are posted
 * to /connect/token through the fixture's helpers. Validity dates are yyyyMMdd strings relative to
 * today, built by Day. Apart from the userinfo test, rows are never deleted and the database lives
 * for the whole collection, so each test uses its own logon names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Ixdalin.Ace.IdentityServer.Services;
using Ixdalin.Ace.IdentityServer.Validators;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixdalin.Ace.IdentityServer.Tests
{
    [Collection("Server")]
    public class UserTests
    {
        private readonly ServerFixture _fixture;

        public UserTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The rows give no dates, an unparseable VALIDFROM and a VALIDTHRU that names no real
        /// calendar day, and each user is expected to get in.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("2020AB01", null)] // dates that are not dates count as absent
        [InlineData(null, "20260231")]
        public async Task PasswordGrant_GivesTokensForAGoodLogin_AndTheRefreshTokenGivesNewOnes(string validFrom, string validThru)
        {
            // The dates go into the name so each theory row inserts a different user.
            var name = $"grant-user{validFrom}{validThru}";
            await _fixture.AddUserAsync(name, "Pa55word!", validFrom, validThru);
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var (status, json) = await ServerFixture.PasswordGrantAsync(client, name, "Pa55word!", "openid AccessApi offline_access");
                Assert.Equal(HttpStatusCode.OK, status);
                // No user_expires_in is expected, since none of these users has a usable end date.
                Assert.False(json.TryGetProperty("user_expires_in", out _));

                var (refreshStatus, refreshed) = await ServerFixture.PostFormAsync(client, "/connect/token", ("grant_type", "refresh_token"),
                    ("client_id", "AceClient"), ("client_secret", "secret"), ("refresh_token", json.GetProperty("refresh_token").GetString()));
                Assert.Equal(HttpStatusCode.OK, refreshStatus);
                Assert.False(string.IsNullOrEmpty(refreshed.GetProperty("access_token").GetString()));
            }
        }

        [Fact]
        public async Task PasswordGrant_TakesTheClientSecretFromTheSettings()
        {
            await _fixture.AddUserAsync("secret-user", "Pa55word!");
            // Replaces the first AceClient secret, so the default secret should get invalid_client
            // and "other" should succeed.
            var settings = new Dictionary<string, string> { ["ClientOptions:Clients:AceClient:ClientSecrets:0:Value"] = "other" };
            using (var server = _fixture.CreateServer(settings: settings))
            {
                var client = ServerFixture.CreateClient(server);
                var (status, json) = await ServerFixture.PasswordGrantAsync(client, "secret-user", "Pa55word!");
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("invalid_client", json.GetProperty("error").GetString());
                (status, _) = await ServerFixture.PasswordGrantAsync(client, "secret-user", "Pa55word!", clientSecret: "other");
                Assert.Equal(HttpStatusCode.OK, status);
            }
        }

        [Theory]
        [InlineData("refused-user", "wrong", null, null, "Invalid username or password")]
        [InlineData("unknown-user", "Pa55word!", null, null, "Invalid username or password")]
        [InlineData("future-user", "Pa55word!", 1, null, "User not yet valid")]
        [InlineData("past-user", "Pa55word!", null, -1, "User no longer valid")]
        public async Task PasswordGrant_RefusesBadLogins(string userName, string password, int? validFromDays, int? validThruDays, string message)
        {
            // unknown-user is never inserted, and its refusal is expected to read the same as a
            // wrong password.
            if (userName != "unknown-user")
            {
                await _fixture.AddUserAsync(userName, "Pa55word!", Day(validFromDays), Day(validThruDays));
            }
            using (var server = _fixture.CreateServer())
            {
                var (status, json) = await ServerFixture.PasswordGrantAsync(ServerFixture.CreateClient(server), userName, password);
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("invalid_grant", json.GetProperty("error").GetString());
                Assert.Equal(message, json.GetProperty("error_description").GetString());
            }
        }

        [Fact]
        public async Task PasswordGrant_ForAnAccountEndingBeforeTheToken_SaysWhenTheUserExpires()
        {
            await _fixture.AddUserAsync("ending-user", "Pa55word!", null, Day(1));
            // 259200 seconds is three days, longer than the account has left because it ends
            // tomorrow, so user_expires_in is expected.
            var settings = new Dictionary<string, string> { ["ClientOptions:Clients:AceClient:AccessTokenLifetime"] = "259200" };
            using (var server = _fixture.CreateServer(settings: settings))
            {
                var client = ServerFixture.CreateClient(server);
                var (_, json) = await ServerFixture.PasswordGrantAsync(client, "ending-user", "Pa55word!", "openid offline_access");
                var expiresIn = json.GetProperty("user_expires_in").GetInt32();
                // With the end date tomorrow, 1 to 172800 seconds (two days) covers whatever time
                // of day the test runs.
                Assert.InRange(expiresIn, 1, 2 * 86400);

                var (_, refreshed) = await ServerFixture.PostFormAsync(client, "/connect/token", ("grant_type", "refresh_token"),
                    ("client_id", "AceClient"), ("client_secret", "secret"), ("refresh_token", json.GetProperty("refresh_token").GetString()));
                // The refresh a moment later should report the same deadline, so the value may
                // only have shrunk, by at most 60 seconds.
                Assert.InRange(refreshed.GetProperty("user_expires_in").GetInt32(), expiresIn - 60, expiresIn);
            }
        }

        [Fact]
        public async Task Userinfo_GivesTheSubject_UntilTheUserIsRemoved()
        {
            await _fixture.AddUserAsync("info-user", "Pa55word!");
            using (var server = _fixture.CreateServer())
            {
                var client = ServerFixture.CreateClient(server);
                var (_, json) = await ServerFixture.PasswordGrantAsync(client, "info-user", "Pa55word!");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", json.GetProperty("access_token").GetString());
                var userinfo = JsonDocument.Parse(await client.GetStringAsync("/connect/userinfo")).RootElement;
                Assert.Equal("info-user", userinfo.GetProperty("sub").GetString());

                // Deleting the row while the access token is still in date is expected to make
                // userinfo answer 401.
                await _fixture.ExecuteAsync("DELETE FROM [bsUser].[Users] WHERE LOGONNAME = @name", ("@name", "info-user"));
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/connect/userinfo")).StatusCode);
            }
        }

        [Fact]
        public async Task UserService_FindsUsersByNameAndId_AndTheirDivisions()
        {
            await _fixture.AddUserAsync("service-user", "Pa55word!");
            // Two divisions exist, but only SD1 is linked to the user, so exactly one should come
            // back.
            await _fixture.ExecuteAsync("INSERT INTO [bsUser].[Clients] (CLIENTID, NAME) VALUES (@id, @name)", ("@id", "SD1"), ("@name", "Service"));
            await _fixture.ExecuteAsync("INSERT INTO [bsUser].[Clients] (CLIENTID, NAME) VALUES (@id, @name)", ("@id", "SD2"), ("@name", "Other"));
            await _fixture.ExecuteAsync("INSERT INTO [bsUser].[DIVISIONPERUSER] (USERID, CLIENTID) VALUES (@user, @id)", ("@user", "id-service-user"), ("@id", "SD1"));
            using (var server = _fixture.CreateServer())
            using (var scope = server.Services.CreateScope())
            {
                var userService = scope.ServiceProvider.GetRequiredService<IUserService>();
                Assert.Equal("id-service-user", (await userService.GetUserByUsernameAsync("service-user")).UserId);
                Assert.Equal("service-user", (await userService.GetUserByUserIdAsync("id-service-user")).LogonName);
                // An unknown id is expected to give null rather than throw.
                Assert.Null(await userService.GetUserByUserIdAsync("id-nobody"));
                var division = Assert.Single(await userService.GetAllUserDivisionsAsync("id-service-user"));
                Assert.Equal(("SD1", "Service"), (division.DivisionId, division.Name));
            }
        }

        [Fact]
        public void HashValidator_ChecksTheFormatAndThePassword()
        {
            var validator = new AceHashValidator(NullLogger<AceHashValidator>.Instance);
            var hash = ServerFixture.HashPassword("Pa55word!");
            Assert.True(validator.Validate("Pa55word!", hash));
            // Lowercasing from position 127 (95 count digits plus 32 salt digits) changes only the
            // key part, which should still match.
            Assert.True(validator.Validate("Pa55word!", hash.Substring(0, 127) + hash.Substring(127).ToLowerInvariant()));
            Assert.False(validator.Validate("pa55word!", hash));
            Assert.False(validator.Validate(null, hash));
            // Dropping one character leaves 254 characters, which is expected to fail.
            Assert.False(validator.Validate("Pa55word!", hash.Substring(1)));
            // "g" isn't a hex digit, so the count field can't be read.
            Assert.False(validator.Validate("Pa55word!", "g" + hash.Substring(1)));
            // A leading "1" turns the count field into a far larger number, which is expected to
            // be refused.
            Assert.False(validator.Validate("Pa55word!", "1" + hash.Substring(1)));
            // Position 95 is the salt's first digit, and "x" isn't hex.
            Assert.False(validator.Validate("Pa55word!", hash.Substring(0, 95) + "x" + hash.Substring(96)));
        }

        private static string Day(int? days)
        {
            // Null stays null, so the bound is stored as NULL; for example, 1 gives tomorrow as
            // yyyyMMdd.
            return days.HasValue ? DateTime.Now.AddDays(days.Value).ToString("yyyyMMdd") : null;
        }
    }
}
