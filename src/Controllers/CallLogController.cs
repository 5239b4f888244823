/*
 * Forwards each call-log request to the injected ICallLogRepository and returns its result
 * unchanged, adding no checks, caching or mapping of its own. Saves take model CallLog objects
 * while reads return CallLogDto objects, so any conversion between them happens in the repository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class CallLogController
    {
        private readonly ICallLogRepository callLogsRepo;
        public CallLogController(ICallLogRepository callLogsRepo) { this.callLogsRepo = callLogsRepo; }

        public async Task SavecallLogToSQLiteAsync(List<CallLog> callLogs)
        {
            await callLogsRepo.SavecallLogToSQLiteAsync(callLogs);
        }


        public async Task<IEnumerable<CallLogDto>> GetAllCallsAsync()
        {
            return await callLogsRepo.GetAllCallsAsync();
        }

        public async Task<IEnumerable<CallLogDto>> GetMissedCallsAsync()
        {
            return await callLogsRepo.GetMissedCallsAsync();
        }

        /// <summary>
        /// Returns the repository's success flag as is; callId is not checked here for null or
        /// empty, so that handling is the repository's.
        /// </summary>
        public async Task<bool> DeleteCallLogAsync(string callId)
        {
            return await callLogsRepo.DeleteCallLogAsync(callId);
        }

        public async Task<CallLogDto> GetCallLogByIdAsync(string callId)
        {
            return await callLogsRepo.GetCallLogByIdAsync(callId);
        }

        public async Task<bool> DeleteAllCallLogsAsync()
        {
            return await callLogsRepo.DeleteAllCallLogsAsync();
        }
        public async Task<bool> DeleteAllMissedCallLogsAsync()
        {
            return await callLogsRepo.DeleteAllMissedCallLogsAsync();
        }

    }

  

}
