/*
 * Guards group-key storage calls before passing them to the injected repository. Null or empty
 * inputs return early without touching it, and null list results are replaced with empty lists, so
 * the two getters never hand null to callers.
 */
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class GroupController
    {
        private readonly IGroupRepository _groupRepo;

        public GroupController(IGroupRepository groupRepo)
        {
            // A null repository fails at construction rather than at first use.
            _groupRepo = groupRepo ?? throw new ArgumentNullException(nameof(groupRepo));
        }

        public async Task SaveGroupKeysAsync(List<GroupKey> groupKeys)
        {
            // Null and empty lists are skipped, so the repository never receives an empty batch.
            if (groupKeys == null || groupKeys.Count == 0) return; 
            await _groupRepo.SaveGroupKeysAsync(groupKeys);
        }

        public async Task<List<GroupKey>> GetGroupKeysAsync()
        {
            return await _groupRepo.GetGroupKeysAsync() ?? new List<GroupKey>();
        }

        public async Task<List<GroupKey>> GetGroupKeysByGroupIdAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId)) return new List<GroupKey>();
            return await _groupRepo.GetGroupKeysByGroupIdAsync(groupId) ?? new List<GroupKey>();
        }

        public async Task DeleteGroupKeyByCreatedAsync(string created)
        {
            if (string.IsNullOrEmpty(created)) return; 
            await _groupRepo.DeleteGroupKeyByCreatedAsync(created);
        }

        public async Task DeleteGroupKeysByGroupIdAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId)) return; 
            await _groupRepo.DeleteGroupKeysByGroupIdAsync(groupId);
        }
    }

}
