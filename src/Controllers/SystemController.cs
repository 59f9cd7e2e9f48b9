/*
 * Provides a health probe and a restart endpoint that only a loopback caller may use.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace MelbeRix.Controllers;

/// <summary>
/// 系統相關 API 控制器
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class SystemController : ControllerBase
{
    /// <summary>
    /// 系統健康檢查
    /// </summary>
    [HttpGet("health")]
    public IActionResult GetHealth()
    {
        return Ok(new { status = "ok", timestamp = DateTime.Now });
    }

    /// <summary>
    /// 系統重啟（僅限本機呼叫）
    /// </summary>
    [HttpPost("restart")]
    public IActionResult Restart()
    {
        var remote = HttpContext.Connection.RemoteIpAddress;
        // A missing remote address is refused just like a non-loopback one.
        if (remote == null || !IPAddress.IsLoopback(remote))
        {
            return StatusCode(403, new { error = "Restart is only allowed from this machine" });
        }

        // The exit waits one second on a background task so the 200 reply can be written first;
        // the process only exits, and starting it again is left to whatever launched it.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            Environment.Exit(0);
        });

        return Ok(new { message = "Server restart initiated" });
    }
}
