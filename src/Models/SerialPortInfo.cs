namespace MelbeRix.Models;

/// <summary>
/// 串口資訊模型
/// </summary>
public class SerialPortInfo
{
    /// <summary>
    /// 串口設備路徑
    /// </summary>
    public required string Device { get; set; }
    
    /// <summary>
    /// 串口描述
    /// </summary>
    public required string Description { get; set; }
}
