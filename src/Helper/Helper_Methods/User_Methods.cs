using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.Helper.Helper_Methods.User_Methods
{
    public static class User_Methods
    {
        /// <summary>
        /// Builds the DTO from a stored user row. Nullable flags that the DTO holds as plain bools
        /// read as false when null; blurredAt carries the same value as logoutTime.
        /// </summary>
        public static UserDto MapToDto(User user)
        {
            // Only these columns reach the page, so a column added to User needs a line here
            // before the page can read it. isDecoyPinEnabled, isSubscribed and askPassKey fall
            // back to false because the DTO holds them as plain bools. The other flags pass
            // through unchanged. blurredAt is not a column of its own; it is the row's LogoutTime,
            // so the two always carry the same value.
            return new UserDto
            {
                userId = user.UserId,
                userNumber = user.UserNumber,
                udid = user.Udid,
                userName = user.UserName,
                appVersion = user.AppVersion,
                buildVersion = user.BuildVersion,
                recoveryEmail = user.RecoveryEmail,
                password = user.Password,
                publicKey = user.PublicKey,
                privateKey = user.PrivateKey,
                digitPin = user.DigitPin,
                decoyPin = user.DecoyPin,
                pinLength = user.PinLength,
                isPinChanged = user.IsPinChanged,
                authToken = user.AuthToken,
                authTokenRefreshDate = user.AuthTokenRefreshDate,
                xaccesstoken = user.XAccessToken,
                imageUrl = user.ImageUrl,
                thumbLocalUrl = user.ThumbLocalUrl,
                isReversePinEnabled = user.IsReversePinEnabled,
                isDecoyPinEnabled = user.IsDecoyPinEnabled ?? false,
                isWebToken = user.IsWebToken,
                isScreenLocked = user.IsScreenLocked,
                isRecoveryEmailAdded = user.IsRecoveryEmailAdded,
                isPsdChange = user.IsPsdChange,
                isSubscribed = user.IsSubscribed ?? false,
                allowCalls = user.AllowCalls,
                allowVideoCalls = user.AllowVideoCalls,
                allowMessages = user.AllowMessages,
                allowVoiceNotes = user.AllowVoiceNotes,
                allowGroupsInvitation = user.AllowGroupsInvitation,
                wrongCount = user.WrongCount,
                wrongCountTime = user.WrongCountTime,
                hideDS = user.HideDS,
                hideX = user.HideX,
                hideSubsStatus = user.HideSubsStatus,
                stealthWipeout = user.StealthWipeout,
                callingMedium = user.CallingMedium,
                purgeMessage = user.PurgeMessage,
                themeKey = user.ThemeKey,
                ChatBg = user.ChatBg,
                wallpapersUpdatedDate = user.WallpapersUpdatedDate,
                themeMode = user.ThemeMode,
                webPinDisabled = user.WebPinDisabled,
                webPinDisabledTime = user.WebPinDisabledTime,
                webPinTime = user.WebPinTime,
                subscriptionData = user.SubscriptionData,
                maskData = user.MaskData,
                askPassKey = user.AskPassKey ?? false,
                fontSize = user.FontSize,
                isReversePinTriggered = user.IsReversePinTriggered,
                logoutTime = user.LogoutTime,
                blurredAt = user.LogoutTime
            };
        }

        /// <summary>
        /// Copies every column of the incoming row onto the stored one, nulls and defaults
        /// included. UserId is left alone so the stored row keeps its key.
        /// </summary>
        public static void UpdateUserProperties(User existing, User updated)
        {
            // Each column is a plain assignment with no null check. A null or default in updated
            // clears the stored value instead of keeping it, so callers must pass a fully loaded
            // row, not a partial patch. The assignments are independent, so their order has no
            // meaning.
            existing.UserNumber = updated.UserNumber;
            existing.Udid = updated.Udid;
            existing.UserName = updated.UserName;
            existing.AppVersion = updated.AppVersion;
            existing.RecoveryEmail = updated.RecoveryEmail;
            existing.Pin = updated.Pin;
            existing.PhoneNumber = updated.PhoneNumber;
            existing.Password = updated.Password;
            existing.PublicKey = updated.PublicKey;
            existing.OsVersion = updated.OsVersion;
            existing.DeviceToken = updated.DeviceToken;
            existing.DeviceChannel = updated.DeviceChannel;
            existing.DeviceModel = updated.DeviceModel;
            existing.BuildVersion = updated.BuildVersion;
            existing.Badge = updated.Badge;
            existing.ImageUrl = updated.ImageUrl;
            existing.IsLoggedIn = updated.IsLoggedIn;
            existing.IsReadReceiptOn = updated.IsReadReceiptOn;
            existing.DigitPin = updated.DigitPin;
            // Key material is overwritten like any other column. An incoming row with no
            // PrivateKey or PublicKey leaves the stored row without them.
            existing.PrivateKey = updated.PrivateKey;
            existing.IsBlocked = updated.IsBlocked;
            existing.RegistrationDate = updated.RegistrationDate;
            existing.LastUpdate = updated.LastUpdate;
            existing.IsBiometricEnabled = updated.IsBiometricEnabled;
            // AuthToken and AuthTokenRefreshDate are copied from the same row, so they stay as
            // consistent as the incoming row has them.
            existing.AuthToken = updated.AuthToken;
            existing.IsConnected = updated.IsConnected;
            existing.LastIPAdress = updated.LastIPAdress;
            existing.IsScreenSecurityEnabled = updated.IsScreenSecurityEnabled;
            existing.IsEnabledTwoFactor = updated.IsEnabledTwoFactor;
            existing.IsPhoneVerified = updated.IsPhoneVerified;
            existing.CountryCode = updated.CountryCode;
            existing.Country = updated.Country;
            existing.IsReversePinEnabled = updated.IsReversePinEnabled;
            existing.CurrentStatus = updated.CurrentStatus;
            existing.DeviceOS = updated.DeviceOS;
            existing.XAccessToken = updated.XAccessToken;
            existing.ImageData = updated.ImageData;
            existing.Email = updated.Email;
            existing.IsTwoFactorSource = updated.IsTwoFactorSource;
            existing.AllowCalls = updated.AllowCalls;
            existing.AllowVideoCalls = updated.AllowVideoCalls;
            existing.AllowMessages = updated.AllowMessages;
            existing.IsRecoveryEmailAdded = updated.IsRecoveryEmailAdded;
            existing.IsRecoverySQAdded = updated.IsRecoverySQAdded;
            existing.IsRecoveryPPAdded = updated.IsRecoveryPPAdded;
            existing.Is2FAVerified = updated.Is2FAVerified;
            existing.ThumbLocalUrl = updated.ThumbLocalUrl;
            existing.WrongCount = updated.WrongCount;
            existing.OnScreenCount = updated.OnScreenCount;
            existing.PinDisabled = updated.PinDisabled;
            existing.PinDisabledTime = updated.PinDisabledTime;
            existing.IsFaceIDEnabled = updated.IsFaceIDEnabled;
            existing.AuthTokenRefreshDate = updated.AuthTokenRefreshDate;
            existing.XAccessTokenRefreshDate = updated.XAccessTokenRefreshDate;
            existing.QrLink = updated.QrLink;
            existing.QrLinkCreationTime = updated.QrLinkCreationTime;
            existing.IsPsdChange = updated.IsPsdChange;
            // A null IsDecoyPinEnabled is stored as null here, and MapToDto then reads it as
            // false. The same applies to IsSubscribed and AskPassKey.
            existing.IsDecoyPinEnabled = updated.IsDecoyPinEnabled;
            existing.DecoyPin = updated.DecoyPin;
            existing.ChangedPinBy = updated.ChangedPinBy;
            existing.ChangedPinDT = updated.ChangedPinDT;
            existing.IsPassCodeEnabled = updated.IsPassCodeEnabled;
            existing.AllowGroupsInvitation = updated.AllowGroupsInvitation;
            existing.AllowVoiceNotes = updated.AllowVoiceNotes;
            existing.UnAuthToken = updated.UnAuthToken;
            existing.UnAuthTokenRefreshDate = updated.UnAuthTokenRefreshDate;
            existing.HideSubsStatus = updated.HideSubsStatus;
            existing.PurgeMessage = updated.PurgeMessage;
            existing.IsPinChanged = updated.IsPinChanged;
            existing.UserLoginID = updated.UserLoginID;
            existing.HideLastSeen = updated.HideLastSeen;
            existing.HideNameInPush = updated.HideNameInPush;
            existing.WebPinDisabledTime = updated.WebPinDisabledTime;
            existing.WebPinDisabled = updated.WebPinDisabled;
            existing.IsWebToken = updated.IsWebToken;
            existing.IsScreenLocked = updated.IsScreenLocked;
            existing.ThemeMode = updated.ThemeMode;
            existing.IsPhantomEnabled = updated.IsPhantomEnabled;
            existing.SpAdmin = updated.SpAdmin;
            existing.XTemp = updated.XTemp;
            existing.AdminXid = updated.AdminXid;
            existing.IsAdmin = updated.IsAdmin;
            existing.CanBuyXids = updated.CanBuyXids;
            existing.CanInviteEmployees = updated.CanInviteEmployees;
            existing.CanSetCallPermissions = updated.CanSetCallPermissions;
            existing.CanSetScreenshotPermission = updated.CanSetScreenshotPermission;
            existing.CanSetPin = updated.CanSetPin;
            existing.CanSetPassword = updated.CanSetPassword;
            existing.CanTerminateAccount = updated.CanTerminateAccount;
            existing.CanTerminateOrg = updated.CanTerminateOrg;
            existing.CreateGroups = updated.CreateGroups;
            existing.ChangePin = updated.ChangePin;
            existing.ChangePassword = updated.ChangePassword;
            existing.AudioCallIncoming = updated.AudioCallIncoming;
            existing.AudioCallOutgoing = updated.AudioCallOutgoing;
            existing.VideoCallIncoming = updated.VideoCallIncoming;
            existing.VideoCallOutgoing = updated.VideoCallOutgoing;
            existing.BlockScreenshot = updated.BlockScreenshot;
            existing.HideFromDirectory = updated.HideFromDirectory;
            existing.CanSetGroupPermission = updated.CanSetGroupPermission;
            existing.WrongCountTime = updated.WrongCountTime;
            existing.ThemeKey = updated.ThemeKey;
            existing.ChatBg = updated.ChatBg;
            existing.WallpapersUpdatedDate = updated.WallpapersUpdatedDate;
            existing.WebPinTime = updated.WebPinTime;
            existing.IsSubscribed = updated.IsSubscribed;
            existing.SubscriptionData = updated.SubscriptionData;
            existing.MaskData = updated.MaskData;
            existing.AskPassKey = updated.AskPassKey;
            existing.FontSize = updated.FontSize;
            existing.IsReversePinTriggered = updated.IsReversePinTriggered;
            // LogoutTime also becomes the DTO's blurredAt, so this one assignment changes both
            // values the page reads.
            existing.LogoutTime = updated.LogoutTime;
            existing.EnableMessageNotification = updated.EnableMessageNotification;
            existing.MessageNotificationSound = updated.MessageNotificationSound;
            existing.EnableCallNotifications = updated.EnableCallNotifications;
            existing.CallNotificationSound = updated.CallNotificationSound;
            existing.MessageNotificationAlertType = updated.MessageNotificationAlertType;
            existing.EnableMkt = updated.EnableMkt;
            existing.StealthWipeout = updated.StealthWipeout;
            existing.NDeliveryType = updated.NDeliveryType;
            existing.HideDS = updated.HideDS;
            existing.HideX = updated.HideX;
            existing.CallingMedium = updated.CallingMedium;
            // Any column added to User needs a line here too. Without it, updates keep the old
            // stored value for that column.
            existing.PinLength = updated.PinLength;
        }
    }
}
