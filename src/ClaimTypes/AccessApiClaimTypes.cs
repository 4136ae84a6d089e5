/*
 * Claim type strings for access-control permissions, alarm categories, division grants and viewing
 * rights, each formed by appending a lowercase path segment to the shared base prefix, so every
 * value begins with the URI that ClaimTypesExtensions matches against.
 */
using System.Security.Claims;

namespace Ixdalin.Ace.IdentityServer.ClaimTypes
{
    public static class AccessApiClaimTypes
    {
        /// <summary>
        /// This is the same string as the general prefix, not a separate namespace, so these types
        /// share one base with GeneralClaimTypes and MapApiClaimTypes.
        /// </summary>
        public const string ClaimsPrefix = GeneralClaimTypes.ClaimsPrefix;

        public const string CanIssueDoorCommands = ClaimsPrefix + "/canissuedoorcommands";

        public const string CanIssueReaderCommands = ClaimsPrefix + "/canissuereadercommands";

        public const string CanIssueControllerCommands = ClaimsPrefix + "/canissuecontrollercommands";

        public const string CanIssueSystemCommands = ClaimsPrefix + "/canissuesystemcommands";

        public const string CanIssueSpecialDoorCommands = ClaimsPrefix + "/canissuespecialdoorcommands";

        public const string CanIssueDipDopCommands = ClaimsPrefix + "/canissuedipdopcommands";

        public const string AlarmCategoryThreat = ClaimsPrefix + "/alarmcategorythreat";

        public const string AlarmCategoryCritical = ClaimsPrefix + "/alarmcategorycritical";

        public const string AlarmCategoryWarning = ClaimsPrefix + "/alarmcategorywarning";

        public const string AlarmCategoryMaintenance = ClaimsPrefix + "/alarmcategorymaintenance";

        public const string GrantedDivision = ClaimsPrefix + "/granteddivision";

        public const string ViewAlarmsChangeLog = ClaimsPrefix + "/viewalarmschangelog";

        /// <summary>
        /// The name and the value differ: this claim type ends in /configalarms, not
        /// /configalarmcategories.
        /// </summary>
        public const string ConfigAlarmCategories = ClaimsPrefix + "/configalarms";

        public const string ViewOnlineSwipe = ClaimsPrefix + "/viewonlineswipe";
        
        public const string CanUseIntrusion = ClaimsPrefix + "/canuseintrusion";

    }
}
