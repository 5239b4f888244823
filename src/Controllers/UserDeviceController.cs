/*
 * Saves user-device lists and reads a single device DTO back, forwarding both calls unchanged to
 * the injected repository without checking arguments or results.
 */
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class UserDeviceController
    {
        private IUserDevicesRepository userDevicesRepo;

        public UserDeviceController(IUserDevicesRepository userDevicesRepo)
        {
            this.userDevicesRepo = userDevicesRepo;
        }

        public async Task SaveUserDevicesToSQLiteAsync(List<UserDevice> devices)
        {
            await userDevicesRepo.SaveUserDevicesToSQLiteAsync(devices);
        }

        /// <summary>
        /// Returns one UserDeviceDto rather than a list, whichever one the repository selects.
        /// </summary>
        public async Task<UserDeviceDto> GetUserDevice()
        {
            return await userDevicesRepo.GetUserDevice();
        }
    }
}
