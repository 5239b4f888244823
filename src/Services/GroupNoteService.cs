/*
 * Converts a JSON array of group notes into GroupNote objects, reading id, groupId and content
 * through JsonHelper.GetValue. A non-array input gives an empty list, and items that are not
 * objects are skipped, so three entries of which one is a string yield two notes; null text
 * results become empty strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrameNex.Helper.Scan;
using BrameNex.Model;

namespace BrameNex.Services
{
    public class GroupNoteService
    {
        public List<GroupNote> ParseGroupNotes(JsonElement groupNotesElement)
        {
            var groupNotes = new List<GroupNote>();

            if (groupNotesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in groupNotesElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;

                    groupNotes.Add(new GroupNote
                    {
                        Id = JsonHelper.GetValue<int>(item, "id"),
                        GroupId = JsonHelper.GetValue<string>(item, "groupId") ?? string.Empty,
                        Content = JsonHelper.GetValue<string>(item, "content") ?? string.Empty
                    });
                }
            }

            return groupNotes;
        }
    }
}
