namespace MelbeRix.Services;

/// <summary>
/// RS485 通訊服務介面
/// </summary>
public interface IRS485Service
{
    /// <summary>
    /// 是否已連接到串口
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// 連接到串口
    /// </summary>
    bool Connect(string portName = "/dev/cu.usbserial-AB0LDI12", int baudRate = 9600);

    /// <summary>
    /// 斷開串口連接
    /// </summary>
    void Disconnect();

    /// <summary>
    /// 獲取可用的串口列表
    /// </summary>
    string[] GetAvailablePorts();

    /// <summary>
    /// 發送指令到設備
    /// </summary>
    byte[] SendCommand(byte[] command, int timeoutMs = 1000);

    /// <summary>
    /// 獲取設備狀態
    /// </summary>
    object GetStatus();
}
