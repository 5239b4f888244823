/*
 * Maps seven local tables to Entity Framework Core entity classes: users, the devices linked to an
 * account, a single-column version table, downloaded videos, chat wallpapers, and two
 * sticker-keyed wallpaper tables. Every mapping is expressed with data annotations: table and
 * column names, keys, identity generation, required columns and maximum lengths. The classes hold
 * no logic or navigation properties, so a context or other caller reads and writes each table on
 * its own. Nullable reference checks are turned off here, so any string property may be null
 * unless its column is marked required.
 */
#nullable disable
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace BrameNex.Model
{
    /// <summary>
    /// Represents the `user` table.
    /// </summary>
    [Table("user")]
    public class User
    {
        /// <summary>
        /// The database assigns user_id when a row is inserted. A new User keeps 0 here until
        /// SaveChanges runs, and EF then copies the generated value back onto the object.
        /// </summary>
        [Key]
        [Column("user_id")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int UserId { get; set; }

        /// <summary>
        /// Required makes this a non-nullable column when EF builds the schema, and MaxLength(50)
        /// sets its size. The same pairing is used on Udid, UserName, Password and PublicKey, which
        /// are the only other required columns in this class.
        /// </summary>
        [Required]
        [Column("userNumber")]
        [MaxLength(50)]
        public string UserNumber { get; set; }

        [Required]
        [Column("udid")]
        [MaxLength(200)]
        public string Udid { get; set; }

        [Required]
        [Column("userName")]
        [MaxLength(200)]
        public string UserName { get; set; }

        /// <summary>
        /// This column has no MaxLength, so EF maps it to the provider's unbounded text type rather
        /// than a sized column.
        /// </summary>
        [Column("appVersion")]
        public string AppVersion { get; set; }

        [Column("recoveryEmail")]
        [MaxLength(200)]
        public string RecoveryEmail { get; set; }

        [Column("pin")]
        [MaxLength(50)]
        public string Pin { get; set; }

        [Column("phoneNumber")]
        [MaxLength(50)]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Password is required and may hold up to 500 characters. It is kept apart from Pin,
        /// DigitPin and DecoyPin, which are each optional columns of up to 50 characters.
        /// </summary>
        [Required]
        [Column("password")]
        [MaxLength(500)]
        public string Password { get; set; }

        [Required]
        [Column("publicKey")]
        [MaxLength(2000)]
        public string PublicKey { get; set; }

        [Column("osVersion")]
        [MaxLength(50)]
        public string OsVersion { get; set; }

        [Column("deviceToken")]
        [MaxLength(500)]
        public string DeviceToken { get; set; }

        [Column("deviceChannel")]
        [MaxLength(100)]
        public string DeviceChannel { get; set; }

        [Column("deviceModel")]
        [MaxLength(100)]
        public string DeviceModel { get; set; }

        [Column("buildVersion")]
        [MaxLength(50)]
        public string BuildVersion { get; set; }

        /// <summary>
        /// Being int?, Badge can be null, which is a different stored state from 0. Readers need to
        /// handle both values.
        /// </summary>
        [Column("badge")]
        public int? Badge { get; set; }

        [Column("imageUrl")]
        [MaxLength(500)]
        public string ImageUrl { get; set; }

        /// <summary>
        /// Each bool? column has three states: null, false and true. Plain bool properties further
        /// down map to non-nullable columns and start as false on a new object unless an
        /// initializer says otherwise.
        /// </summary>
        [Column("isLoggedIn")]
        public bool? IsLoggedIn { get; set; }

        [Column("isReadReceiptOn")]
        public bool? IsReadReceiptOn { get; set; }

        [Column("digitPin")]
        [MaxLength(50)]
        public string DigitPin { get; set; }

        [Column("privateKey")]
        [MaxLength(2000)]
        public string PrivateKey { get; set; }

        [Column("isBlocked")]
        public bool? IsBlocked { get; set; }

        /// <summary>
        /// Dates are kept as strings of up to 50 characters, not as DateTime. EF does no date
        /// conversion, so the format is whatever callers write, and any ordering or comparison in a
        /// query works on text.
        /// </summary>
        [Column("registrationDate")]
        [MaxLength(50)]
        public string RegistrationDate { get; set; }

        [Column("lastUpdate")]
        [MaxLength(50)]
        public string LastUpdate { get; set; }

        [Column("isBiometricEnabled")]
        public bool? IsBiometricEnabled { get; set; }

        [Column("authToken")]
        [MaxLength(1000)]
        public string AuthToken { get; set; }

        [Column("isConnected")]
        public bool? IsConnected { get; set; }

        /// <summary>
        /// The column name is spelled "lastIPAdress" and must match the stored column exactly. Only
        /// the Column string binds to the database, so the property can be renamed but the string
        /// cannot.
        /// </summary>
        [Column("lastIPAdress")]
        [MaxLength(100)]
        public string LastIPAdress { get; set; }

        [Column("isScreenSecurityEnabled")]
        public bool? IsScreenSecurityEnabled { get; set; }

        [Column("isEnabledTwoFactor")]
        public bool? IsEnabledTwoFactor { get; set; }

        [Column("isPhoneVerified")]
        public bool? IsPhoneVerified { get; set; }

        [Column("countryCode")]
        [MaxLength(10)]
        public string CountryCode { get; set; }

        [Column("country")]
        [MaxLength(100)]
        public string Country { get; set; }

        [Column("isReversePinEnabled")]
        public bool? IsReversePinEnabled { get; set; }

        [Column("currentStatus")]
        [MaxLength(500)]
        public string CurrentStatus { get; set; }

        [Column("deviceOS")]
        [MaxLength(50)]
        public string DeviceOS { get; set; }

        /// <summary>
        /// Column attributes tie property names to column names that differ from them. Here
        /// XAccessToken reads and writes x_access_token.
        /// </summary>
        [Column("x_access_token")]
        [MaxLength(1000)]
        public string XAccessToken { get; set; }

        /// <summary>
        /// ImageData has no length limit, unlike ImageUrl and ThumbLocalUrl, which are capped at
        /// 500.
        /// </summary>
        [Column("ImageData")]
        public string ImageData { get; set; }

        [Column("email")]
        [MaxLength(200)]
        public string Email { get; set; }

        [Column("isTwoFactorSource")]
        [MaxLength(50)]
        public string IsTwoFactorSource { get; set; }

        [Column("allowCalls")]
        [MaxLength(50)]
        public string AllowCalls { get; set; }

        [Column("allowVideoCalls")]
        [MaxLength(50)]
        public string AllowVideoCalls { get; set; }

        [Column("allowMessages")]
        [MaxLength(50)]
        public string AllowMessages { get; set; }

        [Column("isRecoveryEmailAdded")]
        public bool? IsRecoveryEmailAdded { get; set; }

        [Column("isRecoverySQAdded")]
        public bool? IsRecoverySQAdded { get; set; }

        [Column("isRecoveryPPAdded")]
        public bool? IsRecoveryPPAdded { get; set; }

        [Column("is2FAVerified")]
        public bool? Is2FAVerified { get; set; }

        [Column("thumbLocalUrl")]
        [MaxLength(500)]
        public string ThumbLocalUrl { get; set; }

        /// <summary>
        /// WrongCount and OnScreenCount are non-nullable ints, so a new User starts at 0 and the
        /// columns cannot store null.
        /// </summary>
        [Column("wrongCount")]
        public int WrongCount { get; set; }

        [Column("onScreenCount")]
        public int OnScreenCount { get; set; }

        [Column("pinDisabled")]
        public bool PinDisabled { get; set; }

        /// <summary>
        /// PinDisabledTime is a string, while WebPinDisabledTime further down is a long?. Code that
        /// handles both must convert each one separately.
        /// </summary>
        [Column("pinDisabledTime")]
        [MaxLength(50)]
        public string PinDisabledTime { get; set; }

        [Column("isFaceIDEnabled")]
        public bool IsFaceIDEnabled { get; set; }

        [Column("authTokenRefreshDate")]
        [MaxLength(50)]
        public string AuthTokenRefreshDate { get; set; }

        [Column("x_access_tokenRefreshDate")]
        [MaxLength(50)]
        public string XAccessTokenRefreshDate { get; set; }

        [Column("qrLink")]
        public string QrLink { get; set; }

        [Column("qrLinkCreationTime")]
        [MaxLength(250)]
        public string QrLinkCreationTime { get; set; }

        [Column("isPsdChange")]
        public bool? IsPsdChange { get; set; }

        [Column("isDecoyPinEnabled")]
        public bool? IsDecoyPinEnabled { get; set; }

        [Column("decoyPin")]
        [MaxLength(50)]
        public string DecoyPin { get; set; }

        [Column("changedPinBy")]
        [MaxLength(100)]
        public string ChangedPinBy { get; set; }

        [Column("changedPinDT")]
        [MaxLength(200)]
        public string ChangedPinDT { get; set; }

        [Column("isPassCodeEnabled")]
        public bool IsPassCodeEnabled { get; set; }

        [Column("allowGroupsInvitation")]
        [MaxLength(50)]
        public string AllowGroupsInvitation { get; set; }

        [Column("allowVoiceNotes")]
        [MaxLength(50)]
        public string AllowVoiceNotes { get; set; }

        [Column("unAuthToken")]
        [MaxLength(1000)]
        public string UnAuthToken { get; set; }

        [Column("unAuthTokenRefreshDate")]
        [MaxLength(50)]
        public string UnAuthTokenRefreshDate { get; set; }

        [Column("hideSubsStatus")]
        public bool HideSubsStatus { get; set; }

        [Column("purgeMessage")]
        public string PurgeMessage { get; set; }

        [Column("isPinChanged")]
        public bool IsPinChanged { get; set; }

        [Column("userLoginID")]
        [MaxLength(100)]
        public string UserLoginID { get; set; }

        [Column("hideLastSeen")]
        public bool HideLastSeen { get; set; }

        [Column("hideNameInPush")]
        public bool HideNameInPush { get; set; }

        [Column("WebPinDisabledTime")]
        public long? WebPinDisabledTime { get; set; }

        [Column("WebPinDisabled")]
        public bool WebPinDisabled { get; set; }

        [Column("IsWebToken")]
        public bool IsWebToken { get; set; }

        /// <summary>
        /// The property IsScreenLocked maps to the column "isScreenLockeds". The name mismatch is
        /// kept only through this attribute.
        /// </summary>
        [Column("isScreenLockeds")]
        public bool IsScreenLocked { get; set; }

        [Column("ThemeMode")]
        [MaxLength(50)]
        public string ThemeMode { get; set; }

        [Column("isPhantomEnabled")]
        public bool IsPhantomEnabled { get; set; }

        [Column("spAdmin")]
        public bool SpAdmin { get; set; }

        [Column("xTemp")]
        public bool XTemp { get; set; }

        [Column("adminXid")]
        [MaxLength(100)]
        public string AdminXid { get; set; }

        [Column("isAdmin")]
        public bool IsAdmin { get; set; }

        [Column("canBuyXids")]
        public bool CanBuyXids { get; set; }

        [Column("canInviteEmployees")]
        public bool CanInviteEmployees { get; set; }

        [Column("canSetCallPermissions")]
        public bool CanSetCallPermissions { get; set; }

        [Column("canSetScreenshotPermission")]
        public bool CanSetScreenshotPermission { get; set; }

        [Column("canSetPin")]
        public bool CanSetPin { get; set; }

        [Column("canSetPassword")]
        public bool CanSetPassword { get; set; }

        [Column("canTerminateAccount")]
        public bool CanTerminateAccount { get; set; }

        [Column("canTerminateOrg")]
        public bool CanTerminateOrg { get; set; }

        [Column("createGroups")]
        public bool CreateGroups { get; set; }

        [Column("changePin")]
        public bool ChangePin { get; set; }

        [Column("changePassword")]
        public bool ChangePassword { get; set; }

        [Column("audioCallIncoming")]
        public bool AudioCallIncoming { get; set; }

        [Column("audioCallOutgoing")]
        public bool AudioCallOutgoing { get; set; }

        [Column("videoCallIncoming")]
        public bool VideoCallIncoming { get; set; }

        [Column("videoCallOutgoing")]
        public bool VideoCallOutgoing { get; set; }

        [Column("blockScreenshot")]
        public bool BlockScreenshot { get; set; }

        [Column("hideFromDirectory")]
        public bool HideFromDirectory { get; set; }

        [Column("canSetGroupPermission")]
        public bool CanSetGroupPermission { get; set; }

        [Column("wrongCountTime")]
        public string WrongCountTime { get; set; }

        [Column("themeKey")]
        public string ThemeKey { get; set; }

        [Column("chatBg")]
        public string ChatBg { get; set; }

        [Column("wallpapersUpdatedDate")]
        public string WallpapersUpdatedDate { get; set; }

        [Column("webPinTime")]
        public string WebPinTime { get; set; }

        [Column("isSubscribed")]
        public bool? IsSubscribed { get; set; }

        [Column("subscriptionData")]
        public string SubscriptionData { get; set; }

        [Column("maskData")]
        public bool MaskData { get; set; }

        [Column("askPassKey")]
        public bool? AskPassKey { get; set; }

        /// <summary>
        /// FontSize is a nullable double, so null stands for no stored size rather than zero.
        /// </summary>
        [Column("fontSize")]
        public double? FontSize { get; set; }

        [Column("isReversePinTriggered")]
        public bool IsReversePinTriggered { get; set; }

        [Column("logoutTime")]
        public string LogoutTime { get; set; }

        /// <summary>
        /// Property initializers from here down only apply to objects created with new in code.
        /// When EF loads a row, it overwrites them with the stored values, including null in
        /// nullable columns.
        /// </summary>
        [Column("enableMessageNotification")]
        public bool EnableMessageNotification { get; set; } = true;

        /// <summary>
        /// A new user gets "Note" as the message sound and "_BUNDLE_" as the call sound. These are
        /// plain text values with a 100-character limit.
        /// </summary>
        [Column("messageNotificationSound")]
        [MaxLength(100)]
        public string MessageNotificationSound { get; set; } = "Note";

        [Column("enableCallNotifications")]
        public bool EnableCallNotifications { get; set; } = true;

        [Column("callNotificationSound")]
        [MaxLength(100)]
        public string CallNotificationSound { get; set; } = "_BUNDLE_";

        [Column("messageNotificationAlertType")]
        [MaxLength(50)]
        public string MessageNotificationAlertType { get; set; } = "banner";

        [Column("enableMkt")]
        public bool EnableMkt { get; set; } = true;

        /// <summary>
        /// StealthWipeout is nullable but starts as false, so users created in code store false
        /// rather than null. Rows written by other means may still hold null.
        /// </summary>
        [Column("stealthWipeout")]
        public bool? StealthWipeout { get; set; } = false;

        /// <summary>
        /// Delivery type defaults to "instant" and calling medium to "old". Both are free text
        /// limited to 50 characters; no set of allowed values is enforced here.
        /// </summary>
        [Column("nDeliveryType")]
        [MaxLength(50)]
        public string NDeliveryType { get; set; } = "instant";

        [Column("hideDS")]
        public bool HideDS { get; set; } = true;

        [Column("hideX")]
        public bool HideX { get; set; } = true;

        [Column("callingMedium")]
        [MaxLength(50)]
        public string CallingMedium { get; set; } = "old";

        /// <summary>
        /// PinLength defaults to 4 for a new user. Nothing in this class checks that it matches the
        /// length of Pin or DigitPin.
        /// </summary>
        [Column("pinLength")]
        public int PinLength { get; set; } = 4;
    }

    /// <summary>
    /// Represents the `userDevices` table.
    /// </summary>
    [Table("userDevices")]
    public class UserDevice
    {
        /// <summary>
        /// Device rows get an identity Id from the database, filled in on the object after
        /// SaveChanges.
        /// </summary>
        [Key]
        [Column("id")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Column("deviceName")]
        [MaxLength(200)]
        public string DeviceName { get; set; }

        /// <summary>
        /// The column is named "deviceModal", and the property keeps that spelling.
        /// </summary>
        [Column("deviceModal")]
        [MaxLength(200)]
        public string DeviceModal { get; set; }

        [Column("deviceUdid")]
        [MaxLength(200)]
        public string DeviceUdid { get; set; }

        [Column("deviceToken")]
        [MaxLength(500)]
        public string DeviceToken { get; set; }

        [Column("deviceChannel")]
        [MaxLength(100)]
        public string DeviceChannel { get; set; }

        [Column("deviceFor")]
        [MaxLength(100)]
        public string DeviceFor { get; set; }

        [Column("osVersion")]
        [MaxLength(50)]
        public string OsVersion { get; set; }

        [Column("loginTime")]
        [MaxLength(50)]
        public string LoginTime { get; set; }

        [Column("publicKey")]
        [MaxLength(2000)]
        public string PublicKey { get; set; }

        /// <summary>
        /// IsPrimary is a non-nullable bool, so a new device is non-primary by default. No
        /// annotation here limits how many rows may be primary.
        /// </summary>
        [Column("isPrimary")]
        public bool IsPrimary { get; set; }

        [Column("dateAdded")]
        [MaxLength(50)]
        public string DateAdded { get; set; }

        [Column("dateUpdated")]
        [MaxLength(50)]
        public string DateUpdated { get; set; }

        /// <summary>
        /// SharedSecretKey is an optional string of up to 500 characters stored beside the device's
        /// PublicKey (up to 2000).
        /// </summary>
        [Column("sharedSecretKey")]
        [MaxLength(500)]
        public string SharedSecretKey { get; set; }
    }

    /// <summary>
    /// Represents the `version` table.
    /// </summary>
    [Table("version")]
    public class VersionInfo
    {
        /// <summary>
        /// The version number itself is the key. It is declared int?, but EF Core needs a non-null
        /// key value to track an entity, so a row with null here cannot be saved or tracked.
        /// </summary>
        [Key]
        [Column("version")]
        public int? Version { get; set; }
    }

    /// <summary>
    /// Represents the `videos` table.
    /// </summary>
    [Table("videos")]
    public class Video
    {
        /// <summary>
        /// Video rows use a database-generated identity Id. MsgCreated is a separate string column
        /// that is not declared as a key or as a link to any other table.
        /// </summary>
        [Key]
        [Column("id")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Column("MsgCreated")]
        [MaxLength(200)]
        public string MsgCreated { get; set; }

        [Column("Content")]
        public string Content { get; set; }

        /// <summary>
        /// IsVideoDownloaded is a non-nullable bool and starts false. VideoFilePath and MimeType
        /// are optional strings, so each may be null whatever that flag holds.
        /// </summary>
        [Column("IsVideoDownloaded")]
        public bool IsVideoDownloaded { get; set; }

        [Column("VideoFilePath")]
        [MaxLength(500)]
        public string VideoFilePath { get; set; }

        [Column("MimeType")]
        public string MimeType { get; set; }
    }

    /// <summary>
    /// Represents the `wallpapers` table.
    /// </summary>
    [Table("wallpapers")]
    public class Wallpaper
    {
        /// <summary>
        /// Wallpaper rows use a database-generated identity Id, so one chat can have more than one
        /// row.
        /// </summary>
        [Key]
        [Column("id")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Column("dateAdded")]
        [MaxLength(50)]
        public string DateAdded { get; set; }

        [Column("fileName")]
        [MaxLength(200)]
        public string FileName { get; set; }

        [Column("isGlobal")]
        public bool IsGlobal { get; set; }

        [Column("metaData")]
        public string MetaData { get; set; }

        [Column("chatId")]
        [MaxLength(100)]
        public string ChatId { get; set; }

        /// <summary>
        /// IsWallpaperFor is the only required column in Wallpaper, while ChatId and IsGlobal may
        /// be left unset. Inserting a row with a null IsWallpaperFor fails at the database's NOT
        /// NULL constraint.
        /// </summary>
        [Required]
        [Column("isWallpaperFor")]
        [MaxLength(100)]
        public string IsWallpaperFor { get; set; }

        /// <summary>
        /// Opacity is a non-nullable float that starts at 1.0 for wallpapers created in code.
        /// </summary>
        [Column("opacity")]
        public float Opacity { get; set; } = 1.0f;
    }

    /// <summary>
    /// Represents the `garritoWallpapers` table.
    /// </summary>
    [Table("garritoWallpapers")]
    public class GarritoWallpaper
    {
        /// <summary>
        /// The key is the stickerCode string, with no generation, so callers must set a value
        /// before adding a row. Adding a second entity with the same code to one context fails when
        /// EF starts tracking it.
        /// </summary>
        [Key]
        [Column("stickerCode")]
        public string StickerCode { get; set; }

        [Column("stickerName")]
        public string StickerName { get; set; }

        [Column("data")]
        public string Data { get; set; }
    }

    /// <summary>
    /// Represents the `selectedWallpapers` table.
    /// </summary>
    [Table("selectedWallpapers")]
    public class SelectedWallpaper
    {
        /// <summary>
        /// SelectedWallpaper has the same three columns as GarritoWallpaper but maps to its own
        /// table. The same stickerCode can exist in both tables independently, with nothing here
        /// keeping them in sync.
        /// </summary>
        [Key]
        [Column("stickerCode")]
        public string StickerCode { get; set; }

        [Column("stickerName")]
        public string StickerName { get; set; }

        [Column("data")]
        public string Data { get; set; }
    }
}
