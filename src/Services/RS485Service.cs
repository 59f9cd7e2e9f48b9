/*
 * Owns the single device link, either a local SerialPort or a NetworkSerialPort to ser2net, and
 * lets callers open it, send a frame and read back one reply frame. After a successful Connect
 * only one of the two port fields is set, and each send or read branch checks the network port
 * first. Connection changes and exchanges run under _lock, so concurrent requests take turns and
 * one request's reply is not read by another.
 */
using System.IO.Ports;

namespace MelbeRix.Services;

/// <summary>
/// RS485 通訊服務實作
/// </summary>
public class RS485Service : IRS485Service, IDisposable
{
    private SerialPort? _serialPort;
    private NetworkSerialPort? _networkPort;
    private string? _networkPortName;
    /// <summary>
    /// Monitor locks are reentrant, which lets Connect call Disconnect while already holding this
    /// lock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// HLP 回應框長度 (位元組)
    /// </summary>
    private const int ResponseLength = 9;

    /// <summary>
    /// 是否已連接到串口
    /// </summary>
    public bool IsConnected => _serialPort?.IsOpen == true || _networkPort?.IsOpen == true;

    /// <summary>
    /// 連接到串口；埠名含 "ser2net" (如 ser2net://HOST:PORT) 時經 TCP 連接遠端 ser2net
    /// </summary>
    public bool Connect(string portName = "/dev/cu.usbserial-AB0LDI12", int baudRate = 9600)
    {
        lock (_lock)
        {
            try
            {
                // Any earlier link is closed first, so a reconnect never leaves two ports open.
                Disconnect();

                if (portName.Contains("ser2net"))
                {
                    // The name must parse as an absolute URI; otherwise Uri throws, and the catch
                    // below turns that into a false return.
                    var uri = new Uri(portName);
                    _networkPortName = portName;
                    _networkPort = new NetworkSerialPort(uri.Host, uri.Port);
                    _networkPort.Open();
                    return true;
                }

                // The port uses 8 data bits, no parity, one stop bit and one-second timeouts; only
                // the baud rate can be chosen.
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
            _networkPort?.Dispose();
            _networkPort = null;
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
            if (!IsConnected)
            {
                // This is thrown outside the try, so it is not logged here; the controllers turn
                // it into a 500 reply.
                throw new InvalidOperationException("Serial port is not connected");
            }

            try
            {
                // 發送指令
                if (_networkPort != null)
                {
                    _networkPort.Write(command, 0, command.Length);
                }
                else
                {
                    _serialPort!.Write(command, 0, command.Length);
                }

                // 等待回應：最多 timeoutMs 毫秒，收齊一個回應框即返回 (回應可能分段到達)
                var response = new List<byte>();
                var buffer = new byte[ResponseLength];
                var deadline = Environment.TickCount64 + timeoutMs;

                // The loop runs until one 9-byte frame is collected or the deadline passes, so a
                // short reply returns whatever arrived, possibly nothing.
                while (response.Count < ResponseLength && Environment.TickCount64 < deadline)
                {
                    // The deadline is checked only between reads; Thread.Sleep(1) keeps the loop
                    // from spinning while nothing is pending.
                    if ((_networkPort?.BytesToRead ?? _serialPort!.BytesToRead) == 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    // Asking only for the missing bytes keeps the read inside one frame: if 4
                    // bytes arrived first, the next read asks for 5, and any further bytes are
                    // left unread.
                    var count = ResponseLength - response.Count;
                    var read = _networkPort?.Read(buffer, 0, count) ?? _serialPort!.Read(buffer, 0, count);
                    response.AddRange(buffer.Take(read));
                }

                // 設備沒有回應時回傳空陣列
                return response.ToArray();
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so the caller still sees the failure.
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
                portName = _networkPort != null ? _networkPortName : _serialPort?.PortName ?? "Not connected",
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
