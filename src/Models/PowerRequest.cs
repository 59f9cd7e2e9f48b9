namespace MelbeRix.Models;

/// <summary>
/// 電源控制請求模型
/// </summary>
public class PowerRequest
{
    /// <summary>
    /// 電源狀態 (ON 或 OFF)
    /// </summary>
    public required string State { get; set; }
}
