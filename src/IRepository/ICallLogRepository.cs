/*
 * Contract that takes CallLog entities in and hands CallLogDto views out, listing all or only
 * missed calls, looking up or deleting one by call id, and clearing in bulk.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface ICallLogRepository
	{
		Task SavecallLogToSQLiteAsync(IEnumerable<CallLog> callLogs);
		Task<IEnumerable<CallLogDto>> GetAllCallsAsync();
		Task<IEnumerable<CallLogDto>> GetMissedCallsAsync();
		Task<bool> DeleteCallLogAsync(string callId);
		Task<CallLogDto?> GetCallLogByIdAsync(string callId);
		Task<bool> DeleteAllCallLogsAsync();
		Task<bool> DeleteAllMissedCallLogsAsync();
	}
}
