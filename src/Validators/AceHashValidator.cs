/*
 * Checks a password against a stored ACE hash string of exactly 255 characters, made of three
 * fixed-width hexadecimal fields: 95 characters of iteration count, 32 characters of salt and 128
 * characters of hash. Validate checks the length and both leading fields, returning false and
 * logging a warning on the first problem it finds. It then runs PBKDF2 with HMAC-SHA512 on the
 * password using that salt and iteration count, and compares the 64-byte result, written as
 * lowercase hex, with the stored hash field without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.IdentityServer.Validators
{
    public class AceHashValidator : IHashValidator
    {
        /// <summary>
        /// 64 bytes become 128 hex characters, which matches HashFieldLength.
        /// </summary>
        private const int DerivedKeyByteLength = 64;
        private const int IterationCountFieldLength = 95;
        private const int SaltFieldLength = 32;
        private const int HashFieldLength = 128;
        private const int ExpectedHashLength = IterationCountFieldLength + SaltFieldLength + HashFieldLength;

        readonly ILogger<AceHashValidator> _logger;

        public AceHashValidator(ILogger<AceHashValidator> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool Validate(string password, string hash)
        {
            if (password == null)
            {
                _logger.LogWarning("Invalid username or password");
                return false;
            }

            if (string.IsNullOrEmpty(hash))
            {
                _logger.LogWarning("Invalid ACE password hash format, value cannot be empty");
                return false;
            }

            if (hash.Length != ExpectedHashLength)
            {
                _logger.LogWarning("Invalid ACE password hash format");
                return false;
            }

            var iterationCountHex = hash.Substring(0, IterationCountFieldLength);
            // The field has an odd length of 95, so the even-length check is turned off. The
            // parsed count has to fit in an int, so only the trailing digits may be nonzero after
            // the leading zeros.
            if (!IsHexString(iterationCountHex, checkLength: false) || !int.TryParse(iterationCountHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var iterationCount))
            {
                _logger.LogWarning("Invalid ACE user password format, unknown algorithm");
                return false;
            }

            var salt = hash.Substring(IterationCountFieldLength, SaltFieldLength);
            if (!IsHexString(salt))
            {
                _logger.LogWarning("Invalid ACE user password format, invalid salt format");
                return false;
            }

            // The salt is used as the UTF-8 bytes of its 32 hex characters, so the salt is 32
            // bytes, not the 16 bytes the hex would decode to.
            var saltBytes = Encoding.UTF8.GetBytes(salt);

            var hashedPassword = hash.Substring(IterationCountFieldLength + SaltFieldLength, HashFieldLength);
            var computedHash = CalculateHash(password, saltBytes, iterationCount);
            // Because the case is ignored, a stored hash in upper-case hex still matches the
            // lowercase output of ByteArrayToHexString.
            return hashedPassword.Equals(computedHash, StringComparison.OrdinalIgnoreCase);
        }

        static string CalculateHash(string password, byte[] salt, int iterationCount)
        {
            byte[] derivedKey = KeyDerivation.Pbkdf2(password, salt, KeyDerivationPrf.HMACSHA512, iterationCount, DerivedKeyByteLength);
            return ByteArrayToHexString(derivedKey);
        }

        static bool IsHexString(string hexString, bool checkLength = true)
        {
            // An odd length is rejected only when checkLength is true; an empty string passes.
            if (checkLength && (hexString.Length % 2) != 0)
            {
                return false;
            }

            foreach (var c in hexString)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }

        static string ByteArrayToHexString(IReadOnlyCollection<byte> bytes)
        {
            var str = new StringBuilder(bytes.Count * 2);

            foreach (var by in bytes)
            {
                // Each byte becomes exactly two lowercase digits, for example 10 becomes "0a".
                str.AppendFormat("{0:x2}", by);
            }

            return str.ToString();
        }
    }
}
