/*
 * IdentityServer4 client definitions keyed by name.
 */
using IdentityServer4.Models;
using System.Collections.Generic;

namespace Ixdalin.Ace.IdentityServer.Configuration
{
    public class ClientOptions
    {
        public IDictionary<string, Client> Clients { get; set; }
    }
}
