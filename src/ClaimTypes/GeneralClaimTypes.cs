/*
 * Holds the base URI used by all the vendor claim types, plus the user name, person ID and user ID
 * claim types built from it.
 */
using System.Security.Claims;

namespace Ixdalin.Ace.IdentityServer.ClaimTypes
{
    public static class GeneralClaimTypes
    {
        public const string ClaimsPrefix = "http://vendor.example/claims";

        public const string UserName = ClaimsPrefix + "/username";

        public const string PersonId = ClaimsPrefix + "/personid";

        public const string UserId = ClaimsPrefix + "/userid";
    }
}
