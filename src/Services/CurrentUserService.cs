/*
 * Reads the current-user list: each element of a JSON array becomes one CurrentUsers entry, read
 * by JsonHelper.GetValue<string> under the CurrentUserName key, and input that is not an array
 * yields an empty list.
 */
using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class CurrentUserService
    {
        public List<CurrentUsers> ParseCurrentUsers(JsonElement currentUsersElement)
        {
            var list = new List<CurrentUsers>();
            if (currentUsersElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in currentUsersElement.EnumerateArray())
                {
                    list.Add(new CurrentUsers
                    {
                        CurrentUserValue = JsonHelper.GetValue<string>(item, "CurrentUserName")
                    });
                }
            }
            return list;
        }
    }
}
