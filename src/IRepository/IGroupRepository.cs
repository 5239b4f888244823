/*
 * Contract for group keys: save a list, read all of them or those of one group, and delete either
 * by group id or by a created value.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IGroupRepository
	{
		Task SaveGroupKeysAsync(List<GroupKey> groupKeys);
		Task<List<GroupKey>> GetGroupKeysAsync();
		Task<List<GroupKey>?> GetGroupKeysByGroupIdAsync(string groupId);
		Task DeleteGroupKeyByCreatedAsync(string created);
		Task DeleteGroupKeysByGroupIdAsync(string groupId);
	}
}
