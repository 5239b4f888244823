/*
 * Contract for daily limits: two write paths, save and insert, and a read of a user's current and
 * maximum limit, optionally by type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IDailyLimitRepository
	{
		Task SaveDailyLimitsToSQLiteAsync(IEnumerable<DailyLimit> dailyLimits);
		Task<(int? CurrentLimit, int? MaxLimit)> GetDailyLimitAsync(string userNumber, string? limitType = null);
		Task InsertDailyLimitsToSQLiteAsync(IEnumerable<DailyLimit> dailyLimits);
	}
}
