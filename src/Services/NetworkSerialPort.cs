/*
 * Wraps a TcpClient and its NetworkStream behind a small SerialPort-like surface, so RS485Service
 * can drive a ser2net bridge the same way it drives a local port. Open must run before Read or
 * Write, which otherwise throw, and Close resets both fields so Open can be called again.
 */
using System.Net.Sockets;

namespace MelbeRix.Services;

/// <summary>
/// 網路串口類別 - 模擬 SerialPort API 但使用 NetworkStream
/// 透過 ser2net 連接到遠端 RS485 裝置
/// </summary>
public class NetworkSerialPort : IDisposable
{
    private TcpClient? _tcpClient;
    private NetworkStream? _networkStream;
    private readonly string _host;
    private readonly int _port;

    public NetworkSerialPort(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>
    /// 是否已連接
    /// </summary>
    public bool IsOpen => _tcpClient?.Connected == true && _networkStream != null;

    /// <summary>
    /// 開啟連接
    /// </summary>
    public void Open()
    {
        _tcpClient = new TcpClient();
        // Connect blocks until the TCP handshake succeeds or fails, and a failure throws out of
        // Open with _networkStream still null.
        _tcpClient.Connect(_host, _port);
        _networkStream = _tcpClient.GetStream();
    }

    /// <summary>
    /// 關閉連接
    /// </summary>
    public void Close()
    {
        // The stream is closed before the client, and both fields are nulled so IsOpen reads false
        // afterwards.
        _networkStream?.Close();
        _tcpClient?.Close();
        _networkStream = null;
        _tcpClient = null;
    }

    /// <summary>
    /// 寫入資料
    /// </summary>
    public void Write(byte[] buffer, int offset, int count)
    {
        if (_networkStream == null || !IsOpen)
        {
            throw new InvalidOperationException("Connection is not open");
        }
        
        _networkStream.Write(buffer, offset, count);
        _networkStream.Flush();
    }

    /// <summary>
    /// 讀取資料
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        if (_networkStream == null || !IsOpen)
        {
            throw new InvalidOperationException("Connection is not open");
        }
        
        // This read blocks until at least one byte arrives and may return fewer than count, or 0
        // once the remote side has closed. Callers check BytesToRead first, which is only 1 or 0
        // as a flag for pending data, not a count.
        return _networkStream.Read(buffer, offset, count);
    }

    /// <summary>
    /// 可讀取的資料大小
    /// </summary>
    public int BytesToRead => _networkStream?.DataAvailable == true ? 1 : 0;

    /// <summary>
    /// 釋放資源
    /// </summary>
    public void Dispose()
    {
        Close();
    }
}
