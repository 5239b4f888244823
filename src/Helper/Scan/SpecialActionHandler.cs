/*
 * Serves the bubble message actions by passing the id, convoId and created fields of the payload
 * to MessageController. HandleAsync picks the method by exact action name, accepting both casings
 * of the timer action. Any other name throws NotSupportedException.
 */
using System.Text.Json;
using BrameNex.Controllers;

namespace BrameNex.Helper.Scan;

/// <summary>
/// Handles bubble message expiry and bubble message timer actions.
/// </summary>
public class SpecialActionHandler : BaseActionHandler, IActionHandler
{
    /// <summary>
    /// Action names passed to the base constructor. The timer action appears in two casings,
    /// matching the two cases in HandleAsync.
    /// </summary>
    private static readonly string[] Actions = new[]
    {
        "HandleBubbleMessageExpire", "StartBubbleMessageTimer", "startBubbleMessageTimer"
    };

    private readonly MessageController _messages;

    public SpecialActionHandler(MessageController messages) : base(Actions)
    {
        _messages = messages;
    }

    public async Task<object?> HandleAsync(string action, JsonElement data, string callbackId)
    {
        return action switch
        {
            "HandleBubbleMessageExpire" => await HandleBubbleExpireAsync(data),

            "StartBubbleMessageTimer" or "startBubbleMessageTimer"
                => await StartBubbleTimerAsync(data),

            _ => throw new NotSupportedException($"Action {action} not supported")
        };
    }

    private async Task<object?> HandleBubbleExpireAsync(JsonElement data)
    {
        var id = GetString(data, "id", "");
        var convoId = GetString(data, "convoId", "");
        await _messages.HandleBubbleMessageExpireAsync(id, convoId);
        // Requests a database checkpoint once the expiry completes. The result is true whenever
        // the controller call returns without throwing.
        CreateDbTables.RequestCheckpointAfterDelete();
        return true;
    }

    private async Task<object?> StartBubbleTimerAsync(JsonElement data)
    {
        var id = GetString(data, "id", "");
        var convoId = GetString(data, "convoId", "");
        var created = GetString(data, "created", "");
        return await _messages.StartBubbleMessageTimerAsync(id, convoId, created);
    }
}
