using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class SettingService
    {
        /// <summary>
        /// Accepts one setting object or an array of them. Any other kind gives an empty list, and
        /// non-object array items are skipped.
        /// </summary>
        public List<Setting> ParseSettings(JsonElement settingsElement) =>
            JsonHelper.Rows(settingsElement).Select(CreateSettingFromJson).ToList();

        private Setting CreateSettingFromJson(JsonElement item)
        {
            // Id is identity in the table; it is read only so a payload that carries it keeps it.
            // A settingValue sent as a number, object or array is stored as its raw JSON text.
            return new Setting
            {
                Id = JsonHelper.GetInt(item, "id"),
                SettingName = JsonHelper.GetString(item, "settingName"),
                SettingValue = JsonHelper.GetString(item, "settingValue"),
                SettingFor = JsonHelper.GetString(item, "settingFor"),
                SettingValueType = JsonHelper.GetString(item, "settingValueType"),
                DateAdded = JsonHelper.GetString(item, "dateAdded")
            };
        }
    }
}
