/*
 * Starts the exporter: reads AppSettings from appsettings.json into static fields, may launch
 * Prometheus as a child process, discovers sensors once, then serves GET /metrics. Each request to
 * /metrics runs a new collection. The sensor list is fixed after startup, and the Prometheus child
 * is killed when the web host stops.
 */
using Microsoft.Extensions.Configuration;
using System.Diagnostics;

namespace DracalMetricsExporter
{
    public class Program
    {
        private static string PortAddress = "";
        private static string DracalUsbGetPath = "";
        static bool ShouldStartPrometheus = false;
        static string PrometheusPath = "";
        static async Task Main(string[] args)
        {
            // With invariant culture, double.Parse in Sensor.GetChannelMetrics reads "21.5" with a
            // dot as the decimal separator, and values are written back into the metric text the
            // same way.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;

            RetrieveAppSettings();

            Process? prometheus = null;
            if (ShouldStartPrometheus)
            {
                prometheus = StartPrometheus();
            }

            var collector = new DracalMetricsCollector(DracalUsbGetPath);
            // Discovery finishes before the web host is built, so /metrics never sees a partly
            // filled sensor list; a failure here stops startup.
            await collector.SetSensorsInfoAsync();

            

            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();

            if (ShouldStartPrometheus && prometheus != null)
            {
                // Kills the child only after the host has stopped, so Prometheus does not outlive
                // the exporter when shutdown is normal.
                app.Lifetime.ApplicationStopped.Register(() => StopPrometheus(prometheus));
            }

            // Endpoint for Prometheus
            app.MapGet("/metrics", async context =>
            {
                var metrics = await collector.GetMetricsAsync();

                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync(metrics);
            });

            await app.RunAsync(PortAddress);
        }

        private static void RetrieveAppSettings()
        {
            var builder = new ConfigurationBuilder().AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

            var config = builder.Build();
            var appSettings = config.GetSection("AppSettings");


            // PortAddress, DracalUsbGetPath and PrometheusPath are required, and a missing key
            // throws, even when Prometheus is not started; ShouldStartPrometheus is false when
            // absent.
            PortAddress = appSettings["PortAddress"] ?? throw new Exception("blabla");
            DracalUsbGetPath = appSettings["DracalUsbGetPath"] ?? throw new Exception("blabla");
            ShouldStartPrometheus = appSettings.GetValue<bool>("ShouldStartPrometheus");
            PrometheusPath = appSettings["PrometheusPath"] ?? throw new Exception("blabla");
        }

        private static Process StartPrometheus()
        {
            // Prometheus runs with a working directory of a "Prometheus" folder under the
            // exporter's current directory.
            var prometheus = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = PrometheusPath,
                    WorkingDirectory = Path.Combine(".", "Prometheus"),
                    RedirectStandardError = true,
                    UseShellExecute = false,
                }
            };

            prometheus.Start();

            Console.WriteLine("Prometheus has been launched succesfully");
            return prometheus;
        }

        private static void StopPrometheus(Process process)
        {
            // The HasExited check keeps Kill from being called on a process that has already
            // ended.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
