namespace MelbeRix.Models;

/// <summary>
/// 數值設定請求模型
/// </summary>
public class ValueRequest
{
    /// <summary>
    /// 控制數值
    /// </summary>
    public required int Value { get; set; }
}
