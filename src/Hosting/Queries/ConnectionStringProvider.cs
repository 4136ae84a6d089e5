/*
 * Returns ConnectionString exactly as bound; TrustDbCertificate and InitialCatalog are not folded
 * in here.
 */
using System;
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.Hosting.Configuration;

namespace Ixdalin.Ace.Hosting.Queries
{
    /// <summary>
    /// Gives the connection string of the registered database options.
    /// </summary>
    public class ConnectionStringProvider : IConnectionStringProvider
    {
        private readonly DatabaseOptions _databaseOptions;

        public ConnectionStringProvider(DatabaseOptions databaseOptions)
        {
            // Null options fail at construction rather than at the first query.
            _databaseOptions = databaseOptions ?? throw new ArgumentNullException(nameof(databaseOptions));
        }

        public string GetConnectionString()
        {
            return _databaseOptions.ConnectionString;
        }
    }
}
