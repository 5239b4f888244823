/*
 * Holds one setting as text. settingValue is a string whatever its kind, settingValueType is kept
 * beside it, and dateAdded is a string too.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class SettingDto
    {
        public int id { get; set; }
        public string settingName { get; set; }
        public string settingValue { get; set; }
        public string settingFor { get; set; }
        public string settingValueType { get; set; }
        public string dateAdded { get; set; }
    }
}
