/*
 * Entity class for one delivery status entry for a message and a user; no attribute here marks a
 * key, and the property named Key simply maps to the key column.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "messageDeliveryReports" table.
/// </summary>
[Table("messageDeliveryReports")]
public class MessageDeliveryReport
{
    [Column("key")]
    public string Key { get; set; } = null!;

    [Column("messageId")]
    public string MessageId { get; set; } = null!;

    [Column("chatId")]
    public string? ChatId { get; set; }

    [Column("userNumber")]
    public string UserNumber { get; set; } = null!;

    [Column("status")]
    public string Status { get; set; } = null!;

    [Column("dateAdded")]
    public string DateAdded { get; set; } = null!;
}
