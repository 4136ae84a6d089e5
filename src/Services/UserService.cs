/*
 * Wraps a user repository with argument checks and adds password checking through a hash
 * validator. It implements both the service and repository interfaces, so one instance can be
 * handed to callers of either. Each lookup forwards unchanged to the inner repository once its
 * argument is checked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixdalin.Ace.IdentityServer.Models;
using Ixdalin.Ace.IdentityServer.Repositories;
using Ixdalin.Ace.IdentityServer.Validators;

namespace Ixdalin.Ace.IdentityServer.Services
{
    public class UserService : IUserService, IUserRepository
    {
        private readonly IUserRepository _userRepository;
        private readonly IHashValidator _hashValidator;
        public UserService(IUserRepository userRepository, IHashValidator hashValidator)
        {
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
            _hashValidator = hashValidator ?? throw new ArgumentNullException(nameof(hashValidator));
        }

        public Task<AceUser> GetUserByUsernameAsync(string username)
        {
            // Null, empty and whitespace-only values all throw ArgumentNullException, not
            // ArgumentException, before the repository is called.
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentNullException(nameof(username));
            return _userRepository.GetUserByUsernameAsync(username);
        }

        public Task<IEnumerable<AceDivision>> GetAllUserDivisionsAsync(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentNullException(nameof(userId));
            return _userRepository.GetAllUserDivisionsAsync(userId);
        }

        public Task<AceUser> GetUserByUserIdAsync(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentNullException(nameof(userId));
            return _userRepository.GetUserByUserIdAsync(userId);
        }

        /// <summary>
        /// No argument checks are made here; the result is whatever the hash validator returns for
        /// the pair.
        /// </summary>
        public bool ValidatePassword(string password, string hash)
        {
            return _hashValidator.Validate(password, hash);
        }
    }
}
