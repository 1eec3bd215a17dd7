/*
 * Runs the bridge through the real Worker and checks its HTTP behaviour: the ping payload, CORS
 * headers, preflight and unknown-route handling, and log rotation. SupervisionTests instead holds
 * port 7890 itself so that the bridge fails to start, then frees the port and expects the Worker
 * to bring the bridge up.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using static TaldaBex.Tests.BridgeFixture;

namespace TaldaBex.Tests;

/// <summary>
/// Each test gets a started Worker from BridgeTest and runs in the shared bridge collection, one
/// test at a time.
/// </summary>
public class ServiceTests : BridgeTest
{
    [Fact]
    public async Task Start_ServesPing()
    {
        var res = await Http.GetAsync(Url + "ping");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("""{"status":"ok","version":"3.0-pkcs11"}""", await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Routing_AndCors()
    {
        var listed = new HttpRequestMessage(HttpMethod.Get, Url + "ping") { Headers = { { "Origin", "http://localhost:3000" } } };
        var res = await Http.SendAsync(listed);
        Assert.Equal("http://localhost:3000", res.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET, POST, OPTIONS", res.Headers.GetValues("Access-Control-Allow-Methods").Single());

        var preflight = new HttpRequestMessage(HttpMethod.Options, Url + "sign") { Headers = { { "Origin", "http://localhost:3000" } } };
        Assert.Equal(HttpStatusCode.NoContent, (await Http.SendAsync(preflight)).StatusCode);

        var other = new HttpRequestMessage(HttpMethod.Get, Url + "ping") { Headers = { { "Origin", "https://evil.example" } } };
        Assert.False((await Http.SendAsync(other)).Headers.Contains("Access-Control-Allow-Origin"));

        res = await Http.GetAsync(Url + "nowhere");
        Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
        Assert.Equal("""{"error":"not found"}""", await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Log_WritesRequests_AndRotatesOver5MB()
    {
        var log = Path.Combine(LogDir, "bridge.log");
        // The file is one byte over the 5,000,000 limit, so logging the next request must rotate
        // it.
        File.WriteAllBytes(log, new byte[5_000_001]);

        await Http.GetAsync(Url + "rotate-me");

        Assert.Equal(5_000_001, new FileInfo(Path.Combine(LogDir, "bridge.old.log")).Length);
        Assert.Contains("GET /rotate-me", File.ReadAllText(log));
        // The new log holds only the lines written after rotation.
        Assert.True(new FileInfo(log).Length < 1000);
    }
}

[Collection("bridge")]
public class SupervisionTests
{
    [Fact]
    public async Task Crash_IsLoggedAsFatal_AndBridgeRestartsOncePortIsFree()
    {
        // Holding the port makes the pre-start check in RunAsync throw.
        var holder = new TcpListener(IPAddress.Loopback, 7890);
        holder.Start();
        var worker = new Worker(NullLogger<Worker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            var log = Path.Combine(LogDir, "bridge.log");
            for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains("FATAL: System.InvalidOperationException: Port 7890")); i++)
                await Task.Delay(100);
            Assert.Contains("FATAL: System.InvalidOperationException: Port 7890", File.ReadAllText(log));

            holder.Stop();
            // Waits up to 15 seconds for the restarted bridge to answer once the port is free.
            Assert.Contains("\"ok\"", await WaitForPingAsync(15));
        }
        finally
        {
            holder.Stop();
            await worker.StopAsync(CancellationToken.None);
        }
    }
}
