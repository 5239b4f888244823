/*
 * Stores version-info lists by passing them unchanged to the injected repository. The class offers
 * no read path and adds no checks of its own.
 */
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class VersionInfoController
    {
        private IVersionInfoRepository versionInfoRepo;

        public VersionInfoController(IVersionInfoRepository versionInfoRepo)
        {
            this.versionInfoRepo = versionInfoRepo;
        }

        public async Task SaveVersionInfoToSQLiteAsync(List<VersionInfo> versionInfos)
        {
            await versionInfoRepo.SaveVersionInfoToSQLiteAsync(versionInfos);
        }
    }
}
