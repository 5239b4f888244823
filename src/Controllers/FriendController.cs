/*
 * Fronts every friend operation with one injected repository, awaiting each call and returning its
 * result unchanged. The calls cover saving lists, reading friends or contacts as DTOs, renaming,
 * blocking, unblocking, patching from JSON and deleting by user number. No argument is checked
 * here, so nulls and exceptions pass straight through to or from the repository.
 */
using System.Text.Json;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class FriendController
    {

        private IFriendRepository friendsRepo;

        public FriendController(IFriendRepository friendsRepo)
        {
            this.friendsRepo = friendsRepo;
        }

        /// <summary>
        /// Two save paths exist: this one returns nothing, while SaveFriendsToDB reports a bool
        /// from its own repository method.
        /// </summary>
        public async Task SaveFriendsToSQLiteAsync(List<Friend> friends)
        {
            await friendsRepo.SaveFriendsToSQLiteAsync(friends);
        }

        /// <summary>
        /// Returns every friend the repository yields; no filtering happens here.
        /// </summary>
        public async Task<IEnumerable<FriendDto>> GetFriend()
        {
            return await friendsRepo.GetFriends();
        }

        public async Task<FriendDto> GetFriendsByUserNumber(string userNumber)
        {
            return await friendsRepo.GetFriendsByUserNumber(userNumber);
        }

        public async Task<bool> SaveFriendsToDB(List<Friend> friends)
        {
            return await friendsRepo.SaveFriendsToDB(friends);
        }

        public async Task<IEnumerable<FriendDto>> GetContactsAsync(string currentUser)
        {
            return await friendsRepo.GetContactsAsync(currentUser);
        }

        public async Task<bool> UpdateFriendInDbAsync(string userNumber, string newUserName)
        {
            return await friendsRepo.UpdateFriendInDbAsync(userNumber, newUserName);
        }

        public async Task<bool> UpdateFriendStatusToBlockAsync(string userNumber)
        {
            return await friendsRepo.UpdateFriendStatusToBlockAsync(userNumber);
        }

        public async Task<bool> UpdateFriendStatusToUnblockAsync(string userNumber)
        {
            return await friendsRepo.UpdateFriendStatusToUnblockAsync(userNumber);
        }

        /// <summary>
        /// details is a raw JsonElement passed through unparsed, and the int returned comes from
        /// the repository as is.
        /// </summary>
        public async Task<int> UpdateFriendByUserNumberAsync(string userNumber, JsonElement details)
        {
            return await friendsRepo.UpdateFriendByUserNumberAsync(userNumber, details);
        }

        public async Task<bool> DeleteFriendByUserNumberAsync(string userNumber)
        {
            return await friendsRepo.DeleteFriendByUserNumberAsync(userNumber);
        }

    }
}
