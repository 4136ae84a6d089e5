/*
 * Builds a random password in two steps. It first inserts one character from each required set,
 * then adds characters from randomly chosen sets until both the length target and the
 * distinct-character target are met. Every random index comes from RandomNumberGenerator through
 * the nested SecureRandom wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

#nullable enable

namespace Ixdalin.Ace.IdentityServer.Configuration
{
    internal static class PasswordGenerator
    {
        /// <summary>
        /// Generate random secure password.
        /// </summary>
        /// <param name="requiredLength">Required length.</param>
        /// <param name="requiredUniqueChars">Required unique chars.</param>
        /// <param name="requireDigit">Require digit.</param>
        /// <param name="requireLowercase">Require lowercase.</param>
        /// <param name="requireNonAlphanumeric">Require non alphanumeric char.</param>
        /// <param name="requireUppercase">Require uppercase</param>
        internal static string Generate(int requiredLength = 8,
            int requiredUniqueChars = 4,
            bool requireDigit = true,
            bool requireLowercase = true,
            bool requireNonAlphanumeric = true,
            bool requireUppercase = true)
        {
            var sets = new string[]{
                "ABCDEFGHJKLMNOPQRSTUVWXYZ",
                "abcdefghijkmnopqrstuvwxyz",
                "0123456789",
                "!@$?_-",
            };
            var rand = new SecureRandom();
            var chars = new List<char>();

            // Next(0, Count) treats its upper bound as exclusive, so each new character goes
            // before an existing one and never after the last; with an empty list it returns 0.
            if (requireUppercase)
                chars.Insert(rand.Next(0, chars.Count), sets[0][rand.Next(0, sets[0].Length)]);

            if (requireLowercase)
                chars.Insert(rand.Next(0, chars.Count), sets[1][rand.Next(0, sets[1].Length)]);

            if (requireDigit)
                chars.Insert(rand.Next(0, chars.Count), sets[2][rand.Next(0, sets[2].Length)]);

            if (requireNonAlphanumeric)
                chars.Insert(rand.Next(0, chars.Count), sets[3][rand.Next(0, sets[3].Length)]);

            // The loop runs while either target is unmet, so the result can be longer than
            // requiredLength. For example, with the defaults it starts at 4 characters and adds at
            // least 4 more, then continues until at least 4 are distinct.
            for (int i = chars.Count; i < requiredLength || chars.Distinct().Count() < requiredUniqueChars; i++)
            {
                // The set is picked uniformly, so each filler character is as likely to be a
                // symbol or digit as a letter.
                var rcs = sets[rand.Next(0, sets.Length)];
                chars.Insert(rand.Next(0, chars.Count), rcs[rand.Next(0, rcs.Length)]);
            }

            return new string(chars.ToArray());
        }

        private sealed class SecureRandom
        {
            internal int Next(int minValue, int maxValue)
            {
                // Returns minValue for an empty range, which covers insertion into an empty list;
                // otherwise GetInt32 gives a value in [min, max).
                return maxValue <= minValue ? minValue : RandomNumberGenerator.GetInt32(minValue, maxValue);
            }
        }
    }
}
