using System.Data.SqlClient;

namespace Ixdalin.Ace.Hosting.Common
{
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// Folds the certificate trust and, when it is given, the initial catalog into the
        /// connection string.
        /// </summary>
        public static string TransformAceConnectionString(string connectionString, bool trustDbCertificate, string initialCatalog)
        {
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                TrustServerCertificate = trustDbCertificate
            };
            if (!string.IsNullOrEmpty(initialCatalog))
            {
                builder.InitialCatalog = initialCatalog;
            }
            return builder.ConnectionString;
        }
    }
}
