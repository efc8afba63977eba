/*
 * Holds one sensor's identity and a fixed-size channel array, builds it from a listing header
 * line, and formats one channel value as a Prometheus gauge. Channels starts as nulls and is
 * filled by the collector before GetChannelMetrics is used.
 */
using System;
using System.Text.RegularExpressions;

namespace DracalMetricsExporter
{
    public class Sensor
    {
        public string Name;
        public string Serial;
        public string Version;
        public Channel[] Channels;

        public Sensor(string name, string serial, string version, int channels)
        {
            this.Name = name;
            this.Serial = serial;
            this.Version = version;
            this.Channels = new Channel[channels];
        }

        /// <summary>
        /// Splits on commas and takes the text after the first colon in the first, second and
        /// fourth parts; the third part only loses the word "Version". The fourth part's number
        /// sets the array length, e.g. "... : 3" gives three empty slots.
        /// </summary>
        public static Sensor FromString(string info)
        {
            var components = info.Split(',');

            var name = components[0].Split(':')[1].Replace("'", "").Trim();
            var serial = components[1].Split(':')[1].Replace("'", "").Trim();
            var version = components[2].Replace("Version", "").Trim();
            var channels = int.Parse(components[3].Split(':')[1].Trim());

            return new Sensor(name, serial, version, channels);
        }

        public string GetChannelMetrics(int channel, string value)
        {
            var ch = Channels[channel];
            var name = ch.MeasureType.ToLower().Replace(" ", "_");
            // MeasureType "C" with Unit "C" gives "dracal_c_Celcius"; any character other than a
            // letter, digit or underscore becomes "_", so "ll/s" becomes "ll_s".
            var metricName = Regex.Replace($"dracal_{name}_{ch.ConvertedUnit}", "[^a-zA-Z0-9_]", "_");
            try
            {
                var parsedValue = double.Parse(value);
                Console.WriteLine($"{ch.Description} : {parsedValue}");
                var metrics = $"# HELP {metricName} {ch.Description}\n" +
                              $"# TYPE {metricName} {ch.MetricType}\n" +
                              $"{metricName}{{sensor=\"{Serial}\", description=\"{ch.Description}\"}} {parsedValue}\n";

                return metrics;
            }
            catch (Exception e)
            {
                // When parsing fails, the gauge reports -1 with error="true" and no description
                // label, and the exception text goes on a comment line with newlines flattened so
                // each entry stays on one line.
                var metrics = $"# HELP {metricName} {ch.MeasureType}\n" +
                              $"# TYPE {metricName} {ch.MetricType}\n" +
                              $"{metricName}{{sensor=\"{Serial}\",error=\"true\"}} -1\n" +
                              $"# Error: {e.Message.Replace("\n"," ")}\n";
                              
                return metrics;
            }
        }

    }
}
