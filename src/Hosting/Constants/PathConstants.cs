using System;
using System.IO;

namespace Ixdalin.Ace.Hosting.Constants
{
    /// <summary>
    /// Where the program keeps its logs and its API keys.
    /// </summary>
    public static class PathConstants
    {
        /// <summary>
        /// The log folder, in the local application data of the user the program runs as.
        /// </summary>
        public static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixdalin", "Ace", "Logs");

        /// <summary>
        /// The registry key (under HKLM) that holds one key per API with its saved secrets.
        /// </summary>
        public const string ApiKeysPath = "SOFTWARE\\Ixdalin\\Ace\\IdentityServer\\ApiKeys";
    }
}
