/*
 * Forwards user-record reads and updates to the injected repository. These cover saving users,
 * reading the user, and updating the auth token, PIN settings, security flags, wrong-PIN tracking,
 * screen lock, udid and profile. Only the auth-token update reshapes its result, turning it into
 * JSON. The rest return the repository value as is, and the wrong-PIN updates return the
 * repository class's own UpdateResult type.
 */
using System.Text.Json;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class UserController
    {
        private IUserRepository userRepo;

        public UserController(IUserRepository userRepo)
        {
            this.userRepo = userRepo;
        }

        public async Task SaveUsersToSQLiteAsync(List<User> users)
        {
            await userRepo.SaveUsersAsync(users);
        }

        public async Task<UserDto> GetUser()
        {
            return await userRepo.GetUserAsync();
        }

        public async Task<string> UpdateAuthTokenInUserTable(string userNumber, string token)
        {
            // Serializing through object makes System.Text.Json use the result's runtime type, so
            // all of its public properties appear in the string, not only those of the declared
            // type.
            return JsonSerializer.Serialize<object>(await userRepo.UpdateAuthTokenAsync(userNumber, token));
        }

        public async Task UpdatePinDisabledInUserTableAsync(string userNumber, bool isDisabled,string pinTimeDuration)
        {
            await userRepo.UpdatePinDisabledAsync(userNumber, isDisabled, pinTimeDuration);
        }

        /// <summary>
        /// Each flag is nullable and forwarded exactly as given.
        /// </summary>
        public async Task<bool> SetSecurityFlagsAsync(string userNumber, bool? stealthWipeout, bool? isReversePinEnabled, bool? isDecoyPinEnabled)
            => await userRepo.SetSecurityFlagsAsync(userNumber, stealthWipeout, isReversePinEnabled, isDecoyPinEnabled);

        public async Task<Repository.UserRepository.UpdateResult> UpdateWrongPinTimeAsync(string userNumber, string time)
        {
            return await userRepo.UpdateWrongPinTimeAsync(userNumber, time);
        }

        public async Task<Repository.UserRepository.UpdateResult> UpdateWrongPinCountAsync(string userNumber, int wrongCount)
        {
            return await userRepo.UpdateWrongPinCountAsync(userNumber, wrongCount);
        }

        public async Task UpdateScreenLockStatusAsync(string userNumber, bool isDisabled)
        {
            await userRepo.UpdateScreenLockStatusAsync(userNumber, isDisabled);
        }

        public async Task<bool> UpdateUdidInUserTableAsync(string newUdid)
        {
            return await userRepo.UpdateUdidAsync(newUdid);
        }

        /// <summary>
        /// sourceJson is optional and forwarded alongside the user; a null result comes straight
        /// from the repository.
        /// </summary>
        public async Task<UserDto?> UpdateMyUserAsync(User updatedUser, JsonElement? sourceJson = null)
            => await userRepo.UpdateUserAsync(updatedUser, sourceJson);

    }
}
