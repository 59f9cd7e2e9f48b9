// 替身 (stand-in)：代替 ser2net 伺服器後方的 RS485 HLP 設備，供沒有實體設備時開發與測試。
// 在 127.0.0.1 的 TCP 埠上接收 9 位元組 HLP 指令框，保存各參數的數值並以同格式的回應框作答。
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace HlpDevice;

/// <summary>
/// HLP 設備替身
/// </summary>
public class DeviceStub
{
    private const int FrameLength = 9;
    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<int, int> _values = new();

    public DeviceStub(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>
    /// 實際監聽的埠 (建構時給 0 則由系統選擇)
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// 啟動方式：dotnet run --project stubs/HlpDevice [PORT]，預設埠 2001
    /// </summary>
    public static async Task Main(string[] args)
    {
        var stub = new DeviceStub(args.Length > 0 ? int.Parse(args[0]) : 2001);
        stub.Start();
        Console.WriteLine($"HLP 設備替身監聽 127.0.0.1:{stub.Port}");
        await Task.Delay(Timeout.Infinite);
    }

    /// <summary>
    /// 開始接受連線
    /// </summary>
    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var frame = new byte[FrameLength];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(frame);
                    var reply = Answer(frame);
                    if (reply != null)
                    {
                        await stream.WriteAsync(reply);
                    }
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException)
            {
                // 連線已關閉
            }
        }
    }

    /// <summary>
    /// 處理一個指令框：0x01 設定並回傳數值，其他指令回傳該參數保存的數值
    /// </summary>
    private byte[]? Answer(byte[] frame)
    {
        if (frame[0] != 0x55 || frame[1] != 0xAA)
        {
            return null;
        }

        int parameterId = frame[3];
        if (frame[2] == 0x01)
        {
            _values[parameterId] = (frame[4] << 24) | (frame[5] << 16) | (frame[6] << 8) | frame[7];
        }

        var value = _values.GetValueOrDefault(parameterId);
        var reply = new byte[]
        {
            0x55, 0xAA, frame[2], frame[3],
            (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value,
            0x00
        };
        for (int i = 0; i < 8; i++)
        {
            reply[8] ^= reply[i];
        }
        return reply;
    }
}
