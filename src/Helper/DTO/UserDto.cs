/*
 * Holds one user's account, security and appearance settings as a flat property bag with no logic.
 * Password, PIN values and keys sit in ordinary string properties beside display preferences.
 */
using System.Text.Json.Serialization;
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class UserDto
    {
        public int userId { get; set; }
        public string? userNumber { get; set; }
        public string udid { get; set; }
        public string userName { get; set; }
        public string appVersion { get; set; }
        public string buildVersion { get; set; }
        public string recoveryEmail { get; set; }
        public string password { get; set; }
        public string publicKey { get; set; }
        public string privateKey { get; set; }
        public string digitPin { get; set; }
        public string decoyPin { get; set; }
        public int pinLength { get; set; }
        public bool isPinChanged { get; set; }
        public string authToken { get; set; }
        public string authTokenRefreshDate { get; set; }
        public string xaccesstoken { get; set; }
        public string imageUrl { get; set; }
        public string thumbLocalUrl { get; set; }
        /// <summary>
        /// Nullable bools such as this one stay null until set, which differs from false.
        /// isDecoyPinEnabled and the other initialized bools start at false.
        /// </summary>
        public bool? isReversePinEnabled { get; set; }
        public bool isDecoyPinEnabled { get; set; } = false;
        public bool isWebToken { get; set; }
        public bool isScreenLocked { get; set; } = false;
        public bool? isRecoveryEmailAdded { get; set; }
        public bool? isPsdChange { get; set; }
        public bool isSubscribed { get; set; } = false;
        public string allowCalls { get; set; }
        public string allowVideoCalls { get; set; }
        public string allowMessages { get; set; }
        public string allowVoiceNotes { get; set; }
        public string allowGroupsInvitation { get; set; }
        /// <summary>
        /// wrongCount is an int and its paired time is a separate string; nothing here updates one
        /// when the other changes.
        /// </summary>
        public int wrongCount { get; set; }
        public string wrongCountTime { get; set; }
        public bool hideDS { get; set; }
        public bool hideX { get; set; }
        public bool hideSubsStatus { get; set; } = false;
        public bool? stealthWipeout { get; set; }
        public string callingMedium { get; set; }
        public string purgeMessage { get; set; }
        public string themeKey { get; set; }
        public string ChatBg { get; set; }
        /// <summary>
        /// While wallpapersUpdatedDate is null, System.Text.Json leaves it out of the written JSON
        /// entirely instead of writing a null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? wallpapersUpdatedDate { get; set; }
        public string themeMode { get; set; }
        public bool webPinDisabled { get; set; } = false;
        /// <summary>
        /// webPinDisabledTime is a nullable long while webPinTime is a string, so these two time
        /// values use different formats.
        /// </summary>
        public long? webPinDisabledTime { get; set; }
        public string webPinTime { get; set; }
        public string subscriptionData { get; set; }
        public bool maskData { get; set; }
        public bool askPassKey { get; set; }
        /// <summary>
        /// fontSize is a nullable double, so an unset size stays null rather than 0.
        /// </summary>
        public double? fontSize { get; set; }
        /// <summary>
        /// The default is plain false.
        /// </summary>
        public bool isReversePinTriggered { get; set; } = false;
        public string? logoutTime { get; set; }
        public string? blurredAt { get; set; }
    }
}
