namespace MelbeRix.Services;

/// <summary>
/// HLP 協議實作
/// 負責生成和解析 HLP 指令
/// </summary>
public class HLPProtocol : IHLPProtocol
{
    /// <summary>
    /// 生成設定參數指令
    /// </summary>
    public byte[] CreateSetParameterCommand(int parameterId, int value)
    {
        var command = new List<byte>
        {
            0x55, // 指令碼
            0xAA, // 資料長度
            0x01, // 保留
            (byte)parameterId, // 參數 ID
            (byte)((value >> 24) & 0xFF), // 數值高位元組
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF) // 數值低位元組
        };

        // 計算校驗碼 (簡單 XOR 校驗)
        byte checksum = 0;
        for (int i = 0; i < 8; i++)
        {
            checksum ^= command[i];
        }
        command.Add(checksum);

        return command.ToArray();
    }

    /// <summary>
    /// 生成查詢參數指令
    /// </summary>
    public byte[] CreateGetParameterCommand(int parameterId)
    {
        var command = new List<byte>
        {
            0x55, // 指令碼
            0xAA, // 資料長度
            0x02, // 保留
            (byte)parameterId, // 參數 ID
            0x00, 0x00, 0x00, 0x00, // 查詢指令無資料
            0x00 // 校驗碼 (查詢不需要嚴格校驗)
        };

        return command.ToArray();
    }

    /// <summary>
    /// 生成 Doc 測試指令
    /// </summary>
    public byte[] CreateDocTestCommand()
    {
        var command = new List<byte>
        {
            0x55, // 指令碼
            0xAA, // 資料長度
            0x03, // Doc 測試功能
            21,   // Doc 參數 ID
            0x00, 0x00, 0x00, 0x00, // 測試無資料
            0x00 // 校驗碼
        };

        return command.ToArray();
    }

    /// <summary>
    /// 生成通道測試指令
    /// </summary>
    public byte[] CreateChannelTestCommand()
    {
        var command = new List<byte>
        {
            0x55, // 指令碼
            0xAA, // 資料長度
            0x04, // 通道測試功能
            0x15, // Channel 21
            0x00, 0x00, 0x00, 0x00, // 測試無資料
            0x00 // 校驗碼
        };

        return command.ToArray();
    }

    /// <summary>
    /// 解析回應指令
    /// </summary>
    public object ParseResponse(byte[] response)
    {
        if (response == null || response.Length < 8)
        {
            return new { error = "Invalid response length" };
        }

        // 檢查指令碼
        if (response[0] != 0x55)
        {
            return new { error = "Invalid command prefix" };
        }

        int parameterId = response[3];
        int value = (response[4] << 24) | (response[5] << 16) | (response[6] << 8) | response[7];

        return new {
            success = true,
            parameterId,
            value,
            rawResponse = BitConverter.ToString(response).Replace("-", " ")
        };
    }
}
