namespace MelbeRix.Models;

/// <summary>
/// 批次參數設定請求模型
/// </summary>
public class BatchParameterRequest
{
    /// <summary>
    /// 參數設定列表
    /// </summary>
    public required List<ParameterValue> Parameters { get; set; }
}

/// <summary>
/// 參數值模型
/// </summary>
public class ParameterValue
{
    /// <summary>
    /// 參數 ID
    /// </summary>
    public required int ParameterId { get; set; }
    
    /// <summary>
    /// 參數數值
    /// </summary>
    public required int Value { get; set; }
}
