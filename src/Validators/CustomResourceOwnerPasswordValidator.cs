/*
 * Checks IdentityServer resource-owner password grants against ACE users. ValidateAsync loads the
 * user by name, rejects unknown users, and enforces the user's ValidFrom and ValidUntil window. It
 * only checks the password through the user service when the user is inside that window. Along the
 * way it sets the requesting client's absolute refresh-token lifetime to the remember-me duration,
 * and lowers it to the user's remaining validity when that is shorter.
 */
using System;
using System.Threading.Tasks;
using Ixdalin.Ace.IdentityServer.Models;
using Ixdalin.Ace.IdentityServer.Services;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.IdentityServer.Validators
{
    public class CustomResourceOwnerPasswordValidator : IResourceOwnerPasswordValidator
    {
        readonly IUserService _userService;
        readonly ILogger<CustomResourceOwnerPasswordValidator> _logger;

        /// <summary>
        /// With this constructor _logger stays null.
        /// </summary>
        public CustomResourceOwnerPasswordValidator(IUserService userService)
        {
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
        }

        public CustomResourceOwnerPasswordValidator(ILogger<CustomResourceOwnerPasswordValidator> logger, IUserService userService)
        {
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
            _logger = logger;
        }

        public async Task ValidateAsync(ResourceOwnerPasswordValidationContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var user = await _userService.GetUserByUsernameAsync(context.UserName);
            if (user == null)
            {
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid username or password");
                return;
            }

            // This changes the lifetime on the client object attached to the request, before any
            // validity or password check has run.
            if (context.Request?.Client != null)
            {
                context.Request.Client.AbsoluteRefreshTokenLifetime = (int)AceUser.RememberMeLoginDuration.TotalSeconds;
            }

            var validLogin = true;
            string userErrorDescription = "";

            if (user.ValidFrom.HasValue)
            {
                if (user.ValidFrom.Value > DateTime.Now)
                {
                    userErrorDescription = "User not yet valid";
                    validLogin = false;
                }
            }

            // When both dates fail, this later message replaces the "not yet valid" one.
            if (user.ValidUntil.HasValue)
            {
                if (user.ValidUntil.Value < DateTime.Now)
                {
                    userErrorDescription = "User no longer valid";
                    validLogin = false;
                }
                else
                {
                    if (context.Request?.Client != null)
                    {
                        // For example, if the user expires in 3600 seconds and the remember-me
                        // lifetime is longer, the refresh-token lifetime is cut to 3600.
                        var maxCredentialValidity = user.ElapsesInSeconds();
                        if (maxCredentialValidity < context.Request.Client.AbsoluteRefreshTokenLifetime)
                            context.Request.Client.AbsoluteRefreshTokenLifetime = maxCredentialValidity;
                    }
                }
            }

            if (validLogin)
            {
                // On success the subject is the user's logon name. A wrong password returns the
                // same message as an unknown user, so the two cannot be told apart.
                context.Result = _userService.ValidatePassword(context.Password, user.Password)
                    ? new GrantValidationResult(subject: user.LogonName, authenticationMethod: "custom", claims: null, identityProvider: "local", customResponse: null)
                    : new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid username or password");
            }
            else
            {
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, userErrorDescription);
            }
        }
    }
}
