/*
 * Entity class for one call record: which users the call belongs to, who called whom with optional
 * display names and image, whether it was audio and whether it was seen, its status, and when it
 * was added. Dates are kept as text of up to 50 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "callLogs" table.
/// </summary>
[Table("callLogs")]
public class CallLog
{
    [Key]
    [Column("logId")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int LogId { get; set; }

    [Column("callContainIDs")]
    public string CallContainIDs { get; set; } = null!;

    [Column("caller")]
    [MaxLength(100)]
    public string Caller { get; set; } = null!;

    [Column("callerName")]
    [MaxLength(200)]
    public string? CallerName { get; set; }

    [Column("callerProfileImage")]
    [MaxLength(500)]
    public string? CallerProfileImage { get; set; }

    [Column("dateAdded")]
    [MaxLength(50)]
    public string DateAdded { get; set; } = null!;

    /// <summary>
    /// CallId maps to the column named id, while the row's key is logId; the two are separate
    /// values.
    /// </summary>
    [Column("id")]
    public int CallId { get; set; }

    [Column("isAudioCall")]
    public bool? IsAudioCall { get; set; }

    [Column("isLogFor")]
    [MaxLength(100)]
    public string IsLogFor { get; set; } = null!;

    [Column("isLogSeen")]
    public bool? IsLogSeen { get; set; }

    [Column("receiver")]
    [MaxLength(100)]
    public string Receiver { get; set; } = null!;

    [Column("receiverName")]
    [MaxLength(200)]
    public string? ReceiverName { get; set; }

    [Column("status")]
    [MaxLength(50)]
    public string Status { get; set; } = null!;
}
