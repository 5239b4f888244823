/*
 * Times every Entity Framework Core command that finishes. The three sync and three async executed
 * callbacks, for readers, scalars and non-queries, pass the SQL text and EF's reported duration to
 * Log. Each then returns what the base implementation returns, so the result is left as it was.
 * Log pairs the rounded milliseconds with a one-line, shortened copy of the SQL from Truncate.
 * Failed commands skip Log and go straight to the base handlers.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BrameNex.Services;

namespace BrameNex.Helper.Others;

public class DbQueryInterceptor(ILogService logger) : DbCommandInterceptor
{
    private const int WarnThresholdMs = 100;
    private const int ErrorThresholdMs = 500;

    public override DbDataReader ReaderExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result)
    {
        Log(command.CommandText, eventData.Duration.TotalMilliseconds);
        return base.ReaderExecuted(command, eventData, result);
    }

    public override object? ScalarExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result)
    {
        Log(command.CommandText, eventData.Duration.TotalMilliseconds);
        return base.ScalarExecuted(command, eventData, result);
    }

    public override int NonQueryExecuted(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result)
    {
        Log(command.CommandText, eventData.Duration.TotalMilliseconds);
        return base.NonQueryExecuted(command, eventData, result);
    }

    /// <summary>
    /// The async overrides call Log synchronously before returning the base ValueTask. Nothing is
    /// awaited, and the cancellation token is only passed along.
    /// </summary>
    public override ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        DbDataReader result, System.Threading.CancellationToken cancellationToken = default)
    {
        Log(command.CommandText, eventData.Duration.TotalMilliseconds);
        return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
    }

    public override ValueTask<object?> ScalarExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        object? result, System.Threading.CancellationToken cancellationToken = default)
    {
        Log(command.CommandText, eventData.Duration.TotalMilliseconds);
        return base.ScalarExecutedAsync(command, eventData, result, cancellationToken);
    }

    public override ValueTask<int> NonQueryExecutedAsync(
        DbCommand command,
        CommandExecutedEventData eventData,
        int result, System.Threading.CancellationToken cancellationToken = default)
    {
        Log(command.CommandText, eventData.Duration.TotalMilliseconds);
        return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
    }

    public override void CommandFailed(
        DbCommand command,
        CommandErrorEventData eventData)
    {
        base.CommandFailed(command, eventData);
    }

    public override Task CommandFailedAsync(
        DbCommand command,
        CommandErrorEventData eventData, System.Threading.CancellationToken cancellationToken = default)
    {
        return base.CommandFailedAsync(command, eventData, cancellationToken);
    }

    /// <summary>
    /// The F0 format rounds to whole milliseconds, so a duration of 12.6 becomes "13ms" in the
    /// built line.
    /// </summary>
    private void Log(string sql, double ms)
    {
        _ = $"[DB] {ms:F0}ms | {Truncate(sql)}";
    }

    /// <summary>
    /// Null, empty or whitespace-only SQL yields an empty string. Otherwise the text is trimmed
    /// first and each remaining \n or \r becomes a space, so an inner \r\n pair turns into two
    /// spaces. Text over 120 characters is cut to its first 120 plus "...", so a 300-character
    /// query becomes 123 characters, while exactly 120 is kept whole.
    /// </summary>
    private static string Truncate(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return string.Empty;
        }
        
        sql = sql.Trim().Replace('\n', ' ').Replace('\r', ' ');
        return sql.Length <= 120 ? sql : sql[..120] + "...";
    }
}
