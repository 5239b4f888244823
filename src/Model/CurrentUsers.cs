using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model;

/// <summary>
/// Maps to the "currentUser" table.
/// </summary>
[Table("currentUser")]
public class CurrentUsers
{
    /// <summary>
    /// The key is the text value itself, so each distinct value can be stored only once.
    /// </summary>
    [Key]
    [Column("currentUser")]
    public string CurrentUserValue { get; set; } = null!;
}
