/*
 * Claim types for viewing and changing maps, appended to the same base prefix as the general
 * claims.
 */
using System.Security.Claims;

namespace Ixdalin.Ace.IdentityServer.ClaimTypes
{
    public static class MapApiClaimTypes
    {
        public const string ClaimsPrefix = GeneralClaimTypes.ClaimsPrefix;

        public const string CanViewMaps = ClaimsPrefix + "/canviewmaps";

        public const string CanChangeMaps = ClaimsPrefix + "/canchangemaps";
    }
}
