/*
 * Unit tests for parsing the sensor listing, formatting a channel's metrics, and rejecting a
 * sensor whose answer does not match its channel count.
 */
namespace DracalMetricsExporter.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ParsesTheListingsSensorAndChannelLines()
        {
            // The channel count in the listing line sets the size of the Channels array, here 3.
            var sensor = Sensor.FromString("Found: 'VCP-PTH450-CAL', Serial: 'E24638', Version 2.2, Channel count: 3");
            Assert.Equal(("VCP-PTH450-CAL", "E24638", "2.2", 3), (sensor.Name, sensor.Serial, sensor.Version, sensor.Channels.Length));

            var plain = Channel.FromString("Channel 1: SHT31 Temperature [Temperature]");
            Assert.Equal((false, 1, "SHT31 Temperature", "Temperature"), (plain.IsVirtual, plain.Index, plain.Description, plain.MeasureType));

            var dewPoint = Channel.FromString("Virtual Channel 256: Dew point [Dew Point]");
            Assert.Equal((true, 256, "Dew point", "Dew Point"), (dewPoint.IsVirtual, dewPoint.Index, dewPoint.Description, dewPoint.MeasureType));
        }

        [Fact]
        public void AValueThatDoesNotParseGivesAnErrorLine()
        {
            // The unit is set by hand because a channel listing line carries only the index,
            // description and measure type.
            var sensor = new Sensor("VCP-PTH450-CAL", "E24638", "2.2", 1);
            sensor.Channels[0] = Channel.FromString("Channel 0: MS5611 Pressure [Pressure]");
            sensor.Channels[0].Unit = "kPa";

            // n/a is not a number, so the expected output is the gauge with an error label and the
            // value -1, followed by an error comment.
            var metrics = sensor.GetChannelMetrics(0, "n/a");

            Assert.StartsWith("# HELP dracal_pressure_kPa Pressure\n# TYPE dracal_pressure_kPa gauge\n" +
                              "dracal_pressure_kPa{sensor=\"E24638\",error=\"true\"} -1\n# Error: ", metrics);
        }

        [Fact]
        public async Task ASensorAnsweringAnotherNumberOfValuesThanItHasChannelsFails()
        {
            Environment.SetEnvironmentVariable("DRACAL_DEVICES", ExporterTests.WriteDevices(
                "E24638|VCP-PTH450-CAL|2.2|Channel 0|MS5611 Pressure|Pressure|kPa|101.32"));
            var collector = new DracalMetricsCollector(ExporterTests.Stub);

            // The sensor claims two channels but the device file holds only one line, so one value
            // comes back. ThrowsAsync requires exactly Exception, not a subtype.
            var error = await Assert.ThrowsAsync<Exception>(() => collector.GetMetricsAsync(new Sensor("VCP-PTH450-CAL", "E24638", "2.2", 2)));

            Assert.Equal("Invalid sensor output", error.Message);
        }
    }
}
