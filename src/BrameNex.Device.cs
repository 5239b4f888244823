using System.Runtime.InteropServices;
using BrameNex.Const;

namespace BrameNex
{
    public partial class BrameNex
    {
        /// <summary>getDeviceToken: answers the page with this install's device token.</summary>
        private Task SendDeviceTokenAsync() =>
            SendResponseAsync(new { deviceToken = GetOrCreateDeviceToken() }, null, "getDeviceToken");

        /// <summary>
        /// getDeviceInfo: answers the page with this machine's values in the fields the user and
        /// userDevices rows carry for a device. The install's device token is also its udid.
        /// </summary>
        private Task SendDeviceInfoAsync()
        {
            var token = GetOrCreateDeviceToken();
            return SendResponseAsync(new
            {
                deviceName = Environment.MachineName,
                deviceModal = RuntimeInformation.OSArchitecture.ToString(),
                osVersion = RuntimeInformation.OSDescription,
                deviceUdid = token,
                deviceToken = token,
                deviceChannel = AppEnvironment.UpdateChannel,
            }, null, "getDeviceInfo");
        }
    }
}
