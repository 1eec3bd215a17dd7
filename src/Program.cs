/*
 * Builds a default host, registers Worker as its hosted service, and blocks in Run until the host
 * shuts down.
 */
using Microsoft.Extensions.Hosting;
using TaldaBex;

internal class Program
{
    private static void Main(string[] args)
    {
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(opts =>
            {
                // Name the host uses when running as a Windows service.
                opts.ServiceName = "TaldaBex";
            })
            .ConfigureServices(services =>
            {
                services.AddHostedService<Worker>();
            })
            .Build()
            .Run();
    }
}
