using System.Collections.Generic;

namespace Ixdalin.Ace.Hosting
{
    /// <summary>
    /// Hosting settings, bound from "HostingOptions".
    /// </summary>
    public class HostingOptions
    {
        /// <summary>
        /// The host names requests may be addressed to.
        /// </summary>
        public ICollection<string> AllowedHosts { get; set; } = new List<string>();
    }
}
