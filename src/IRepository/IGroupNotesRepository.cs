/*
 * Write-only contract that stores a list of GroupNote entities; it offers no read method.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IGroupNotesRepository
	{
		Task SaveGroupNotesToSQLiteAsync(List<GroupNote> groupNotes);
	}
}
