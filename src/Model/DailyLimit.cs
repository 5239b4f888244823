/*
 * Entity class for one per-user limit record: a generated id, the required user number, an
 * optional limit type, maximum and current counts, and a date kept as text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "dailyLimits" table.
/// </summary>
[Table("dailyLimits")]
public class DailyLimit
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("limitId")]
    public int LimitId { get; set; }

    [Required]
    [Column("userNumber")]
    public string UserNumber { get; set; } = null!;

    [Column("limitType")]
    public string? LimitType { get; set; }

    [Column("maxLimit")]
    public int? MaxLimit { get; set; }

    [Column("currentLimit")]
    public int? CurrentLimit { get; set; }

    [Column("date")]
    public string? Date { get; set; }
}
