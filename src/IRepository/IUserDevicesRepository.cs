/*
 * Saves a list of UserDevice entities but reads back a single nullable UserDeviceDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IUserDevicesRepository
	{
		Task SaveUserDevicesToSQLiteAsync(List<UserDevice> devices);
		Task<UserDeviceDto?> GetUserDevice();
	}
}
