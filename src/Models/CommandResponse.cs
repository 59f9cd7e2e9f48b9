namespace MelbeRix.Models;

/// <summary>
/// 指令執行回應模型
/// </summary>
public class CommandResponse
{
    /// <summary>
    /// 執行結果
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// 結果訊息
    /// </summary>
    public required string Message { get; set; }
    
    /// <summary>
    /// 附加資料
    /// </summary>
    public object? Data { get; set; }
}
