/*
 * Runs the Dracal command-line executable as child processes to discover sensors and read their
 * values, then turns the values into Prometheus text. SetSensorsInfoAsync must run first: it fills
 * the shared _sensors list from one listing run, then starts one extra run per sensor to fill in
 * channel units. GetMetricsAsync then starts one run per sensor on every call, splits that run's
 * comma-separated output and passes each value to Sensor.GetChannelMetrics, joining the results.
 */
using System.Diagnostics;
using System.Text;

namespace DracalMetricsExporter
{
    public class DracalMetricsCollector
    {
        private readonly string _exePath;
        private List<Sensor> _sensors;
        public DracalMetricsCollector(string dracalUsbGetPath)
        {
            _exePath = dracalUsbGetPath;
            _sensors = new List<Sensor>();
        }

        public async Task SetSensorsInfoAsync()
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _exePath,
                    Arguments = "-l",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Clearing lets a repeated call rebuild the list instead of adding duplicates of
            // sensors already known.
            _sensors.Clear();

            process.Start();

            while (!process.StandardOutput.EndOfStream)
            {
                var line = await process.StandardOutput.ReadLineAsync() ?? "";
                // Blank lines are skipped; any other line reached here is taken as a sensor
                // header, and the channel count parsed from it decides how many of the following
                // lines belong to that sensor.
                if (line != "")
                {
                    // First line about sensor version & co
                    var sensor = Sensor.FromString(line);

                    // Next n-lines containing sensor's channels description
                    for (int i = 0; i < sensor.Channels.Length; i++)
                    {
                        // If output ends early, discovery stops with an exception rather than
                        // leaving a null slot in Channels.
                        var channelLine = await process.StandardOutput.ReadLineAsync() ?? throw new Exception("Missing info for channel.");
                        sensor.Channels[i] = Channel.FromString(channelLine);
                    }
                    // The sensor is added before its units are read; the list holds the same
                    // object, so the unit updates below still show through _sensors.
                    _sensors.Add(sensor);

                    // Querying channels' units
                    await SetChannelsUnitsAsync(sensor);
                }
            }

            process.WaitForExit();
            return;
        }

        /// <summary>
        /// Expects one output line per channel, in channel order; the last space-separated token of
        /// line i becomes Channels[i].Unit, which ConvertedUnit then maps for the metric name, e.g.
        /// a line ending in " C" gives Unit "C", exported as "Celcius".
        /// </summary>
        private async Task SetChannelsUnitsAsync(Sensor sensor)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _exePath,
                    ArgumentList = { "-s", sensor.Serial, "-i", "a", "-p", "-7" },
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();

            for (int i = 0; i < sensor.Channels.Length; i++)
            {
                var line = await process.StandardOutput.ReadLineAsync() ?? "";

                // An empty line, or the end of output, means fewer lines than channels, and the
                // whole discovery fails.
                if (line == "")
                {
                    throw new Exception("Unexpected output for channel info");
                }

                var components = line.Split(' ');
                sensor.Channels[i].Unit = components[components.Length - 1];
            }

            await process.WaitForExitAsync();
            return;
        }

        public async Task<string> GetMetricsAsync()
        {
            StringBuilder metrics = new StringBuilder();

            // Sensors are queried one after another, so a scrape lasts as long as all their child
            // runs combined.
            foreach (var sensor in _sensors)
            {
                metrics.Append(await GetMetricsAsync(sensor));
            }

            return metrics.ToString();
        }

        /// <summary>
        /// Needs exactly one comma-separated value per channel, matched by position, e.g.
        /// "21.5,40.1" for a two-channel sensor gives 21.5 to channel 0 and 40.1 to channel 1; a
        /// count mismatch throws and is not caught by the all-sensor GetMetricsAsync.
        /// </summary>
        public async Task<string> GetMetricsAsync(Sensor sensor)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _exePath,
                    ArgumentList = { "-s", sensor.Serial, "-i", "a" },
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();

            var output = await process.StandardOutput.ReadToEndAsync();

            // Output is read to the end before waiting, so the child cannot block on a full output
            // pipe while this waits for it to exit.
            process.WaitForExit();

            var outputs = output.Trim().Split(',');
            if (outputs.Length != sensor.Channels.Length)
            {
                throw new Exception("Invalid sensor output");
            }

            var metrics = new StringBuilder();
            for (var i = 0; i < outputs.Length; i++)
            {
                metrics.Append(sensor.GetChannelMetrics(i, outputs[i]));
            }

            return metrics.ToString();
        }
    }
}
