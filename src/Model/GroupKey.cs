/*
 * Entity class for one group secret key; rows are keyed by the created text, so one group id can
 * have several key rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "groupKeys" table.
/// </summary>
[Table("groupKeys")]
public class GroupKey
{
    [Key]
    [Column("created")]
    public string? Created { get; set; }

    [Column("groupId")]
    public string? GroupId { get; set; }

    [Column("secretKey")]
    public string? SecretKey { get; set; }
}
