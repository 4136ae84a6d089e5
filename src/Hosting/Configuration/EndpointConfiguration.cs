namespace Ixdalin.Ace.Hosting.Configuration
{
    /// <summary>
    /// One address a server listens on or an API is reached at, as bound from configuration.
    /// </summary>
    public class EndpointConfiguration
    {
        public string Scheme { get; set; }
        public string Host { get; set; }
        public int? Port { get; set; }
        public string Thumbprint { get; set; }
        public bool SaveClientSecret { get; set; }
    }
}
