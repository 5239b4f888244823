/*
 * Runs front-end actions through the ActionDispatcher and sends each result back.
 * DispatchSafelyAsync catches dispatch exceptions and turns them into an error object or null, so
 * action callers never see them; table saves are passed on without that guard. A result goes out
 * through the BrameNex set by SetBrameNex, or as JavaScript call text handed to a caller-supplied
 * executor, while QueryAsync simply returns it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameNex.Helper.Scan;

public class Scan
{
    private BrameNex? _brameNex;

    private readonly ActionDispatcher _dispatcher;

    public Scan(ActionDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void SetBrameNex(BrameNex desktop)
    {
        _brameNex = desktop;
    }

    // ====================== STORAGE HANDLERS ======================

    public async Task HandleTableSaveAsync(string tableName, JsonElement data)
    {
        await _dispatcher.DispatchTableSaveAsync(tableName, data);
    }

    // ====================== ACTION HANDLERS ======================

    public async Task HandleActionAsync(string action, JsonElement data)
    {
        var callbackId = ExtractCallbackId(data);
        var result = await DispatchSafelyAsync(action, data);

        // With no BrameNex set, the action still runs but no response is sent.
        if (_brameNex != null)
        {
            await _brameNex.SendResponseAsync(result, callbackId, action);
        }
    }

    /// <summary>
    /// Builds a call script instead of using BrameNex and passes it to scriptExecutor. When neither
    /// the callback id nor the action is a valid identifier, the script is empty and nothing runs.
    /// </summary>
    public async Task HandleActionAsync(string action, JsonElement data, Func<string, Task> scriptExecutor)
    {
        var callbackId = ExtractCallbackId(data);
        var result = await DispatchSafelyAsync(action, data);

        var script = BuildScript(action, callbackId, result);
        if (!string.IsNullOrEmpty(script))
        {
            await scriptExecutor(script);
        }
    }

    public Task<object?> QueryAsync(string action, JsonElement data)
    {
        return DispatchSafelyAsync(action, data);
    }

    private async Task<object?> DispatchSafelyAsync(string action, JsonElement data)
    {
        try
        {
            return await _dispatcher.DispatchActionAsync(action, data);
        }
        catch (Exception ex)
        {
            return BuildErrorResult(action, ex);
        }
    }

    private static object? BuildErrorResult(string action, Exception ex)
    {
        // Only getMyUser reports the failure, with Success false; every other action gets a null
        // result.
        if (string.Equals(action, "getMyUser", StringComparison.OrdinalIgnoreCase))
        {
            return new { Success = false, action, error = ex.Message };
        }
        return null;
    }

    private static readonly Regex _jsIdentifierRegex = new("^[a-zA-Z_$][a-zA-Z0-9_$]*$", RegexOptions.Compiled);

    /// <summary>
    /// Uses the callback id as the function name and falls back to the action name; each must match
    /// the anchored identifier pattern in full. callbackId "cb_7" with result {"ok":true} gives
    /// cb_7({"ok":true});, while "7cb" fails the pattern, so the action name is used. A null result
    /// serializes as null.
    /// </summary>
    internal static string BuildScript(string action, string callbackId, object? result)
    {
        var resultJson = JsonSerializer.Serialize(result);
        string? target = null;
        if (!string.IsNullOrWhiteSpace(callbackId) && _jsIdentifierRegex.IsMatch(callbackId))
        {
            target = callbackId;
        }
        else if (!string.IsNullOrWhiteSpace(action) && _jsIdentifierRegex.IsMatch(action))
        {
            target = action;
        }
        if (target == null) return string.Empty;
        return $"{target}({resultJson});";
    }

    private static string ExtractCallbackId(JsonElement data) => ActionDispatcher.ExtractCallbackId(data);
}
