/*
 * Entity class for one note attached to a group; the id is generated and groupId is not unique, so
 * a group may hold several notes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "groupNotes" table.
/// </summary>
[Table("groupNotes")]
public class GroupNote
{
    [Key]
    [Column("id")]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Column("groupId")]
    [MaxLength(100)]
    public string? GroupId { get; set; }

    [Column("content")]
    public string? Content { get; set; }
}
