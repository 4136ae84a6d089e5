namespace Ixdalin.Ace.Hosting.Configuration
{
    /// <summary>
    /// Settings of the access-control system's database, bound from "DatabaseOptions".
    /// </summary>
    public class DatabaseOptions
    {
        public string ConnectionString { get; set; }
        public bool TrustDbCertificate { get; set; }
        public string InitialCatalog { get; set; }
    }
}
