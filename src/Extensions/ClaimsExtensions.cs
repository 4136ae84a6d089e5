using Ixdalin.Ace.IdentityServer.Policies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Ixdalin.Ace.IdentityServer.Extensions
{
    /// <summary>
    /// Extension can be used to shorten process of evaluating claims in AuthorizationHandler classes.
    /// </summary>
    public static class ClaimsExtensions
    {
        private const string DivisionClaimType = "http://boschsecurity.com/claims/granteddivision";

        /// <summary>
        /// Returns the user's divisions
        /// </summary>
        /// <param name="claims"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetUserDivisions(this IEnumerable<Claim> claims)
        {
            // Each value is cut at its first comma, so a claim "7,'Main'" yields "7".
            return GetClaimValues(claims, DivisionClaimType);
        }

        /// <summary>
        /// Returns the client's divisions.
        /// </summary>
        /// <param name="claims"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetClientDivisions(this IEnumerable<Claim> claims)
        {
            // Reads the same claim type as GetUserDivisions, so both return the same list for the
            // same claims.
            return GetClaimValues(claims, DivisionClaimType);
        }

        /// <summary>
        /// Returns true if the passed in claims contain the claim type having one of the allowed values.
        /// Used in the auth handler for validating controller action privileges.
        /// </summary>
        /// <param name="claims"></param>
        /// <param name="claimType"></param>
        /// <param name="allowedValues"></param>
        /// <returns></returns>
        public static bool HasRequiredClaim(this IEnumerable<Claim> claims, string claimType, params string[] allowedValues)
        {
            if (claims == null)
            {
                return false;
            }

            // Both type and value must match exactly and case-sensitively. An empty allowedValues
            // list always gives false.
            return claims.Any(e => e.Type == claimType && allowedValues.Contains(e.Value));
        }

        /// <summary>
        /// Returns an empty sequence for null claims, so callers need no null check.
        /// </summary>
        private static IEnumerable<string> GetClaimValues(IEnumerable<Claim> claims, string claimType)
        {
            if (claims == null)
            {
                return Enumerable.Empty<string>();
            }

            // Division claims carry "id,'name'". Only the part before the first comma is kept.
            return claims.Where(e => e.Type == claimType).Select(x => x.Value.Split(',')[0]);
        }
    }
}
