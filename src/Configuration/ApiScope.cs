/*
 * Name and display name of one scope an API exposes.
 */
namespace Ixdalin.Ace.IdentityServer.Configuration
{
    public class ApiScope
    {
        public ApiScope()
        {
        }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
