/*
 * Maps group delivery-report JSON onto flat string rows, one per recipient, and pulls id lists out
 * of a payload. Both static readers are lenient: a wrong top-level kind yields an empty list
 * instead of an exception, and array elements of an unexpected kind are skipped.
 */
using System.Text.Json;
using BrameNex.Helper.Scan;

namespace BrameNex.Helper.DTO;

/// <summary>
/// One row of a group message-delivery report (one recipient).
/// </summary>
public class MessageDeliveryReportDto
{
    public string? key { get; set; }
    public string? messageId { get; set; }
    public string? chatId { get; set; }
    public string? userNumber { get; set; }
    public string? status { get; set; }
    public string? dateAdded { get; set; }

    /// <summary>
    /// All rows of a JSON object array; non-object elements are skipped.
    /// </summary>
    public static List<MessageDeliveryReportDto> FromJsonArray(JsonElement array)
    {
        List<MessageDeliveryReportDto> list = new List<MessageDeliveryReportDto>();
        // Checked first because EnumerateArray throws InvalidOperationException on anything but an
        // array.
        if (array.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (JsonElement element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Each column is read by name through JsonHelper.GetString; any other properties of
            // the object are ignored.
            list.Add(new MessageDeliveryReportDto
            {
                key = JsonHelper.GetString(element, "key"),
                messageId = JsonHelper.GetString(element, "messageId"),
                chatId = JsonHelper.GetString(element, "chatId"),
                userNumber = JsonHelper.GetString(element, "userNumber"),
                status = JsonHelper.GetString(element, "status"),
                dateAdded = JsonHelper.GetString(element, "dateAdded"),
            });
        }

        return list;
    }

    /// <summary>
    /// Reads an array of string or number ids. Missing/invalid → empty list.
    /// </summary>
    public static List<string> ReadIds(JsonElement data, string property)
    {
        List<string> ids = new List<string>();
        // The object check comes first because TryGetProperty throws on a non-object element, and
        // the short-circuit stops before that call runs.
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty(property, out JsonElement arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return ids;
        }

        foreach (JsonElement e in arr.EnumerateArray())
        {
            // Numbers keep their raw JSON text, so 42 becomes "42" and 1.50 stays "1.50";
            // booleans, nulls, objects and nested arrays give null.
            string? id = e.ValueKind switch
            {
                JsonValueKind.String => e.GetString(),
                JsonValueKind.Number => e.GetRawText(),
                _ => null,
            };
            // Nulls and empty strings are dropped, while duplicates and order are kept, so ["a",
            // "", 7, "a"] yields a, 7, a.
            if (!string.IsNullOrEmpty(id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }
}
