using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    /// <summary>
    /// Turns user JSON into User models, one per object row, in the order the rows are yielded.
    /// Each row is read on its own, so one row's missing keys do not affect another.
    /// </summary>
    public class UserService
    {
        /// <summary>
        /// Accepts one user object or an array of them. Any other kind gives an empty list, and
        /// non-object array items are skipped.
        /// </summary>
        public List<User> ParseUsers(JsonElement usersElement) =>
            JsonHelper.Rows(usersElement).Select(CreateUserFromJson).ToList();

        /// <summary>
        /// Missing fields never throw. Strings stay null, plain ints and bools fall back to 0 and
        /// false, and nullable values stay null, except where the model declares a default.
        /// </summary>
        private User CreateUserFromJson(JsonElement item)
        {
            // The model is created first and then filled field by field, so any property not
            // assigned below keeps whatever its initializer gives.
            var user = new User();

            // UserId is identity in the table; it is read only so a payload that carries it keeps it.
            user.UserId = JsonHelper.GetInt(item, "user_id");

            // The required columns fall back to "" so a row with a missing value can still be saved
            // and matched by number. The other strings may stay null.
            user.UserNumber = JsonHelper.GetString(item, "userNumber") ?? string.Empty;
            // Only a null result is replaced by the empty string, so a value sent as an empty
            // string stays empty as well.
            user.Udid = JsonHelper.GetString(item, "udid") ?? string.Empty;
            user.UserName = JsonHelper.GetString(item, "userName") ?? string.Empty;
            user.Password = JsonHelper.GetString(item, "password") ?? string.Empty;
            user.PublicKey = JsonHelper.GetString(item, "publicKey") ?? string.Empty;

            user.AppVersion = JsonHelper.GetString(item, "appVersion");
            user.RecoveryEmail = JsonHelper.GetString(item, "recoveryEmail");
            user.Pin = JsonHelper.GetString(item, "pin");
            user.PhoneNumber = JsonHelper.GetString(item, "phoneNumber");
            user.OsVersion = JsonHelper.GetString(item, "osVersion");
            user.DeviceToken = JsonHelper.GetString(item, "deviceToken");
            user.DeviceChannel = JsonHelper.GetString(item, "deviceChannel");
            user.DeviceModel = JsonHelper.GetString(item, "deviceModel");
            user.BuildVersion = JsonHelper.GetString(item, "buildVersion");
            // Badge stays null when absent, so a missing count is kept apart from a count of 0.
            user.Badge = JsonHelper.GetNullableInt(item, "badge");
            user.ImageUrl = JsonHelper.GetString(item, "imageUrl");
            // Nullable flags such as IsLoggedIn keep an absent key as null, so an unsent flag is
            // not read as false.
            user.IsLoggedIn = JsonHelper.GetNullableBool(item, "isLoggedIn");
            user.IsReadReceiptOn = JsonHelper.GetNullableBool(item, "isReadReceiptOn");
            user.DigitPin = JsonHelper.GetString(item, "digitPin");
            user.PrivateKey = JsonHelper.GetString(item, "privateKey");
            user.IsBlocked = JsonHelper.GetNullableBool(item, "isBlocked");
            user.RegistrationDate = JsonHelper.GetString(item, "registrationDate");
            user.LastUpdate = JsonHelper.GetString(item, "lastUpdate");
            user.IsBiometricEnabled = JsonHelper.GetNullableBool(item, "isBiometricEnabled");
            user.AuthToken = JsonHelper.GetString(item, "authToken");
            user.IsConnected = JsonHelper.GetNullableBool(item, "isConnected");
            user.LastIPAdress = JsonHelper.GetString(item, "lastIPAdress");
            user.IsScreenSecurityEnabled = JsonHelper.GetNullableBool(item, "isScreenSecurityEnabled");
            user.IsEnabledTwoFactor = JsonHelper.GetNullableBool(item, "isEnabledTwoFactor");
            user.IsPhoneVerified = JsonHelper.GetNullableBool(item, "isPhoneVerified");
            user.CountryCode = JsonHelper.GetString(item, "countryCode");
            user.Country = JsonHelper.GetString(item, "country");
            user.IsReversePinEnabled = JsonHelper.GetNullableBool(item, "isReversePinEnabled");
            user.CurrentStatus = JsonHelper.GetString(item, "currentStatus");
            user.DeviceOS = JsonHelper.GetString(item, "deviceOS");
            // The snake-case key x_access_token differs in form from the property name. Its
            // refresh date below uses the same prefix.
            user.XAccessToken = JsonHelper.GetString(item, "x_access_token");
            // ImageData is read from a capitalised key, as are WebPinDisabledTime, WebPinDisabled,
            // IsWebToken and ThemeMode further down.
            user.ImageData = JsonHelper.GetString(item, "ImageData");
            user.Email = JsonHelper.GetString(item, "email");
            user.IsTwoFactorSource = JsonHelper.GetString(item, "isTwoFactorSource");
            user.AllowCalls = JsonHelper.GetString(item, "allowCalls");
            user.AllowVideoCalls = JsonHelper.GetString(item, "allowVideoCalls");
            user.AllowMessages = JsonHelper.GetString(item, "allowMessages");
            user.IsRecoveryEmailAdded = JsonHelper.GetNullableBool(item, "isRecoveryEmailAdded");
            user.IsRecoverySQAdded = JsonHelper.GetNullableBool(item, "isRecoverySQAdded");
            user.IsRecoveryPPAdded = JsonHelper.GetNullableBool(item, "isRecoveryPPAdded");
            user.Is2FAVerified = JsonHelper.GetNullableBool(item, "is2FAVerified");
            user.ThumbLocalUrl = JsonHelper.GetString(item, "thumbLocalUrl");
            // WrongCount and OnScreenCount are plain ints, so an absent key gives 0.
            user.WrongCount = JsonHelper.GetInt(item, "wrongCount");
            user.OnScreenCount = JsonHelper.GetInt(item, "onScreenCount");
            // Plain bool flags like PinDisabled read as false when absent, so a missing key and an
            // explicit false cannot be told apart afterwards.
            user.PinDisabled = JsonHelper.GetBool(item, "pinDisabled");
            user.PinDisabledTime = JsonHelper.GetString(item, "pinDisabledTime");
            user.IsFaceIDEnabled = JsonHelper.GetBool(item, "isFaceIDEnabled");
            user.AuthTokenRefreshDate = JsonHelper.GetString(item, "authTokenRefreshDate");
            user.XAccessTokenRefreshDate = JsonHelper.GetString(item, "x_access_tokenRefreshDate");
            user.QrLink = JsonHelper.GetString(item, "qrLink");
            user.QrLinkCreationTime = JsonHelper.GetString(item, "qrLinkCreationTime");
            user.IsPsdChange = JsonHelper.GetNullableBool(item, "isPsdChange");
            user.IsDecoyPinEnabled = JsonHelper.GetNullableBool(item, "isDecoyPinEnabled");
            user.DecoyPin = JsonHelper.GetString(item, "decoyPin");
            user.ChangedPinBy = JsonHelper.GetString(item, "changedPinBy");
            user.ChangedPinDT = JsonHelper.GetString(item, "changedPinDT");
            user.IsPassCodeEnabled = JsonHelper.GetBool(item, "isPassCodeEnabled");
            user.AllowGroupsInvitation = JsonHelper.GetString(item, "allowGroupsInvitation");
            user.AllowVoiceNotes = JsonHelper.GetString(item, "allowVoiceNotes");
            user.UnAuthToken = JsonHelper.GetString(item, "unAuthToken");
            user.UnAuthTokenRefreshDate = JsonHelper.GetString(item, "unAuthTokenRefreshDate");
            user.HideSubsStatus = JsonHelper.GetBool(item, "hideSubsStatus");
            user.PurgeMessage = JsonHelper.GetString(item, "purgeMessage");
            user.IsPinChanged = JsonHelper.GetBool(item, "isPinChanged");
            user.UserLoginID = JsonHelper.GetString(item, "userLoginID");
            user.HideLastSeen = JsonHelper.GetBool(item, "hideLastSeen");
            user.HideNameInPush = JsonHelper.GetBool(item, "hideNameInPush");
            // WebPinDisabledTime is a nullable long, so an absent key stays null rather than 0.
            user.WebPinDisabledTime = JsonHelper.GetNullableLong(item, "WebPinDisabledTime");
            user.WebPinDisabled = JsonHelper.GetBool(item, "WebPinDisabled");
            user.IsWebToken = JsonHelper.GetBool(item, "IsWebToken");
            // The column is "isScreenLockeds", so that is the key read here.
            user.IsScreenLocked = JsonHelper.GetBool(item, "isScreenLockeds");
            user.ThemeMode = JsonHelper.GetString(item, "ThemeMode");
            user.IsPhantomEnabled = JsonHelper.GetBool(item, "isPhantomEnabled");
            user.SpAdmin = JsonHelper.GetBool(item, "spAdmin");
            user.XTemp = JsonHelper.GetBool(item, "xTemp");
            user.AdminXid = JsonHelper.GetString(item, "adminXid");
            // The admin and permission flags are plain bools, so each one is off unless the
            // payload sends true.
            user.IsAdmin = JsonHelper.GetBool(item, "isAdmin");
            user.CanBuyXids = JsonHelper.GetBool(item, "canBuyXids");
            user.CanInviteEmployees = JsonHelper.GetBool(item, "canInviteEmployees");
            user.CanSetCallPermissions = JsonHelper.GetBool(item, "canSetCallPermissions");
            user.CanSetScreenshotPermission = JsonHelper.GetBool(item, "canSetScreenshotPermission");
            user.CanSetPin = JsonHelper.GetBool(item, "canSetPin");
            user.CanSetPassword = JsonHelper.GetBool(item, "canSetPassword");
            user.CanTerminateAccount = JsonHelper.GetBool(item, "canTerminateAccount");
            user.CanTerminateOrg = JsonHelper.GetBool(item, "canTerminateOrg");
            user.CreateGroups = JsonHelper.GetBool(item, "createGroups");
            user.ChangePin = JsonHelper.GetBool(item, "changePin");
            user.ChangePassword = JsonHelper.GetBool(item, "changePassword");
            user.AudioCallIncoming = JsonHelper.GetBool(item, "audioCallIncoming");
            user.AudioCallOutgoing = JsonHelper.GetBool(item, "audioCallOutgoing");
            user.VideoCallIncoming = JsonHelper.GetBool(item, "videoCallIncoming");
            user.VideoCallOutgoing = JsonHelper.GetBool(item, "videoCallOutgoing");
            user.BlockScreenshot = JsonHelper.GetBool(item, "blockScreenshot");
            user.HideFromDirectory = JsonHelper.GetBool(item, "hideFromDirectory");
            user.CanSetGroupPermission = JsonHelper.GetBool(item, "canSetGroupPermission");
            user.WrongCountTime = JsonHelper.GetString(item, "wrongCountTime");
            user.ThemeKey = JsonHelper.GetString(item, "themeKey");
            user.ChatBg = JsonHelper.GetString(item, "chatBg");
            user.WallpapersUpdatedDate = JsonHelper.GetString(item, "wallpapersUpdatedDate");
            user.WebPinTime = JsonHelper.GetString(item, "webPinTime");
            user.IsSubscribed = JsonHelper.GetNullableBool(item, "isSubscribed");
            user.SubscriptionData = JsonHelper.GetString(item, "subscriptionData");
            user.MaskData = JsonHelper.GetBool(item, "maskData");
            user.AskPassKey = JsonHelper.GetNullableBool(item, "askPassKey");
            // FontSize goes through the generic reader as double?, so a missing key stays null
            // rather than 0.
            user.FontSize = JsonHelper.GetValue<double?>(item, "fontSize");
            user.IsReversePinTriggered = JsonHelper.GetBool(item, "isReversePinTriggered");
            // "blurredAt" is the other key shape for the logout time; logoutTime wins when both
            // are present.
            user.LogoutTime = JsonHelper.GetString(item, "logoutTime", "blurredAt");

            // Fields with a default in the model keep it when the key is absent.
            user.EnableMessageNotification = JsonHelper.GetBool(item, "enableMessageNotification", true);
            // Only null takes the default. An empty string sent for a sound or alert type is kept
            // as it is.
            user.MessageNotificationSound = JsonHelper.GetString(item, "messageNotificationSound") ?? "Note";
            user.EnableCallNotifications = JsonHelper.GetBool(item, "enableCallNotifications", true);
            user.CallNotificationSound = JsonHelper.GetString(item, "callNotificationSound") ?? "_BUNDLE_";
            user.MessageNotificationAlertType = JsonHelper.GetString(item, "messageNotificationAlertType") ?? "banner";
            user.EnableMkt = JsonHelper.GetBool(item, "enableMkt", true);
            // StealthWipeout is read as nullable and then collapsed, so absent and false both end
            // up false.
            user.StealthWipeout = JsonHelper.GetNullableBool(item, "stealthWipeout") ?? false;
            user.NDeliveryType = JsonHelper.GetString(item, "nDeliveryType") ?? "instant";
            // HideDS and HideX default to true, so these are on unless the payload sends false.
            user.HideDS = JsonHelper.GetBool(item, "hideDS", true);
            user.HideX = JsonHelper.GetBool(item, "hideX", true);
            user.CallingMedium = JsonHelper.GetString(item, "callingMedium") ?? "old";
            // A missing pinLength gives 4, not 0.
            user.PinLength = JsonHelper.GetInt(item, "pinLength", 4);

            return user;
        }
    }
}
