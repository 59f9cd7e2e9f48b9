using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using HlpDevice;
using Microsoft.AspNetCore.Mvc.Testing;

namespace MelbeRix.Tests;

/// <summary>
/// 經 ser2net (TCP) 連到 HLP 設備替身的設備指令測試
/// </summary>
public class DeviceTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Static, so the listener opens once for all tests in the class; port 0 means tests read
    /// Device.Port instead of a fixed number.
    /// </summary>
    private static readonly DeviceStub Device = StartDevice();
    private readonly HttpClient _client;

    public DeviceTests(WebApplicationFactory<Program> factory)
    {
        _client = factory.CreateClient();
    }

    private static DeviceStub StartDevice()
    {
        var device = new DeviceStub(0);
        device.Start();
        return device;
    }

    private async Task<HttpResponseMessage> ConnectAsync(int port)
    {
        return await _client.PostAsync($"/api/connect?port=ser2net://127.0.0.1:{port}", null);
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-2xx status, so a test that expects an error status
    /// posts directly instead; the returned element is the body's data property.
    /// </summary>
    private async Task<JsonElement> PostAsync(string url, object? body = null)
    {
        var response = await _client.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
    }

    /// <summary>
    /// Reads through the API's parsed response rather than the raw hex, so the value carried in
    /// bytes 4 to 7 can be compared as an integer.
    /// </summary>
    private async Task<JsonElement> GetParameterAsync(int parameterId)
    {
        var body = await _client.GetFromJsonAsync<JsonElement>($"/api/parameters/{parameterId}");
        return body.GetProperty("data").GetProperty("parsedResponse");
    }

    [Fact]
    public async Task Connect_ShowsStatus_ThenDisconnects()
    {
        Assert.Equal(HttpStatusCode.OK, (await ConnectAsync(Device.Port)).StatusCode);
        var status = await _client.GetFromJsonAsync<JsonElement>("/api/status");
        Assert.True(status.GetProperty("isConnected").GetBoolean());
        Assert.Equal($"ser2net://127.0.0.1:{Device.Port}", status.GetProperty("portName").GetString());

        await PostAsync("/api/disconnect");
        status = await _client.GetFromJsonAsync<JsonElement>("/api/status");
        Assert.False(status.GetProperty("isConnected").GetBoolean());
    }

    [Fact]
    public async Task Power_SendsOnAndOffValues()
    {
        await ConnectAsync(Device.Port);
        // The frame is 55 AA, command 01, parameter 07, value bytes 00 00 80 00, then 79, the XOR
        // of the first eight bytes (55^AA^01^07^80). The stub stores the value and answers with
        // the same header and value, so its reply equals the command.
        var on = await PostAsync("/api/parameters/7/power", new { State = "ON" });
        Assert.Equal("55AA01070000800079", on.GetProperty("command").GetString());
        Assert.Equal("55AA01070000800079", on.GetProperty("response").GetString());

        var off = await PostAsync("/api/parameters/7/power", new { State = "OFF" });
        Assert.Equal(0, off.GetProperty("value").GetInt32());
        // With all value bytes zero, the checksum falls back to 55^AA^01^07 = F9.
        Assert.Equal("55AA010700000000F9", off.GetProperty("response").GetString());
    }

    [Fact]
    public async Task Value_IsSetAndReadBack()
    {
        await ConnectAsync(Device.Port);
        // 70000 is 0x00011170, so it spans three value bytes and checks the big-endian round trip
        // beyond 16 bits.
        await PostAsync("/api/parameters/9/value", new { Value = 70000 });
        var parsed = await GetParameterAsync(9);
        Assert.Equal(9, parsed.GetProperty("parameterId").GetInt32());
        Assert.Equal(70000, parsed.GetProperty("value").GetInt32());
    }

    [Fact]
    public async Task Batch_SetsEachParameter()
    {
        await ConnectAsync(Device.Port);
        var results = await PostAsync("/api/parameters/batch", new
        {
            Parameters = new[] { new { ParameterId = 11, Value = 5 }, new { ParameterId = 12, Value = 6 } }
        });
        // Each result must be a set reply (command byte 01); the reads below confirm that both ids
        // were stored separately.
        Assert.All(results.EnumerateArray(), r => Assert.StartsWith("55AA01", r.GetProperty("response").GetString()));
        Assert.Equal(5, (await GetParameterAsync(11)).GetProperty("value").GetInt32());
        Assert.Equal(6, (await GetParameterAsync(12)).GetProperty("value").GetInt32());
    }

    [Fact]
    public async Task DocAndChannelTests_AnswerDeviceReply()
    {
        await ConnectAsync(Device.Port);
        // The stub echoes bytes 2 and 3 of the command, so these prefixes check that the doc test
        // sends command 03 and the channel test sends command 04, both with 15 in the parameter
        // byte.
        Assert.StartsWith("55AA0315", (await PostAsync("/api/test/doc")).GetProperty("response").GetString());
        Assert.StartsWith("55AA0415", (await PostAsync("/api/test/channel")).GetProperty("response").GetString());
    }

    [Fact]
    public async Task ErrorPaths_SilentDeviceDeadPortAndMissingField()
    {
        // A listener that is started but never read from accepts the connection and never answers,
        // which drives the timeout path.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        await ConnectAsync(((IPEndPoint)silent.LocalEndpoint).Port);
        var watch = Stopwatch.StartNew();
        var data = await PostAsync("/api/parameters/1/value", new { Value = 1 });
        Assert.Equal("無回應", data.GetProperty("response").GetString());
        // The call must wait out its timeout before giving up, so the elapsed time is bounded on
        // both sides.
        Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
        // A read that gets no reply reports a length error in its parsed response instead of
        // failing the request.
        Assert.Equal("Invalid response length", (await GetParameterAsync(1)).GetProperty("error").GetString());

        // An empty body leaves State unset; the API answers 400, which PostAsync would turn into
        // an exception.
        var missing = await _client.PostAsJsonAsync("/api/parameters/1/power", new { });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        // Stopping the listener frees the port, so a new connect to it is refused and the API
        // answers 400.
        silent.Stop();
        var dead = await ConnectAsync(((IPEndPoint)silent.LocalEndpoint).Port);
        Assert.Equal(HttpStatusCode.BadRequest, dead.StatusCode);
    }
}
