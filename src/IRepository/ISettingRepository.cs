/*
 * Write-only contract that stores a list of Setting entities.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface ISettingRepository
	{
		Task SaveSettingsAsync(List<Setting> settings);
	}
}
