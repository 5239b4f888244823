using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class UserDeviceService
    {
        /// <summary>
        /// Accepts one device object or an array of them. Any other kind gives an empty list, and
        /// non-object array items are skipped.
        /// </summary>
        public List<UserDevice> ParseUserDevices(JsonElement userDevicesElement) =>
            JsonHelper.Rows(userDevicesElement).Select(CreateUserDeviceFromJson).ToList();

        private UserDevice CreateUserDeviceFromJson(JsonElement item)
        {
            // The JSON key is "deviceModal", spelled like the column.
            return new UserDevice
            {
                Id = JsonHelper.GetInt(item, "id"),
                DeviceName = JsonHelper.GetString(item, "deviceName"),
                DeviceModal = JsonHelper.GetString(item, "deviceModal"),
                DeviceUdid = JsonHelper.GetString(item, "deviceUdid"),
                DeviceToken = JsonHelper.GetString(item, "deviceToken"),
                DeviceChannel = JsonHelper.GetString(item, "deviceChannel"),
                DeviceFor = JsonHelper.GetString(item, "deviceFor"),
                OsVersion = JsonHelper.GetString(item, "osVersion"),
                LoginTime = JsonHelper.GetString(item, "loginTime"),
                PublicKey = JsonHelper.GetString(item, "publicKey"),
                IsPrimary = JsonHelper.GetBool(item, "isPrimary"),
                DateAdded = JsonHelper.GetString(item, "dateAdded"),
                DateUpdated = JsonHelper.GetString(item, "dateUpdated"),
                SharedSecretKey = JsonHelper.GetString(item, "sharedSecretKey")
            };
        }
    }
}
