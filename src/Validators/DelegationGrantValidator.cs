/*
 * Implements the delegation extension grant, in which a client exchanges an existing access token,
 * sent in the token form field, for a new grant. The token is validated, and known client claims
 * are carried from it onto the requesting client's claims. Its sub claim, if present, becomes the
 * subject of the grant.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using IdentityServer4.Models;
using IdentityServer4.Validation;
using Ixdalin.Ace.IdentityServer.ClaimTypes;

namespace Ixdalin.Ace.IdentityServer.Validators
{
    public class DelegationGrantValidator : IExtensionGrantValidator
    {
        private readonly ITokenValidator _validator;
        public DelegationGrantValidator(ITokenValidator validator) => _validator = validator ?? throw new ArgumentNullException(nameof(validator));

        public string GrantType => "delegation";

        public async Task ValidateAsync(ExtensionGrantValidationContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var token = context.Request.Raw.Get("token");

            // A missing token and a token that fails validation both give invalid_grant.
            if (string.IsNullOrEmpty(token))
            {
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant);
                return;
            }

            var result = await _validator.ValidateAccessTokenAsync(token);

            if (result.IsError)
            {
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant);
                return;
            }

            // Copy over any additional client claims
            foreach (var claim in context.Request.ClientClaims.Where(x => x.Type.StartsWith("http://dalrilin.com/claims")).ToList())
            {
                // Claims under the fixed claims namespace prefix are removed first, so the values
                // taken from the token replace them instead of sitting beside them.
                context.Request.ClientClaims.Remove(claim);
            }
            // Among claims passing IsKnownClientClaim, a client_ prefix is stripped before the
            // claim is added, so client_role arrives as role; other claims are added unchanged.
            foreach (var tempClaim in result.Claims.Where(e => e.IsKnownClientClaim()))
            {
                if (tempClaim.Type.StartsWith("client_"))
                {
                    var newClaim = new System.Security.Claims.Claim(tempClaim.Type.Substring("client_".Length), tempClaim.Value);
                    context.Request.ClientClaims.Add(newClaim);
                }
                else
                {
                    context.Request.ClientClaims.Add(tempClaim);
                }
            }

            var sub = result.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;

            // Without a sub claim, the result falls back to a parameterless GrantValidationResult
            // that carries no subject.
            if (!string.IsNullOrEmpty(sub))
            {
                context.Result = new GrantValidationResult(sub, GrantType, null, "local");
            }
            else
            {
                context.Result = new GrantValidationResult();
            }
        }
    }
}
