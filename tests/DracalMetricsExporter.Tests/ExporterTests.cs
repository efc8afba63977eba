/*
 * End-to-end tests that copy the built exporter into a fresh temporary folder, write its
 * appsettings.json, pass a DRACAL_DEVICES file of pipe-separated device lines, start it with
 * dotnet and read its /metrics page over HTTP. StartExporter picks the port and writes the
 * settings, and ReadMetricsAsync waits for the page to come up. Each test kills the exporter in
 * finally, so a failed assertion does not leave the process running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DracalMetricsExporter.Tests
{
    // The built exporter, started as a process with its own appsettings.json, on stubs/dracal-usb-get
    public class ExporterTests
    {
        /// <summary>
        /// Declared before Stub because static initializers run in textual order and Stub is built
        /// from Root.
        /// </summary>
        private static readonly string Root = FindRoot();
        internal static readonly string Stub = Path.Combine(Root, "stubs", "dracal-usb-get");

        [Fact]
        public async Task ServesAGaugePerChannelOfEverySensor()
        {
            var devices = WriteDevices(
                "A1|VCP-PTH450-CAL|2.2|Channel 1|SHT31 Temperature|Temperature|C|21.5",
                "A1|VCP-PTH450-CAL|2.2|Channel 2|MS5611 Pressure|Pressure|kPa|101.32",
                "B2|VCP-RHT|1.0|Channel 0|Relative Humidity|Humidity|%|40.5",
                "B2|VCP-RHT|1.0|Virtual Channel 1|Wind Strength|ll/s|m/s|3.2");
            var (exporter, url) = StartExporter(Path.GetTempPath(), false, devices);
            try
            {
                var metrics = await ReadMetricsAsync(url);
                // The expected names show how units are mapped: C becomes Celcius, % becomes
                // Percent, and each name is dracal_ plus the lowercased measure type plus the
                // unit.
                Assert.Contains("# HELP dracal_temperature_Celcius SHT31 Temperature\n# TYPE dracal_temperature_Celcius gauge\n" +
                                "dracal_temperature_Celcius{sensor=\"A1\", description=\"SHT31 Temperature\"} 21.5\n", metrics);
                Assert.Contains("dracal_pressure_kPa{sensor=\"A1\", description=\"MS5611 Pressure\"} 101.32\n", metrics);
                Assert.Contains("dracal_humidity_Percent{sensor=\"B2\", description=\"Relative Humidity\"} 40.5\n", metrics);
                // The slashes in the measure type ll/s and the unit m/s both become underscores,
                // which gives dracal_ll_s_m_s.
                Assert.Contains("# TYPE dracal_ll_s_m_s gauge\ndracal_ll_s_m_s{sensor=\"B2\", description=\"Wind Strength\"} 3.2\n", metrics);
            }
            finally
            {
                exporter.Kill();
            }
        }

        [Fact]
        public async Task StartsPrometheusInTheShippedFolderAndKillsItOnStop()
        {
            var devices = WriteDevices("A1|VCP-PTH450-CAL|2.2|Channel 1|SHT31 Temperature|Temperature|C|21.5");
            var folder = Path.Combine(Root, "src", "Prometheus");
            var (exporter, url) = StartExporter(Path.Combine(Root, "src"), true, devices);
            Process? prometheus = null;
            try
            {
                await ReadMetricsAsync(url);
                // Matches processes by their /proc cwd link, so this needs Linux, and Single fails
                // unless exactly one prometheus process runs in src/Prometheus.
                prometheus = Process.GetProcessesByName("prometheus").Single(p => new DirectoryInfo($"/proc/{p.Id}/cwd").LinkTarget == folder);

                // Sends SIGTERM rather than calling Kill, so the exporter shuts down gracefully
                // and is expected to stop Prometheus during that shutdown.
                Process.Start("kill", $"-TERM {exporter.Id}").WaitForExit();
                Assert.True(exporter.WaitForExit(30000));
                Assert.True(prometheus.WaitForExit(10000));
            }
            finally
            {
                exporter.Kill();
                prometheus?.Kill();
            }
        }

        internal static string WriteDevices(params string[] lines)
        {
            var devices = Path.GetTempFileName();
            File.WriteAllLines(devices, lines);
            return devices;
        }

        private static (Process, string) StartExporter(string workingDirectory, bool startPrometheus, string devices)
        {
            // Binding to port 0 makes the OS pick a free port. The listener is stopped at once so
            // the exporter can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            var bin = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "DracalMetricsExporter.*"))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            // The bool is written as True or False. The $$ prefix keeps single braces as literal
            // JSON, and only the double-braced values are interpolated.
            File.WriteAllText(Path.Combine(bin, "appsettings.json"), $$"""
                { "AppSettings": { "PortAddress": "{{url}}", "DracalUsbGetPath": "{{Stub}}", "ShouldStartPrometheus": "{{startPrometheus}}", "PrometheusPath": "prometheus" } }
                """);

            var start = new ProcessStartInfo("dotnet", Path.Combine(bin, "DracalMetricsExporter.dll")) { WorkingDirectory = workingDirectory };
            start.Environment["DRACAL_DEVICES"] = devices;
            return (Process.Start(start)!, url);
        }

        private static async Task<string> ReadMetricsAsync(string url)
        {
            using var client = new HttpClient();
            // The filter lets attempts 0 to 99 retry after 300 ms each, which gives the exporter
            // about 30 seconds to start. The failure of attempt 100 propagates.
            for (var i = 0; ; i++)
            {
                try
                {
                    return await client.GetStringAsync(url + "/metrics");
                }
                catch (HttpRequestException) when (i < 100)
                {
                    await Task.Delay(300);
                }
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up one level at a time until it finds a folder containing stubs, so the tests
            // must run from somewhere beneath such a folder.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent!;
            }
            return dir.FullName;
        }
    }
}
