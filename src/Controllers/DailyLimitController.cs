/*
 * Passes daily-limit records and limit lookups to the injected repository without adding logic.
 * The class exposes a separate save path and insert path, and any difference between the two is
 * left to the repository.
 */
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class DailyLimitController
    {
        private IDailyLimitRepository dailyLimitRepo;

        public DailyLimitController(IDailyLimitRepository dailyLimitRepo)
        {
            this.dailyLimitRepo = dailyLimitRepo;
        }

        public async Task SaveDailyLimitToSQLiteAsync(IEnumerable<DailyLimit> callLogs)
        {
            await dailyLimitRepo.SaveDailyLimitsToSQLiteAsync(callLogs);
        }

        public async Task InsertDailyLimitToSQLiteAsync(IEnumerable<DailyLimit> callLogs)
        {
            await dailyLimitRepo.InsertDailyLimitsToSQLiteAsync(callLogs);
        }

        /// <summary>
        /// limitType defaults to null and is forwarded as is. Both counts in the returned tuple are
        /// nullable.
        /// </summary>
        public async Task<(int? chatCountLimit, int? callCountLimit)> GetDailyLimitAsync(string userNumber, string? limitType = null)
        {
            return await dailyLimitRepo.GetDailyLimitAsync(userNumber, limitType);
        }
    }
}
