/*
 * Adds a per-user expiry to token responses. For each token request it takes the client's access
 * token lifetime, or 3600 seconds when no client is known. It finds the user by the request's user
 * name or, failing that, the refresh token's subject, and compares the user's remaining seconds
 * with that lifetime. When the user runs out sooner, the shorter figure is written to the custom
 * response under the user_expires_in key; otherwise the response is left alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Ixdalin.Ace.IdentityServer.Repositories;
using IdentityServer4.Validation;

namespace Ixdalin.Ace.IdentityServer.Validators
{
    public class CustomTokenRequestValidator : ICustomTokenRequestValidator
    {
        private readonly ILogger<CustomTokenRequestValidator> _logger;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Key of the custom response entry that carries the user's remaining seconds.
        /// </summary>
        private const string UserExpiryTag = "user_expires_in";

        public CustomTokenRequestValidator(ILogger<CustomTokenRequestValidator> logger, IUserRepository userRepository)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        }

        public Task ValidateAsync(CustomTokenRequestValidationContext context)
        {
            int accessTokenLifetime = 3600;
            if (context?.Result?.ValidatedRequest?.Client != null)
                accessTokenLifetime = context.Result.ValidatedRequest.Client.AccessTokenLifetime;

            if (context?.Result?.ValidatedRequest != null)
            {
                var userName = GetUserName(context.Result.ValidatedRequest);
                if (string.IsNullOrEmpty(userName))
                {
                    _logger.LogError("CustomTokenRequestValidator:ValidateAsync:No user name found for token request");
                    return Task.CompletedTask;
                }
                // Example: a lifetime of 3600 and a user with 1200 seconds left gives userElapse
                // 1200, so the entry is written as 1200. A user with 5000 left, or one not found,
                // keeps 3600 and nothing is written.
                var maxElapseSec = accessTokenLifetime;
                var userElapse = GetUserLifetimeInSeconds(userName, accessTokenLifetime);
                if (userElapse != maxElapseSec)
                {
                    UpdateUserExpiryInToken(context, userElapse);
                }
            }
            else
            {
                _logger.LogError("CustomAuthorizeCustomTokenRequestValidatorRequestValidator:No access token");
            }

            // must return Task.CompletedTask
            return Task.CompletedTask;
        }

        private void UpdateUserExpiryInToken(CustomTokenRequestValidationContext context, int elapsesInSec)
        {
            if (context == null)
            {
                _logger.LogWarning("Invalid token context");
                return;
            }

            // The custom response may start out null, so a dictionary is created before the entry
            // is added.
            if (context.Result.CustomResponse == null)
            {
                context.Result.CustomResponse = new Dictionary<string, object>();
                _logger.LogDebug("New custom entries dictionary added for token");
            }

            // An existing entry is overwritten rather than added, since Dictionary.Add would throw
            // on a duplicate key.
            if (!context.Result.CustomResponse.ContainsKey(UserExpiryTag))
            {
                context.Result.CustomResponse.Add(UserExpiryTag, elapsesInSec);
                _logger.LogDebug("{UserExpiryTag} added to token", UserExpiryTag);
            }
            else
            {
                context.Result.CustomResponse[UserExpiryTag] = elapsesInSec;
                _logger.LogDebug("{UserExpiryTag} updated in token", UserExpiryTag);
            }
        }

        private int GetUserLifetimeInSeconds(string userName, int maxElapseInSeconds)
        {
            // The result is the smaller of the user's remaining seconds and the maximum, falling
            // back to the maximum when the user is not found.
            int elapseTime = maxElapseInSeconds;

            // Waits on the repository task so the lookup completes synchronously inside this
            // non-async method.
            var user = _userRepository.GetUserByUsernameAsync(userName)?.Result;
            if (user != null)
            {
                int tryElapseInSec = user.ElapsesInSeconds();
                if (tryElapseInSec < maxElapseInSeconds)
                {
                    elapseTime = tryElapseInSec;
                }
                _logger.LogDebug("User {userName} has {elapsesInSec} seconds until expiry", userName, elapseTime);
            }
            else
            {
                _logger.LogWarning("User {userName} not found", userName);
            }

            return elapseTime;
        }

        private static string GetUserName(ValidatedTokenRequest request)
        {
            string userName = request.UserName;

            // When the request has no user name, the subject id of its refresh token is used; with
            // neither, null is returned and ValidateAsync logs and stops.
            if (string.IsNullOrEmpty(userName))
            {
                userName = request.RefreshToken?.SubjectId;
            }
            return userName;
        }
    }
}
