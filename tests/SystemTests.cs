/*
 * Checks the web API through an in-memory test server with no device attached: health, the Swagger
 * document, CORS preflight, the errors returned while unconnected, and restart. The restart test
 * also launches the built application as its own process on port 5174 and checks its exit code and
 * log output, since a restart ends the running process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace MelbeRix.Tests;

/// <summary>
/// 系統 API 與不需設備的錯誤路徑測試
/// </summary>
public class SystemTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;

    public SystemTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task Health_AnswersOkWithTimestamp()
    {
        var body = await _client.GetFromJsonAsync<JsonElement>("/api/system/health");
        Assert.Equal("ok", body.GetProperty("status").GetString());
        Assert.True(body.GetProperty("timestamp").TryGetDateTime(out _));
    }

    [Fact]
    public async Task Swagger_ListsApiRoutes()
    {
        var json = await _client.GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("/api/connect", json);
    }

    [Theory]
    [InlineData("http://localhost:5173", true)]
    [InlineData("http://evil.example", false)]
    public async Task Cors_AllowsOnlyFrontEnd(string origin, bool allowed)
    {
        // A CORS preflight: the response carries Access-Control-Allow-Origin only when the origin
        // passes the policy, so the presence of that header is what the test checks.
        var request = new HttpRequestMessage(HttpMethod.Options, "/api/status");
        request.Headers.Add("Origin", origin);
        request.Headers.Add("Access-Control-Request-Method", "GET");
        var response = await _client.SendAsync(request);
        Assert.Equal(allowed, response.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task WithoutDevice_ErrorPathsAnswer()
    {
        // A port name that does not exist fails to open and gives 400 with success false.
        var connect = await _client.PostAsync("/api/connect?port=/dev/no-such-port", null);
        Assert.Equal(HttpStatusCode.BadRequest, connect.StatusCode);
        Assert.False((await connect.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // Sending while unconnected answers 500, with the service's not-connected message in the
        // body.
        var set = await _client.PostAsJsonAsync("/api/parameters/1/value", new { Value = 1 });
        Assert.Equal(HttpStatusCode.InternalServerError, set.StatusCode);
        Assert.Contains("Serial port is not connected", await set.Content.ReadAsStringAsync());

        // Only the shape is checked, since the port list depends on the machine.
        var ports = await _client.GetFromJsonAsync<JsonElement>("/api/serial/ports");
        Assert.Equal(JsonValueKind.Array, ports.ValueKind);

        // The failed connect above must leave the status unconnected.
        var status = await _client.GetFromJsonAsync<JsonElement>("/api/status");
        Assert.False(status.GetProperty("isConnected").GetBoolean());
    }

    [Fact]
    public async Task Start_LogsAndServes_RestartExitsProcess()
    {
        // Sent straight through the test server so that the remote IP can be set to a non-loopback
        // address; such a caller is refused with 403.
        var remote = await _factory.Server.SendAsync(context =>
        {
            context.Request.Method = "POST";
            context.Request.Path = "/api/system/restart";
            context.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.10");
        });
        Assert.Equal(403, remote.Response.StatusCode);

        var start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location)
        {
            RedirectStandardOutput = true
        };
        using var process = Process.Start(start)!;
        // Stdout is read from the start so the child cannot block on a full pipe; the task is
        // awaited only after the process exits.
        var output = process.StandardOutput.ReadToEndAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5174") };
            // Polls health every 200 ms until the server answers; the filter stops catching after
            // 100 retries, so a server that never starts fails the test after about 20 seconds.
            for (var i = 0; ; i++)
            {
                try
                {
                    await http.GetStringAsync("/api/system/health");
                    break;
                }
                catch (HttpRequestException) when (i < 100)
                {
                    await Task.Delay(200);
                }
            }

            var restart = await http.PostAsync("/api/system/restart", null);
            Assert.Contains("Server restart initiated", await restart.Content.ReadAsStringAsync());
            // Throws if the process has not exited within 10 seconds.
            await process.WaitForExitAsync(new CancellationTokenSource(10000).Token);
            Assert.Equal(0, process.ExitCode);
            // The startup line shows that the process logged at INFO level before serving.
            Assert.Contains("[INFO] Vellario Motion Backend", await output);
        }
        finally
        {
            // Kills the whole process tree if an assertion or timeout left the server running.
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
    }
}
