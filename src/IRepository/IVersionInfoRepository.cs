/*
 * Write-only contract that stores a list of VersionInfo entities.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IVersionInfoRepository
	{
		Task SaveVersionInfoToSQLiteAsync(List<VersionInfo> versionInfos);
	}
}
