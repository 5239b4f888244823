/*
 * Reads a JSON array of group key records into GroupKey objects. Input that is not an array gives
 * an empty list, and items that are not objects or whose created value is null or empty are
 * dropped, so [{"created":"x"},{"groupId":"g"}] yields one key. GroupId and SecretKey fall back to
 * empty strings when JsonHelper.GetValue returns null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrameNex.Helper.Scan;
using BrameNex.Model;

namespace BrameNex.Services
{
    public class GroupService
    {

        public List<GroupKey> ParseGroupKeys(JsonElement element)
        {
            var result = new List<GroupKey>();

            if (element.ValueKind != JsonValueKind.Array)
                return result;

            foreach (var item in element.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;

                var created = JsonHelper.GetValue<string>(item, "created") ?? string.Empty;

                // Skip keys without a creation date
                if (string.IsNullOrEmpty(created))
                    continue;

                result.Add(new GroupKey
                {
                    Created = created,
                    GroupId = JsonHelper.GetValue<string>(item, "groupId") ?? string.Empty,
                    SecretKey = JsonHelper.GetValue<string>(item, "secretKey") ?? string.Empty
                });
            }

            return result;
        }
    }
}
