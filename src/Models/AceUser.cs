using System;
using System.Globalization;
using System.Linq;

namespace Ixdalin.Ace.IdentityServer.Models
{
    /// <summary>
    /// Contains ACE user information.
    /// </summary>
    public class AceUser
    {
        /// <summary>
        /// The length of time the identity server auth cookie for this user should remain valid.
        /// </summary>
        public static TimeSpan RememberMeLoginDuration = TimeSpan.FromDays(30);

        /// <summary>
        /// Gets or sets the User id.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the person Id.
        /// </summary>
        public string PersonId { get; set; }

        /// <summary>
        /// Gets or sets the User name.
        /// </summary>
        public string LogonName { get; set; }

        /// <summary>
        /// Gets or sets the Password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// gets or sets the valid from attribute value, if it exists.
        /// </summary>
        public string ValidFromString { get; set; }

        /// <summary>
        /// gets or sets the valid until attribute value if it exists.
        /// </summary>
        public string ValidUntilString { get; set; }

        /// <summary>
        /// Gets the valid from date time or null if ValidFromString is not of the initial expected format "YYYYMMDD"
        /// </summary>
        public DateTime? ValidFrom
        {
            get
            {
                // Anything that is not exactly eight characters, including null or empty, counts
                // as no start date.
                if (string.IsNullOrEmpty(ValidFromString) || ValidFromString.Length != 8) return null;
                // This check comes first, so the three parses below always succeed and the
                // DateTime constructor cannot throw on a value like month 13.
                if (!DateTime.TryParseExact(ValidFromString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return null;
                var year = 0;
                var month = 0;
                var day = 0;
                // Characters 0-3 hold the year, 4-5 the month and 6-7 the day.
                int.TryParse(ValidFromString.Substring(0, 4), out year);
                int.TryParse(ValidFromString.Substring(4, 2), out month);
                int.TryParse(ValidFromString.Substring(6, 2), out day);
                // The start is midnight local time, so the first day counts in full.
                return new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Local);
            }
        }

        /// <summary>
        /// Gets the valid until date/time or null if the ValidUntilString is not of the expected format "YYYYMMDD"
        /// </summary>
        public DateTime? ValidUntil
        {
            get
            {
                if (string.IsNullOrEmpty(ValidUntilString) || ValidUntilString.Length != 8) return null;
                if (!DateTime.TryParseExact(ValidUntilString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return null;
                var year = 0;
                var month = 0;
                var day = 0;
                int.TryParse(ValidUntilString.Substring(0, 4), out year);
                int.TryParse(ValidUntilString.Substring(4, 2), out month);
                int.TryParse(ValidUntilString.Substring(6, 2), out day);
                // The end is 23:59:59 local time, so the last day counts up to its final second.
                return new DateTime(year, month, day, 23, 59, 59, DateTimeKind.Local);
            }
        }

        /// <summary>
        /// The number of seconds the user will be authorized in ace.
        /// </summary>
        public int ElapsesInSeconds()
        {
            // 30 days in seconds
            int sessionElapses = (int)RememberMeLoginDuration.TotalSeconds;
            // Without an end date the session lasts the full remember-me period: 30 days, which is
            // 2,592,000 seconds.
            if (!ValidUntil.HasValue) return sessionElapses;

            // Whole seconds left until the end date. This is negative once that moment has passed.
            var validUntil = (int)(ValidUntil.Value - DateTime.Now).TotalSeconds;
            // The smaller of the two wins. An end date 2 days away gives 172,800 seconds, not 30
            // days.
            if (validUntil <= sessionElapses) return validUntil;

            return sessionElapses;
        }

        /// <summary>
        /// When the from and thru dates are defined a check is done to ensure
        /// the request is within this range.
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // A missing start defaults to one minute ago, so that bound always holds.
            var from = ValidFrom ?? DateTime.Now - TimeSpan.FromMinutes(1);
            // A missing end defaults to 30 days ahead, so that bound always holds. The end itself
            // is exclusive.
            var to = ValidUntil ?? DateTime.Now + RememberMeLoginDuration;
            return DateTime.Now >= from && DateTime.Now < to;
        }
    }
}
