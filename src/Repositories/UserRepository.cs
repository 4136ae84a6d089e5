/*
 * Looks up users by logon name or user id, and a user's divisions, in the bsUser schema with
 * parameterized Dapper queries. Each public method validates its argument, then hands a query
 * delegate to ExecuteSql, which opens a new connection, awaits the query and disposes the
 * connection. Column aliases map onto AceUser and AceDivision properties, and the validity columns
 * stay raw text for AceUser to parse into dates.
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
    /// Contains logic to retrieve an ACE user information from MS-SQL data base using a
    /// connection string provider.
    /// </summary>
    public class UserRepository 
        : IUserRepository
    {
        private readonly IConnectionStringProvider _connectionStringProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionStringProvider"></param>
        public UserRepository(IConnectionStringProvider connectionStringProvider)
        {
            _connectionStringProvider = connectionStringProvider ?? throw new ArgumentNullException(nameof(connectionStringProvider));
        }

        /// <inheritdoc />
        public Task<AceUser> GetUserByUsernameAsync(string username)
        {
            // A null or empty name throws before any connection is opened.
            if (string.IsNullOrEmpty(username)) {
                throw new ArgumentNullException(nameof(username));
            }
            // TOP 1 limits the result to one row, so QuerySingleOrDefaultAsync returns that row,
            // or null when no logon name matches. The SdkAccessLevel column has no matching
            // AceUser property, so Dapper leaves it unmapped.
            return ExecuteSql(connection => connection.QuerySingleOrDefaultAsync<AceUser>(@"SELECT TOP 1 
  u.[USERID] as [UserId], 
  u.[PERSID] as [PersonId], 
  u.[LOGONNAME] as [LogonName], 
  u.[PASSWORD] as [Password], 
  u.[PARAMETERS] as [SdkAccessLevel],
  u.[VALIDFROM] as [ValidFromString],
  u.[VALIDTHRU] as [ValidUntilString]
FROM [bsUser].[Users] u 
WHERE u.[LOGONNAME]=@username", param: new { username }));
        }

        /// <inheritdoc />
        public Task<IEnumerable<AceDivision>> GetAllUserDivisionsAsync(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException(nameof(userId));
            }
            // Joins the per-user division rows to the Clients table to get division names; a user
            // with no rows yields an empty sequence.
            return ExecuteSql(connection => connection.QueryAsync<AceDivision>(@"SELECT 
  d.[CLIENTID] as [DivisionId],
  c.[NAME] as [Name]
FROM [bsUser].[DIVISIONPERUSER] as d,
     [bsUser].[CLIENTS] as c 
WHERE d.[USERID]=@userId 
AND d.[CLIENTID]=c.[CLIENTID]", param: new { userId }));
        }

        /// <inheritdoc />
        public Task<AceUser> GetUserByUserIdAsync(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException(nameof(userId));
            }
            return ExecuteSql(connection => connection.QuerySingleOrDefaultAsync<AceUser>(@"SELECT TOP 1
u.[USERID] as [UserId], 
u.[PERSID] as [PersonId], 
u.[LOGONNAME] as [LogonName], 
u.[PASSWORD] as [Password], 
u.[PARAMETERS] as [SdkAccessLevel],
u.[VALIDFROM] as [ValidFromString],
u.[VALIDTHRU] as [ValidUntilString]
FROM [bsUser].[Users] u 
WHERE u.[USERID]=@userId", param: new { userId }));
        }


        /// <summary>
        /// The delegate's task is awaited inside the using block, which keeps the connection open
        /// until the query finishes; returning that task without awaiting it would dispose the
        /// connection while the query is still running.
        /// </summary>
        private async Task<T> ExecuteSql<T>(Func<SqlConnection, Task<T>> func)
        {
            var connectionString = _connectionStringProvider.GetConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                var data = await func(connection);
                return data;
            }
        }
    }
}
