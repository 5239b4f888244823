/*
 * Entity class for one contact row as seen by one user: contact details, permission settings,
 * block and connection flags, key material and display options. UserNumber, FriendOf and SecretKey
 * are the only Required text columns, so a row needs all three before it can be saved. Three
 * properties carry initial values, which apply only to objects built in code; rows read from the
 * database take the stored values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "friends" table.
/// </summary>
[Table("friends")]
public class Friend
{
    [Key]
    [Column("friendId")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int FriendId { get; set; }

    /// <summary>
    /// The allow settings are text of up to 50 characters rather than booleans.
    /// </summary>
    [Column("allowCalls")]
    [MaxLength(50)]
    public string? AllowCalls { get; set; }

    [Column("allowMessages")]
    [MaxLength(50)]
    public string? AllowMessages { get; set; }

    [Column("allowVideoCalls")]
    [MaxLength(50)]
    public string? AllowVideoCalls { get; set; }

    [Column("deviceToken")]
    [MaxLength(500)]
    public string? DeviceToken { get; set; }

    [Column("imHisFriend")]
    public bool? ImHisFriend { get; set; }

    [Column("imageUrl")]
    [MaxLength(500)]
    public string? ImageUrl { get; set; }

    [Column("isBlockedByFriend")]
    public bool? IsBlockedByFriend { get; set; }

    [Column("isBlockedByMe")]
    public bool? IsBlockedByMe { get; set; }

    [Column("isConnected")]
    public bool? IsConnected { get; set; }

    [Column("isReversePinEnabled")]
    public bool? IsReversePinEnabled { get; set; }

    [Column("publicKey")]
    [MaxLength(2000)]
    public string? PublicKey { get; set; }

    [Column("thumbBase64")]
    public string? ThumbBase64 { get; set; }

    [Column("userAlias")]
    [MaxLength(200)]
    public string? UserAlias { get; set; }

    [Column("userName")]
    [MaxLength(200)]
    public string? UserName { get; set; }

    [Required]
    [Column("userNumber")]
    [MaxLength(50)]
    public string UserNumber { get; set; } = null!;

    [Column("whatsMyName")]
    [MaxLength(200)]
    public string? WhatsMyName { get; set; }

    [Required]
    [Column("friendOf")]
    [MaxLength(100)]
    public string FriendOf { get; set; } = null!;

    [Required]
    [Column("secretKey")]
    [MaxLength(500)]
    public string SecretKey { get; set; } = null!;

    [Column("dateModified")]
    [MaxLength(50)]
    public string? DateModified { get; set; }

    [Column("isInMyContacts")]
    public bool? IsInMyContacts { get; set; }

    /// <summary>
    /// IsSubscribed, HideSubsStatus and HideLastSeen are non-null bools that start as false on a
    /// new object.
    /// </summary>
    [Column("isSubscribed")]
    public bool IsSubscribed { get; set; }

    [Column("expiryDate")]
    [MaxLength(50)]
    public string? ExpiryDate { get; set; }

    [Column("color")]
    [MaxLength(50)]
    public string? Color { get; set; }

    [Column("appVersion")]
    [MaxLength(50)]
    public string? AppVersion { get; set; }

    [Column("curve")]
    [MaxLength(100)]
    public string? Curve { get; set; }

    [Column("allowGroupsInvitation")]
    [MaxLength(50)]
    public string? AllowGroupsInvitation { get; set; }

    [Column("allowVoiceNotes")]
    [MaxLength(50)]
    public string? AllowVoiceNotes { get; set; }

    [Column("hideSubsStatus")]
    public bool HideSubsStatus { get; set; }

    [Column("hideLastSeen")]
    public bool HideLastSeen { get; set; }

    /// <summary>
    /// BlockUponSsEnabled, SsBlockEnabled and IsFavorite are nullable ints here, whereas
    /// Conversation keeps IsFavorite as a non-null bool.
    /// </summary>
    [Column("blockUponSsEnabled")]
    public int? BlockUponSsEnabled { get; set; }

    [Column("ssBlockEnabled")]
    public int? SsBlockEnabled { get; set; }

    [Column("isFavorite")]
    public int? IsFavorite { get; set; }

    /// <summary>
    /// HideDS and HideX start as true on a new object, so a Friend saved without setting them
    /// stores true, not the bool default of false.
    /// </summary>
    [Column("hideDS")]
    public bool HideDS { get; set; } = true;

    [Column("hideX")]
    public bool HideX { get; set; } = true;

    /// <summary>
    /// CallingMedium starts as "old" on a new object; it stays nullable and can be set to null
    /// explicitly.
    /// </summary>
    [Column("callingMedium")]
    [MaxLength(50)]
    public string? CallingMedium { get; set; } = "old";
}
