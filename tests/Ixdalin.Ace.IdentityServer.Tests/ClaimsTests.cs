/*
 * Tests two claim extension methods: HasRequiredClaim, expected to succeed only when a claim of
 * the asked type carries one of the listed values and to give false on a null collection, and
 * IsKnownClientClaim, whose rows cover a known type, a known type with a "client_" prefix, an
 * unknown prefixed type and a null claim.
 */
using System.Security.Claims;
using Ixdalin.Ace.IdentityServer.ClaimTypes;
using Ixdalin.Ace.IdentityServer.Extensions;
using Xunit;

namespace Ixdalin.Ace.IdentityServer.Tests
{
    public class ClaimsTests
    {
        [Fact]
        public void HasRequiredClaim_NeedsTheTypeWithAnAllowedValue()
        {
            var claims = new[] { new Claim(AccessApiClaimTypes.CanIssueDoorCommands, "true") };
            Assert.True(claims.HasRequiredClaim(AccessApiClaimTypes.CanIssueDoorCommands, "yes", "true"));
            Assert.False(claims.HasRequiredClaim(AccessApiClaimTypes.CanIssueDoorCommands, "false"));
            Assert.False(claims.HasRequiredClaim(AccessApiClaimTypes.CanIssueSystemCommands, "true"));
            Assert.False(((Claim[])null).HasRequiredClaim(AccessApiClaimTypes.CanIssueDoorCommands, "true"));
        }

        [Theory]
        [InlineData(MapApiClaimTypes.CanViewMaps, true)]
        [InlineData("client_" + GeneralClaimTypes.UserId, true)]
        [InlineData("client_role", false)]
        [InlineData(null, false)]
        public void IsKnownClientClaim_TakesTheClaimPrefixWithOrWithoutClient(string type, bool known)
        {
            // A Claim can't be built with a null type, so the null row calls the extension on a
            // null claim instead.
            Assert.Equal(known, type == null ? ((Claim)null).IsKnownClientClaim() : new Claim(type, "x").IsKnownClientClaim());
        }
    }
}
