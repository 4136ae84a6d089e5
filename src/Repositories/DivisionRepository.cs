/*
 * Reads every division from the Clients table, mapping CLIENTID to DivisionId and NAME to Name
 * through Dapper column aliases. ClaimsProvider turns the result into division claims for API
 * clients.
 */
using Ixdalin.Ace.Core.Queries;
using Ixdalin.Ace.IdentityServer.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Ixdalin.Ace.IdentityServer.Repositories
{
    /// <summary>
    /// Retrieves the divisions from an MS-SQL data base using plain SQL.
    /// </summary>
    public class DivisionRepository
        : IDivisionRepository
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionStringProvider"></param>
        public DivisionRepository(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider ?? throw new ArgumentNullException(nameof(connectionStringProvider));
        }


        /// <inheritdoc />
        public async Task<IEnumerable<AceDivision>> GetAllDivisionsAsync()
        {            
            // Each call opens a new connection that is disposed when the using block ends;
            // Dapper's QueryAsync buffers rows by default, so the returned sequence stays usable
            // after disposal.
            var connectionString = _connectionStringProvider.GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                var divisions = await connection.QueryAsync<AceDivision>(@"SELECT c.[CLIENTID] as [DivisionId], c.[NAME] as [Name] FROM [bsUser].[Clients] c");
                return divisions;
            }
        }
    }
}
