namespace Ixdalin.Ace.Core.Queries
{
    /// <summary>
    /// Gives the connection string of the access-control system's database.
    /// </summary>
    public interface IConnectionStringProvider
    {
        string GetConnectionString();
    }
}
