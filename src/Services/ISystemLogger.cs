namespace MelbeRix.Services;

/// <summary>
/// 系統日誌記錄介面
/// </summary>
public interface ISystemLogger
{
    /// <summary>
    /// 依指定等級記錄日誌
    /// </summary>
    Task LogAsync(string level, string message, object? details = null);

    /// <summary>
    /// 記錄一般資訊
    /// </summary>
    Task LogInfoAsync(string message, object? details = null);

    /// <summary>
    /// 記錄警告
    /// </summary>
    Task LogWarningAsync(string message, object? details = null);

    /// <summary>
    /// 記錄錯誤
    /// </summary>
    Task LogErrorAsync(string message, object? details = null);

    /// <summary>
    /// 記錄嚴重錯誤
    /// </summary>
    Task LogCriticalAsync(string message, object? details = null);
}
