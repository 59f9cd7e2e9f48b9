/*
 * Writes log lines to the console with the level in upper case, plus the details object serialized
 * as JSON on a second line when one is given; the level methods only fix the level string.
 */
namespace MelbeRix.Services;

/// <summary>
/// 系統日誌記錄實作
/// </summary>
public class SystemLogger : ISystemLogger
{
    public async Task LogAsync(string level, string message, object? details = null)
    {
        // 寫入 Console (實際應用可能需要檔案或資料庫記錄)
        Console.WriteLine($"[{level.ToUpper()}] {message}");
        
        if (details != null)
        {
            Console.WriteLine($"  Details: {System.Text.Json.JsonSerializer.Serialize(details)}");
        }

        // Nothing before this point waits, so the returned task is already complete when LogAsync
        // returns.
        await Task.CompletedTask;
    }

    public Task LogInfoAsync(string message, object? details = null)
    {
        return LogAsync("info", message, details);
    }

    public Task LogWarningAsync(string message, object? details = null)
    {
        return LogAsync("warning", message, details);
    }

    public Task LogErrorAsync(string message, object? details = null)
    {
        return LogAsync("error", message, details);
    }

    public Task LogCriticalAsync(string message, object? details = null)
    {
        return LogAsync("critical", message, details);
    }
}
