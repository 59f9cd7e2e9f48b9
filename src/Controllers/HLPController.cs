/*
 * Exposes HTTP endpoints that turn requests into HLP byte frames with IHLPProtocol and send them
 * over the shared IRS485Service link, so a port must first be opened through connect before any
 * command endpoint can succeed. Each command action builds a frame, sends it, and returns the sent
 * bytes and the reply as hex strings inside a CommandResponse. Exceptions are caught in each
 * action and reported as status 500 with their message, while a connect that returns false is
 * reported as 400. Program registers both services as singletons, so every request shares one
 * connection.
 */
using Microsoft.AspNetCore.Mvc;
using MelbeRix.Models;
using MelbeRix.Services;

namespace MelbeRix.Controllers;

/// <summary>
/// Vellario 機光學控制器 API
/// 支援 HLP 通訊協議控制
/// </summary>
[ApiController]
[Route("api")]
public class HLPController : ControllerBase
{
    /// <summary>
    /// SendCommand throws InvalidOperationException when no port is open, and the actions below
    /// turn that into a 500 reply.
    /// </summary>
    private readonly IRS485Service _rs485Service;
    private readonly IHLPProtocol _hlpProtocol;

    public HLPController(IRS485Service rs485Service, IHLPProtocol hlpProtocol)
    {
        _rs485Service = rs485Service;
        _hlpProtocol = hlpProtocol;
    }

    /// <summary>
    /// 連接到機光學設備
    /// </summary>
    [HttpPost("connect")]
    public ActionResult<CommandResponse> Connect([FromQuery] string port = "/dev/cu.usbserial-AB0LDI12")
    {
        try
        {
            // Connect catches its own errors and returns false, so a bad port name usually ends in
            // this 400 branch rather than the 500 one.
            if (_rs485Service.Connect(port))
            {
                return Ok(new CommandResponse
                {
                    Success = true,
                    Message = $"成功連接到 {port}",
                    Data = new { port, status = "connected" }
                });
            }
            else
            {
                return BadRequest(new CommandResponse
                {
                    Success = false,
                    Message = $"連接 {port} 失敗"
                });
            }
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"連接時發生錯誤: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 斷開設備連接
    /// </summary>
    [HttpPost("disconnect")]
    public ActionResult<CommandResponse> Disconnect()
    {
        try
        {
            // Disconnect checks each port for null itself, so calling it with nothing open still
            // returns 200.
            _rs485Service.Disconnect();
            return Ok(new CommandResponse
            {
                Success = true,
                Message = "已斷開連接",
                Data = new { status = "disconnected" }
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"斷開連接時發生錯誤: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 獲取可用的串口列表
    /// </summary>
    [HttpGet("serial/ports")]
    public ActionResult<IEnumerable<SerialPortInfo>> GetPorts()
    {
        try
        {
            // GetAvailablePorts runs here, but the Select is lazy, so GetPortDescription only runs
            // when the result is serialized, after this method has returned and outside this try
            // block.
            var ports = _rs485Service.GetAvailablePorts().Select(p => new SerialPortInfo
            {
                Device = p,
                Description = GetPortDescription(p)
            });

            return Ok(ports);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"獲取串口列表時發生錯誤: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 設定參數的電源狀態
    /// </summary>
    [HttpPost("parameters/{parameterId}/power")]
    public async Task<ActionResult<CommandResponse>> SetParameterPower(int parameterId, [FromBody] PowerRequest request)
    {
        try
        {
            // The comparison is exact and case sensitive: "ON" gives 0x8000 (32768), while "on",
            // "OFF" or any other text gives 0.
            var value = request.State == "ON" ? 0x8000 : 0x0000;
            // The protocol writes the parameter id as one byte and the value as four big-endian
            // bytes, so ids keep their value only in 0 to 255, and 0x8000 goes out as 00 00 80 00.
            var command = _hlpProtocol.CreateSetParameterCommand(parameterId, value);
            // An empty array means no reply arrived before the service's timeout, and it is
            // reported with the no-response text instead of hex.
            var response = _rs485Service.SendCommand(command);

            return Ok(new CommandResponse
            {
                Success = true,
                Message = $"參數 {parameterId} 電源已設定為 {request.State}",
                Data = new
                {
                    parameterId,
                    state = request.State,
                    value,
                    command = Convert.ToHexString(command),
                    response = response.Length > 0 ? Convert.ToHexString(response) : "無回應"
                }
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"設定參數失敗: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 設定參數數值
    /// </summary>
    [HttpPost("parameters/{parameterId}/value")]
    public async Task<ActionResult<CommandResponse>> SetParameterValue(int parameterId, [FromBody] ValueRequest request)
    {
        try
        {
            // The value is sent as a signed 32-bit number, so negative values go out in two's
            // complement, for example -1 as FF FF FF FF.
            var command = _hlpProtocol.CreateSetParameterCommand(parameterId, request.Value);
            var response = _rs485Service.SendCommand(command);

            return Ok(new CommandResponse
            {
                Success = true,
                Message = $"參數 {parameterId} 數值已設定為 {request.Value}",
                Data = new
                {
                    parameterId,
                    value = request.Value,
                    command = Convert.ToHexString(command),
                    response = response.Length > 0 ? Convert.ToHexString(response) : "無回應"
                }
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"設定參數失敗: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 查詢參數數值
    /// </summary>
    [HttpGet("parameters/{parameterId}")]
    public ActionResult<CommandResponse> GetParameterValue(int parameterId)
    {
        try
        {
            var command = _hlpProtocol.CreateGetParameterCommand(parameterId);
            var response = _rs485Service.SendCommand(command);
            // ParseResponse needs at least 8 bytes starting with 0x55, so a short or empty reply
            // puts an error object in parsedResponse while the request still returns 200 with
            // Success true.
            var parsed = _hlpProtocol.ParseResponse(response);

            return Ok(new CommandResponse
            {
                Success = true,
                Message = $"參數 {parameterId} 查詢成功",
                Data = new
                {
                    parameterId,
                    rawResponse = response.Length > 0 ? Convert.ToHexString(response) : "無回應",
                    parsedResponse = parsed
                }
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"查詢參數失敗: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 批次設定多個參數
    /// </summary>
    [HttpPost("parameters/batch")]
    public ActionResult<CommandResponse> SetParametersBatch([FromBody] BatchParameterRequest request)
    {
        try
        {
            var results = new List<object>();

            // Frames are sent one after another on the same link; if one throws, the loop stops,
            // frames already sent stay applied on the device, and the collected results are
            // dropped in favour of the 500 reply.
            foreach (var param in request.Parameters)
            {
                var command = _hlpProtocol.CreateSetParameterCommand(param.ParameterId, param.Value);
                var response = _rs485Service.SendCommand(command);

                results.Add(new
                {
                    parameterId = param.ParameterId,
                    value = param.Value,
                    command = Convert.ToHexString(command),
                    response = response.Length > 0 ? Convert.ToHexString(response) : "無回應"
                });
            }

            // An empty Parameters list sends nothing and still succeeds with a count of 0.
            return Ok(new CommandResponse
            {
                Success = true,
                Message = $"批次設定 {request.Parameters.Count} 個參數完成",
                Data = results
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"批次設定參數失敗: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 執行 Doc 測試
    /// </summary>
    [HttpPost("test/doc")]
    public ActionResult<CommandResponse> DocTest()
    {
        try
        {
            // The Doc test and channel test frames are fixed and take no input, so repeated calls
            // send identical bytes.
            var command = _hlpProtocol.CreateDocTestCommand();
            var response = _rs485Service.SendCommand(command);

            return Ok(new CommandResponse
            {
                Success = true,
                Message = "Doc 測試執行成功",
                Data = new
                {
                    command = Convert.ToHexString(command),
                    response = response.Length > 0 ? Convert.ToHexString(response) : "無回應"
                }
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"Doc 測試失敗: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 執行通道測試
    /// </summary>
    [HttpPost("test/channel")]
    public ActionResult<CommandResponse> ChannelTest()
    {
        try
        {
            var command = _hlpProtocol.CreateChannelTestCommand();
            var response = _rs485Service.SendCommand(command);

            return Ok(new CommandResponse
            {
                Success = true,
                Message = "通道測試執行成功",
                Data = new
                {
                    command = Convert.ToHexString(command),
                    response = response.Length > 0 ? Convert.ToHexString(response) : "無回應"
                }
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new CommandResponse
            {
                Success = false,
                Message = $"通道測試失敗: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// 獲取設備狀態
    /// </summary>
    [HttpGet("status")]
    public ActionResult<object> GetStatus()
    {
        try
        {
            // This action returns the service's own status object, and its error reply uses a bare
            // error field instead of CommandResponse, unlike the other actions.
            var status = _rs485Service.GetStatus();
            return Ok(status);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// 獲取串口描述
    /// </summary>
    private string GetPortDescription(string port)
    {
        // Cases are tried in order and Contains is case sensitive, so the first match wins;
        // "/dev/ttyUSB0" is labelled a USB port, and a name matching none is returned unchanged.
        return port switch
        {
            _ when port.Contains("ser2net") => $"遠端 ser2net ({port})",
            _ when port.Contains("usbserial") => $"USB 序列埠 ({port})",
            _ when port.Contains("ttyUSB") => $"USB 序列埠 ({port})",
            _ when port.Contains("COM") => $"Windows 序列埠 ({port})",
            _ => port
        };
    }
}
