/*
 * Saves setting lists by forwarding them unchanged to the injected repository's SaveSettingsAsync.
 * The class has no other operations and does no checks of its own.
 */
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class SettingController
    {
        private ISettingRepository settingRepo;

        public SettingController(ISettingRepository settingRepo)
        {
            this.settingRepo = settingRepo;
        }
        public async Task SaveSettingsToSQLiteAsync(List<Setting> settings)
        {
            await settingRepo.SaveSettingsAsync(settings);
        }


    }
}
