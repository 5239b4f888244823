/*
 * Maps one named setting in the settings table, with Id assigned by the database on insert.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model
{
    [Table("settings")]
    public class Setting
    {
        [Key]
        [Column("id")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Column("settingName")]
        [MaxLength(100)]
        public string SettingName { get; set; }

        /// <summary>
        /// SettingValue is uncapped text whatever the value is, and the separate SettingValueType
        /// column, capped at 50 characters, stores a type name beside it.
        /// </summary>
        [Column("settingValue")]
        public string SettingValue { get; set; }

        [Column("settingFor")]
        [MaxLength(100)]
        public string SettingFor { get; set; }

        [Column("settingValueType")]
        [MaxLength(50)]
        public string SettingValueType { get; set; }

        [Column("dateAdded")]
        [MaxLength(50)]
        public string DateAdded { get; set; }
    }
}
