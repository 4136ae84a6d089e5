/*
 * Contract for reading every AceDivision asynchronously, with no filter or paging arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixdalin.Ace.IdentityServer.Models;

namespace Ixdalin.Ace.IdentityServer.Repositories
{
    public interface IDivisionRepository
    {
        Task<IEnumerable<AceDivision>> GetAllDivisionsAsync();
    }
}
