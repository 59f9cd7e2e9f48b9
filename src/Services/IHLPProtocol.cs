namespace MelbeRix.Services;

/// <summary>
/// HLP 協議介面
/// 負責生成和解析 HLP 指令
/// </summary>
public interface IHLPProtocol
{
    /// <summary>
    /// 生成設定參數指令
    /// </summary>
    byte[] CreateSetParameterCommand(int parameterId, int value);

    /// <summary>
    /// 生成查詢參數指令
    /// </summary>
    byte[] CreateGetParameterCommand(int parameterId);

    /// <summary>
    /// 生成 Doc 測試指令
    /// </summary>
    byte[] CreateDocTestCommand();

    /// <summary>
    /// 生成通道測試指令
    /// </summary>
    byte[] CreateChannelTestCommand();

    /// <summary>
    /// 解析回應指令
    /// </summary>
    object ParseResponse(byte[] response);
}
