/*
 * Contract to store CurrentUsers entities and read back the current user as a nullable string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface ICurrentUserRepository
	{
		Task SaveCurrentUserToSQLiteAsync(IEnumerable<CurrentUsers> currentUsers);
		Task<string?> GetCurrentUserAsync();
	}
}
