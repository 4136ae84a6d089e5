/*
 * Decides whether a claim is known by checking whether its type starts with one of the vendor
 * prefixes, either bare or preceded by client_.
 */
using System.Linq;
using System.Security.Claims;

namespace Ixdalin.Ace.IdentityServer.ClaimTypes
{
    public static class ClaimTypesExtensions
    {
        private const string ClientClaimsPrefix = "client_";

        /// <summary>
        /// All three bare prefixes are the same string, so the array holds only two distinct
        /// values; order is irrelevant because Any stops at the first match.
        /// </summary>
        private static readonly string[] KnownPrefixes = new[]
        {
            ClientClaimsPrefix + GeneralClaimTypes.ClaimsPrefix,
            ClientClaimsPrefix + AccessApiClaimTypes.ClaimsPrefix,
            ClientClaimsPrefix + MapApiClaimTypes.ClaimsPrefix,

            GeneralClaimTypes.ClaimsPrefix,
            AccessApiClaimTypes.ClaimsPrefix,
            MapApiClaimTypes.ClaimsPrefix,
        };

        public static bool IsKnownClientClaim(this Claim claim)
        {
            // A null claim or a null type gives false; StartsWith(string) here is
            // culture-sensitive and case-sensitive.
            return claim?.Type != null && KnownPrefixes.Any(prefix => claim.Type.StartsWith(prefix));
        }
    }
}
