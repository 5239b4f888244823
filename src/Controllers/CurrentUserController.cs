/*
 * Hands current-user saving and lookup straight to the injected repository. Neither method adds
 * checks, so null lists and repository exceptions reach the caller unchanged.
 */
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class CurrentUserController
    {

        private ICurrentUserRepository currentUserRepository;

        public CurrentUserController(ICurrentUserRepository currentUserRepository) 
        {
         this.currentUserRepository = currentUserRepository;
        }

        public async Task SaveConversationToSQLiteAsync(List<CurrentUsers> currentUsers)
        {
            await currentUserRepository.SaveCurrentUserToSQLiteAsync(currentUsers);
        }

        /// <summary>
        /// Returns the repository's string exactly as given, with no caching or parsing here.
        /// </summary>
        public async Task<string> GetCurrentUser()
        {
            return await currentUserRepository.GetCurrentUserAsync();
        }

    }
}
