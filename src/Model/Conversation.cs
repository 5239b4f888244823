/*
 * Entity class for one chat row, covering both one-to-one chats and groups: identifiers, flags,
 * keys, member lists, display and mute settings, locks and counters. Nullable reference checks are
 * off for this file, so a string column that is not marked Required maps as nullable whether or
 * not it carries a question mark. Only ChatId and IsChatFor are marked Required. Value-type
 * columns without a question mark, such as IsMuted or BubbleMessageTimer, always hold a value, and
 * a new object starts them at false or 0.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "conversations" table.
/// </summary>
[Table("conversations")]
public class Conversation
{
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    /// <summary>
    /// Not marked Required, so EF lets it stay null like the other unmarked text columns.
    /// </summary>
    [Column("chatContainIDs")]
    public string ChatContainIDs { get; set; } = null!;

    /// <summary>
    /// ChatId is one of only two Required columns, so a row cannot be saved without it.
    /// </summary>
    [Required]
    [Column("chatId")]
    [MaxLength(100)]
    public string ChatId { get; set; } = null!;

    [Column("creator")]
    [MaxLength(100)]
    public string Creator { get; set; } = null!;

    /// <summary>
    /// IsDeleted and IsFriends are kept as short text of at most 10 characters, not as booleans
    /// like IsGroup.
    /// </summary>
    [Column("isDeleted")]
    [MaxLength(10)]
    public string IsDeleted { get; set; } = null!;

    [Column("isFriends")]
    [MaxLength(10)]
    public string IsFriends { get; set; } = null!;

    [Column("isGroup")]
    public bool? IsGroup { get; set; }

    /// <summary>
    /// IsSpam is a text column with no length limit, unlike the similar IsDeleted and IsFriends
    /// flags.
    /// </summary>
    [Column("isSpam")]
    public string IsSpam { get; set; } = null!;

    /// <summary>
    /// Users and the other user lists below (RejectedUsers, LeftUsers, DeletedUsers and the request
    /// lists) each sit in one text column with no length limit, so any structure inside them is up
    /// to the code that reads them.
    /// </summary>
    [Column("users")]
    public string? Users { get; set; }

    [Column("created")]
    [MaxLength(50)]
    public string Created { get; set; } = null!;

    [Column("updated")]
    [MaxLength(50)]
    public string Updated { get; set; } = null!;

    /// <summary>
    /// UpdatedCount and MessageCount are nullable, while Count is not and reads 0 when never set.
    /// </summary>
    [Column("updatedCount")]
    public int? UpdatedCount { get; set; }

    /// <summary>
    /// IsChatFor is the second Required column.
    /// </summary>
    [Required]
    [Column("isChatFor")]
    [MaxLength(100)]
    public string IsChatFor { get; set; } = null!;

    [Column("isInFriendsSpam")]
    public bool? IsInFriendsSpam { get; set; }

    [Column("groupName")]
    [MaxLength(200)]
    public string? GroupName { get; set; }

    /// <summary>
    /// Key material for the chat is held as text: PublicKey and PrivateKey take up to 2000
    /// characters, and SharedKey up to 500.
    /// </summary>
    [Column("publicKey")]
    [MaxLength(2000)]
    public string? PublicKey { get; set; }

    [Column("privateKey")]
    [MaxLength(2000)]
    public string? PrivateKey { get; set; }

    [Column("thumbLocalUrl")]
    [MaxLength(500)]
    public string? ThumbLocalUrl { get; set; }

    [Column("imageUrl")]
    [MaxLength(500)]
    public string? ImageUrl { get; set; }

    [Column("sharedKey")]
    [MaxLength(500)]
    public string? SharedKey { get; set; }

    [Column("rejectedUsers")]
    public string? RejectedUsers { get; set; }

    [Column("admin")]
    [MaxLength(100)]
    public string? Admin { get; set; }

    [Column("leftUsers")]
    public string? LeftUsers { get; set; }

    [Column("deletedUsers")]
    public string? DeletedUsers { get; set; }

    /// <summary>
    /// BubbleMessageTimer, MutedDuration and Font are plain ints, so their columns are not nullable
    /// and a new object writes 0 for each.
    /// </summary>
    [Column("bubbleMessageTimer")]
    public int BubbleMessageTimer { get; set; }

    /// <summary>
    /// Unmarked text columns like MutedAt may stay null; a new row need not set them.
    /// </summary>
    [Column("mutedAt")]
    [MaxLength(50)]
    public string MutedAt { get; set; } = null!;

    [Column("mutedDuration")]
    public int MutedDuration { get; set; }

    [Column("isMuted")]
    public bool IsMuted { get; set; }

    [Column("isPinned")]
    public bool IsPinned { get; set; }

    [Column("chatPinTime")]
    [MaxLength(200)]
    public string ChatPinTime { get; set; } = null!;

    [Column("font")]
    public int Font { get; set; }

    [Column("pushId")]
    [MaxLength(200)]
    public string? PushId { get; set; }

    [Column("voiceFilter")]
    [MaxLength(100)]
    public string? VoiceFilter { get; set; }

    [Column("offlineLocked")]
    public bool? OfflineLocked { get; set; }

    [Column("offlineLockedBy")]
    [MaxLength(100)]
    public string? OfflineLockedBy { get; set; }

    [Column("background")]
    public string? Background { get; set; }

    [Column("backgroundWeb")]
    public string? BackgroundWeb { get; set; }

    [Column("chatColorsDark")]
    public string? ChatColorsDark { get; set; }

    [Column("chatColorsLight")]
    public string? ChatColorsLight { get; set; }

    [Column("chatColors")]
    public string? ChatColors { get; set; }

    [Column("inviteLink")]
    public string? InviteLink { get; set; }

    [Column("pendingRequests")]
    public string? PendingRequests { get; set; }

    [Column("rejectedRequests")]
    public string? RejectedRequests { get; set; }

    [Column("count")]
    public int Count { get; set; }

    [Column("groupDescription")]
    public string? GroupDescription { get; set; }

    [Column("whoCanPost")]
    [MaxLength(50)]
    public string? WhoCanPost { get; set; }

    [Column("invitedAdmins")]
    public string? InvitedAdmins { get; set; }

    [Column("removedRequests")]
    public string? RemovedRequests { get; set; }

    [Column("draft")]
    public string? Draft { get; set; }

    /// <summary>
    /// GroupParticipants and GroupThemeKey map to capitalised column names, unlike every other
    /// column here; the names must match the table exactly as written.
    /// </summary>
    [Column("GroupParticipants")]
    public string? GroupParticipants { get; set; }

    [Column("GroupThemeKey")]
    [MaxLength(100)]
    public string? GroupThemeKey { get; set; }

    [Column("admins")]
    public string? Admins { get; set; }

    [Column("groupId")]
    [MaxLength(100)]
    public string? GroupId { get; set; }

    [Column("messageId")]
    [MaxLength(100)]
    public string? MessageId { get; set; }

    [Column("isPublicGroup")]
    public bool IsPublicGroup { get; set; }

    [Column("groupImage")]
    public string? GroupImage { get; set; }

    [Column("sKeyGroupImage")]
    public string? SKeyGroupImage { get; set; }

    [Column("isFavorite")]
    public bool IsFavorite { get; set; }

    [Column("chatLockedFor")]
    public string? ChatLockedFor { get; set; }

    [Column("enableChatLock")]
    public string? EnableChatLock { get; set; }

    [Column("blockUponSsFor")]
    public string? BlockUponSsFor { get; set; }

    [Column("ssUnblockRequestFor")]
    public string? SsUnblockRequestFor { get; set; }

    [Column("messageCount")]
    public int? MessageCount { get; set; }
}
