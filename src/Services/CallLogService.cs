using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class CallLogService
    {
        /// <summary>
        /// Accepts one call log object or an array of them. Any other kind gives an empty list, and
        /// non-object array items are skipped.
        /// </summary>
        public List<CallLog> ParseCallLogs(JsonElement callLogsElement) =>
            JsonHelper.Rows(callLogsElement).Select(CreateCallLogFromJson).ToList();

        private CallLog CreateCallLogFromJson(JsonElement item)
        {
            // LogId comes from "logId" and CallId from "id"; the two are separate values.
            // The non-nullable strings fall back to "" and the nullable ones may stay null. The
            // call flags stay null when absent, so an unset flag is not read as false.
            return new CallLog
            {
                LogId = JsonHelper.GetInt(item, "logId"),
                CallContainIDs = JsonHelper.GetString(item, "callContainIDs") ?? string.Empty,
                Caller = JsonHelper.GetString(item, "caller") ?? string.Empty,
                CallerName = JsonHelper.GetString(item, "callerName"),
                CallerProfileImage = JsonHelper.GetString(item, "callerProfileImage"),
                DateAdded = JsonHelper.GetString(item, "dateAdded") ?? string.Empty,
                CallId = JsonHelper.GetInt(item, "id"),
                IsAudioCall = JsonHelper.GetNullableBool(item, "isAudioCall"),
                IsLogFor = JsonHelper.GetString(item, "isLogFor") ?? string.Empty,
                IsLogSeen = JsonHelper.GetNullableBool(item, "isLogSeen"),
                Receiver = JsonHelper.GetString(item, "receiver") ?? string.Empty,
                ReceiverName = JsonHelper.GetString(item, "receiverName"),
                Status = JsonHelper.GetString(item, "status") ?? string.Empty
            };
        }
    }
}
