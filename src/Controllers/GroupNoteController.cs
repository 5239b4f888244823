/*
 * Forwards group-note lists to the injected repository for saving. A null repository is rejected
 * at construction, and a null or empty list skips the call entirely.
 */
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class GroupNoteController
    {
        private readonly IGroupNotesRepository groupNotesRepo;

        public GroupNoteController(IGroupNotesRepository groupNotesRepo)
        {
            this.groupNotesRepo = groupNotesRepo ?? throw new ArgumentNullException(nameof(groupNotesRepo));
        }

        public async Task SaveGroupNotesToSQLiteAsync(List<GroupNote> groupNotes)
        {
            if (groupNotes == null || groupNotes.Count == 0) return;
            await groupNotesRepo.SaveGroupNotesToSQLiteAsync(groupNotes);
        }  
    }    
}
