/*
 * Supervises the bridge as a hosted service: each loop pass runs Bridge.RunAsync under a token
 * linked to host shutdown, alongside a watcher that pings a local endpoint and cancels that token
 * after three failed pings in a row. A run that ends while the host is not stopping counts as a
 * fast failure if it lasted under two minutes. The loop then waits a backoff delay and starts
 * again. Ten fast failures in a row, or a bridge that does not finish within 15 seconds of an
 * unhealthy verdict, end the process with exit code 1 so SCM recovery can act.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace TaldaBex
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;

        private static readonly TimeSpan StableRunTime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Indexed by fastFailures minus one and capped at the last entry, so a first fast failure
        /// waits 5s and a fourth or later waits 60s.
        /// </summary>
        private static readonly TimeSpan[] Backoff =
        {
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60)
        };
        private const int MaxFastFailures = 10;

        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("TaldaBex started");

            int fastFailures = 0;

            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    // A fresh linked source each pass lets the watcher cancel only this run, while
                    // host shutdown still cancels it; it is disposed when the pass ends.
                    using var runCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // Completed in the finally block so a watcher waiting after its unhealthy
                    // verdict learns the bridge has stopped.
                    var bridgeDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    var clock = Stopwatch.StartNew();
                    bool unhealthy = false;

                    // The callback sets unhealthy before cancelling, so the warning after RunAsync
                    // can tell a health-triggered stop from a plain exit.
                    var health = HealthWatchAsync(() => { unhealthy = true; runCts.Cancel(); },
                        bridgeDone.Task, runCts.Token);

                    try
                    {
                        _logger.LogInformation("Bridge starting");
                        await Bridge.RunAsync(runCts.Token);

                        // Exiting without cancellation is never normal - restart the bridge.
                        if (!stoppingToken.IsCancellationRequested)
                        {
                            _logger.LogWarning(unhealthy
                                ? "Bridge was unresponsive - restarting"
                                : "Bridge exited unexpectedly - restarting");
                        }
                    }
                    catch (OperationCanceledException) when (runCts.IsCancellationRequested)
                    {
                        // fallthrough to the cancelled check below
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is recorded, then handled like an unexpected exit
                        // and restarted.
                        LogFatal(ex);
                    }
                    finally
                    {
                        // Order matters: signal completion first so a waiting watcher does not hit
                        // its 15s exit, then cancel and await the watcher so it has ended before
                        // runCts is disposed.
                        bridgeDone.TrySetResult();
                        runCts.Cancel();
                        try { await health; } catch { }
                    }

                    if (stoppingToken.IsCancellationRequested)
                        return;

                    // Example: a run ending after 30s with fastFailures at 3 makes it 4; one
                    // lasting five minutes resets it to 0.
                    fastFailures = clock.Elapsed >= StableRunTime ? 0 : fastFailures + 1;

                    if (fastFailures >= MaxFastFailures)
                    {
                        // Exit so SCM's recovery actions take over.
                        _logger.LogCritical("Bridge failed {Max} times in a row - exiting so SCM restarts the service", MaxFastFailures);
                        // Throwing out of ExecuteAsync would stop the host gracefully (exit code 0),
                        // so SCM would run no recovery; a non-zero exit code lets it act.
                        Environment.Exit(1);
                    }

                    // After a stable run the wait is 2s; fastFailures 1, 2 and 3 give 5s, 15s and
                    // 30s, and anything higher gives 60s.
                    var delay = fastFailures == 0 ? TimeSpan.FromSeconds(2) : Backoff[Math.Min(fastFailures - 1, Backoff.Length - 1)];
                    _logger.LogWarning("Restarting bridge in {Delay}", delay);
                    await Task.Delay(delay, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }

        // Pings the bridge's local endpoint and triggers a restart after repeated failures;
        // if the bridge does not stop in time, the process exits.
        private async Task HealthWatchAsync(Action onUnhealthy, Task bridgeDone, CancellationToken ct)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            try
            {
                int failures = 0;

                // Gives the bridge 15 seconds to start before the first ping.
                await Task.Delay(TimeSpan.FromSeconds(15), ct);

                while (!ct.IsCancellationRequested)
                {
                    bool ok;
                    try
                    {
                        using var response = await http.GetAsync("http://localhost:7890/ping", ct);
                        ok = response.IsSuccessStatusCode;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Ping failed");
                        ok = false;
                    }

                    // A successful ping resets the count, so only three consecutive failures
                    // trigger a restart.
                    failures = ok ? 0 : failures + 1;

                    if (failures >= 3)
                    {
                        _logger.LogWarning("Bridge health check failed {N} times - restarting bridge", failures);
                        onUnhealthy();

                        // This delay takes no token because onUnhealthy has just cancelled ct, and
                        // a token-bound delay would end at once.
                        var winner = await Task.WhenAny(bridgeDone, Task.Delay(TimeSpan.FromSeconds(15)));
                        if (winner != bridgeDone)
                        {
                            _logger.LogCritical("Bridge hung on shutdown - exiting process");
                            Environment.Exit(1);
                        }
                        return;
                    }

                    // Pings every 30s while healthy and every 10s once a ping has failed.
                    await Task.Delay(TimeSpan.FromSeconds(failures > 0 ? 10 : 30), ct);
                }
            }
            catch (OperationCanceledException) { }
        }

        private void LogFatal(Exception ex)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltelioBridge");
                Directory.CreateDirectory(dir);
                // File errors are swallowed so the logger call below still runs.
                File.AppendAllText(Path.Combine(dir, "bridge.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] FATAL: {ex}{Environment.NewLine}");
            }
            catch { }

            _logger.LogError(ex, "Bridge crashed");
        }
    }
}
