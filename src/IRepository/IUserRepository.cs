/*
 * Contract for the local user record: reads it as UserDto or as the User entity, saves and adds
 * users, and updates single fields such as the auth token, PIN settings, security flags, UDID and
 * screen-lock status, mostly keyed by user number.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrameNex.Helper.DTO;
using BrameNex.Model;
using BrameNex.Repository;

namespace BrameNex.IRepository
{
	public interface IUserRepository
	{
		Task<UserDto?> GetUserAsync();
		Task<User?> GetUserEntityAsync();
		Task<bool> InvalidateAuthTokenFreshnessAsync();
		Task<User?> GetByUserNumberAsync(string userNumber);
		Task<bool> SaveUsersAsync(List<User> users);
		Task<bool> AddAsync(User user);
		Task<object> UpdateAuthTokenAsync(string userNumber, string createdToken);
		Task<bool> UpdatePinDisabledAsync(string userNumber, bool isDisabled, string pinTimeDuration);
		Task<bool> SetSecurityFlagsAsync(string userNumber, bool? stealthWipeout, bool? isReversePinEnabled, bool? isDecoyPinEnabled);
		/// <summary>
		/// These two PIN updates return the UpdateResult type nested in UserRepository, which is
		/// why this interface imports BrameNex.Repository.
		/// </summary>
		Task<UserRepository.UpdateResult> UpdateWrongPinTimeAsync(string userNumber, string time);
		Task<UserRepository.UpdateResult> UpdateWrongPinCountAsync(string userNumber, int wrongCount);
		Task<bool> UpdateUdidAsync(string newUdid);
		Task<bool> UpdateScreenLockStatusAsync(string userNumber, bool isScreenLocked);
		Task<UserDto?> UpdateUserAsync(User updatedUser, JsonElement? sourceJson = null);
		Task<bool> ResetDeviceLocalStateOnNewLoginAsync();
		Task<bool> DeleteAsync(int userId);
	}
}
