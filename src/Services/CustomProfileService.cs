/*
 * Supplies user claims and an active flag to the token service for a signed-in subject. Claims
 * come from the claims provider, keyed by subject id. Activity is decided by whether the user
 * repository can find a user under that same value, used as a username.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityServer4.Services;
using Microsoft.Extensions.Logging;
using Ixdalin.Ace.IdentityServer.Repositories;
using Ixdalin.Ace.IdentityServer.Policies;

namespace Ixdalin.Ace.IdentityServer.Services
{
    public class CustomProfileService : IProfileService
    {
        private readonly ILogger<CustomProfileService> _logger;
        private readonly IUserRepository _userRepository;
        private readonly IClaimsProvider _claimsProvider;

        public CustomProfileService(ILogger<CustomProfileService> logger, IUserRepository userRepository, IClaimsProvider claimsProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
            _claimsProvider = claimsProvider ?? throw new ArgumentNullException(nameof(claimsProvider));
        }

        /// <summary>
        /// Issues every claim the provider returns and replaces any previously issued list; the
        /// requested claim types on the context are not consulted.
        /// </summary>
        public async Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var subjectId = context.Subject.GetSubjectId();

            var claims = await _claimsProvider.GetUserClaimsAsync(subjectId);
            context.IssuedClaims = claims.ToList();
        }

        /// <summary>
        /// A subject is active exactly when the user lookup succeeds; an unknown subject is logged
        /// at debug level and marked inactive.
        /// </summary>
        public async Task IsActiveAsync(IsActiveContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var subjectId = context.Subject.GetSubjectId();

            var user = await _userRepository.GetUserByUsernameAsync(subjectId);
            if (user == null)
                _logger.LogDebug("Unknown user with username {subjectId}", subjectId);

            context.IsActive = user != null;
        }
    }
}
