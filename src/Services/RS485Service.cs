using System.IO.Ports;

namespace MelbeRix.Services;

/// <summary>
/// RS485 通訊服務實作
/// </summary>
public class RS485Service : IRS485Service, IDisposable
{
    private SerialPort? _serialPort;
    private readonly object _lock = new();

    /// <summary>
    /// 是否已連接到串口
    /// </summary>
    public bool IsConnected => _serialPort?.IsOpen == true;

    /// <summary>
    /// 連接到串口
    /// </summary>
    public bool Connect(string portName = "/dev/cu.usbserial-AB0LDI12", int baudRate = 9600)
    {
        lock (_lock)
        {
            try
            {
                if (_serialPort?.IsOpen == true)
                {
                    _serialPort.Close();
                }

                _serialPort?.Dispose();

                _serialPort = new SerialPort
                {
                    PortName = portName,
                    BaudRate = baudRate,
                    DataBits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadTimeout = 1000,
                    WriteTimeout = 1000
                };

                _serialPort.Open();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to connect to {portName}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// 斷開串口連接
    /// </summary>
    public void Disconnect()
    {
        lock (_lock)
        {
            if (_serialPort?.IsOpen == true)
            {
                _serialPort.Close();
            }
            _serialPort?.Dispose();
            _serialPort = null;
        }
    }

    /// <summary>
    /// 獲取可用的串口列表
    /// </summary>
    public string[] GetAvailablePorts()
    {
        return SerialPort.GetPortNames();
    }

    /// <summary>
    /// 發送指令到設備
    /// </summary>
    public byte[] SendCommand(byte[] command, int timeoutMs = 1000)
    {
        lock (_lock)
        {
            if (_serialPort?.IsOpen != true)
            {
                throw new InvalidOperationException("Serial port is not connected");
            }

            try
            {
                // 發送指令
                _serialPort.Write(command, 0, command.Length);

                // 等待回應
                _serialPort.ReadTimeout = timeoutMs;
                var response = new List<byte>();

                try
                {
                    // 簡單的回應讀取 (實際應用可能需要更複雜的協議處理)
                    while (_serialPort.BytesToRead > 0)
                    {
                        response.Add((byte)_serialPort.ReadByte());
                    }
                }
                catch (TimeoutException)
                {
                    // 超時是正常的，可能設備沒有回應或回應已收到
                }

                return response.ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending command: {ex.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// 獲取設備狀態
    /// </summary>
    public object GetStatus()
    {
        lock (_lock)
        {
            return new
            {
                isConnected = IsConnected,
                portName = _serialPort?.PortName ?? "Not connected",
                baudRate = _serialPort?.BaudRate ?? 0,
                availablePorts = GetAvailablePorts()
            };
        }
    }

    /// <summary>
    /// 釋放資源
    /// </summary>
    public void Dispose()
    {
        Disconnect();
    }
}
