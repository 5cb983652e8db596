/*
 * Tests the CSV text that logging builds for each sensor type. LogOneReading runs one fixed
 * reading through CSVGenerator's header and line methods and pairs each header name with its
 * value, so the tests look up columns by name rather than by position. Separate tests cover EE895,
 * HTE501 and EEH210 devices, the decimal and field separator settings, and a rejected date format.
 * Two devices built as HTE501 differ only in serial number, and they log as HTE501 and TEE501. The
 * EE240 base station's data is read from the stub folder through a file URI and split with a
 * quote-aware pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EEHxComm;
using Xunit;

namespace EEHx.Tests
{
    public class CsvLogTests
    {
        /// <summary>
        /// The defaults are a dot decimal, a semicolon field separator and a year-month-day date,
        /// and each test overrides one of them by name. Field names on the first line give
        /// LogOneReading the header it needs.
        /// </summary>
        private static CSVSettings Settings(string decimalSeparator = ".", string fieldSeparator = ";", string dateFormat = "yyyy-MM-dd")
        {
            return new CSVSettings { FirstLineContainsFieldNames = true, DecimalSeparator = decimalSeparator, FieldSeparator = fieldSeparator, DateFormatString = dateFormat };
        }

        private static ReadEntry Reading()
        {
            // The tests expect these values back with two decimals. For example, 45.5 is logged as
            // "45.50" for relative humidity, 294.15 for kelvin, 410.0 and 412.0 for mean and raw
            // CO2, and 8.6, 47.5 and 281.75 for the three dew points.
            return new ReadEntry(7, new DateTime(2026, 3, 4, 5, 6, 7), 45.5, 21.0, 69.8, 294.15, 1013.0, 14.69, 410.0, 412.0, 8.6, 47.5, 281.75);
        }

        /// <summary>
        /// Writes header and line as the program's logging does and pairs each value with its column.
        /// </summary>
        private static Dictionary<string, string> LogOneReading(CSVSettings settings, EEHxDevice device)
        {
            var generator = new CSVGenerator(settings);
            string text = generator.CreateFileStart(device) + generator.CreateFileLine(new CSVLine(device, Reading()));
            // The text ends in a line break, so RemoveEmptyEntries drops the empty piece after it,
            // leaving exactly the header and the data line.
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            // UsedFieldSeparator is split on, not FieldSeparator, because a setting of "TAB"
            // becomes a real tab character there.
            var names = lines[0].Split(new[] { settings.UsedFieldSeparator }, StringSplitOptions.None);
            var values = lines[1].Split(new[] { settings.UsedFieldSeparator }, StringSplitOptions.None);
            Assert.Equal(names.Length, values.Length);
            // The pairs are grouped by name before building the dictionary. A name that appears
            // twice then keeps all its values, joined with "|", instead of making ToDictionary
            // throw.
            return names.Zip(values, (n, v) => new { n, v }).GroupBy(p => p.n).ToDictionary(g => g.Key, g => string.Join("|", g.Select(p => p.v)));
        }

        [Fact]
        public void EE895LogHasKelvinPressureAndCO2()
        {
            var row = LogOneReading(Settings(), new EEHxDevice { Type = EEHxType.EE895, SerialNumber = "12345678" });

            // Text fields such as the type and the serial number are written inside double quotes,
            // while numbers are written bare.
            Assert.Equal("\"EE895\"", row["DeviceType"]);
            Assert.Equal("\"12345678\"", row["SerialNumber"]);
            Assert.Equal("2026-03-04", row["Date"]);
            // The time carries hundredths of a second, so 05:06:07 is logged as "05:06:07.00".
            Assert.Equal("05:06:07.00", row["Time"]);
            Assert.False(row.ContainsKey("Relative Humidity"));
            Assert.Equal("21.00", row["Temperature [deg C]"]);
            Assert.Equal("294.15", row["Temperature [K]"]);
            Assert.Equal("1013.00", row["Pressure [mbar]"]);
            Assert.Equal("14.69", row["Pressure [psi]"]);
            Assert.Equal("410.00", row["CO2 mean [ppm]"]);
            Assert.Equal("412.00", row["CO2 raw [ppm]"]);
        }

        [Fact]
        public void HTE501LogHasKelvinAndDewPoints()
        {
            var row = LogOneReading(Settings(), new EEHxDevice { Type = EEHxType.HTE501, SerialNumber = "0000000200000001" });

            Assert.Equal("\"HTE501\"", row["DeviceType"]);
            Assert.Equal("45.50", row["Relative Humidity"]);
            Assert.Equal("294.15", row["Temperature [K]"]);
            Assert.Equal("8.60", row["Dewpoint [deg C]"]);
            Assert.Equal("47.50", row["Dewpoint [deg F]"]);
            Assert.Equal("281.75", row["Dewpoint [K]"]);
        }

        [Fact]
        public void TEE501LogHasKelvinWithoutHumidity()
        {
            var row = LogOneReading(Settings(), new EEHxDevice { Type = EEHxType.HTE501, SerialNumber = "0000000400000001" });

            Assert.Equal("\"TEE501\"", row["DeviceType"]);
            Assert.False(row.ContainsKey("Relative Humidity"));
            Assert.False(row.ContainsKey("Dewpoint [deg C]"));
            Assert.Equal("21.00", row["Temperature [deg C]"]);
            Assert.Equal("294.15", row["Temperature [K]"]);
        }

        [Fact]
        public void EEH210LogHasHumidityAndTwoTemperatures()
        {
            var row = LogOneReading(Settings(), new EEHxDevice { Type = EEHxType.EEH210, SerialNumber = "d_0001_d_1_2_3" });

            // Counting the distinct names makes any extra or missing column for this type fail the
            // test.
            Assert.Equal(8, row.Count);
            Assert.Equal("45.50", row["Relative Humidity"]);
            Assert.Equal("21.00", row["Temperature [deg C]"]);
            Assert.Equal("69.80", row["Temperature [deg F]"]);
        }

        [Fact]
        public void CommaDecimalWithTabSeparator()
        {
            var settings = Settings(",", "TAB");
            var row = LogOneReading(settings, new EEHxDevice { Type = EEHxType.EEH210 });

            // With a comma decimal setting, 45.5 is logged as "45,50".
            Assert.Equal("\t", settings.UsedFieldSeparator);
            Assert.Equal("45,50", row["Relative Humidity"]);
        }

        [Fact]
        public void RejectedDateFormatKeepsColumns()
        {
            // The closing brace makes this date format invalid. The Date column then holds a
            // message, the Time column is still formatted, and the helper's equal-length check
            // shows that the columns stay aligned.
            var row = LogOneReading(Settings(dateFormat: "yyyy}"), new EEHxDevice { Type = EEHxType.EEH210 });

            Assert.Equal("Invalid date format", row["Date"]);
            Assert.Equal("05:06:07.00", row["Time"]);
        }

        [Fact]
        public void EE240LogHasOneRowPerTransmitterProbeAndMeasurand()
        {
            // The base station stand-in's files, read as the program reads its web server.
            string address = new Uri(Path.Combine(RepoRoot(), "stubs", "EE240") + "/").AbsoluteUri;
            // The folder URI ends in "/", matching the form of the server address used by the web
            // tests.
            var comm = new EEHxComm.EEHxComm();
            var transmitters = comm.GetTransmitters(address);
            var probes = comm.GetProbes(address);
            var generator = new CSVGenerator(Settings(fieldSeparator: ","));

            // Split as a CSV reader does: a comma inside quotes belongs to the field.
            var lines = (generator.CreateFileStart(transmitters, probes) + generator.CreateFileLine(transmitters, probes))
                .Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => Regex.Split(l, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")).ToList();

            // There is one header line plus five data lines, one for each transmitter, probe and
            // measurand combination in the stub data.
            Assert.Equal(1 + 5, lines.Count);
            Assert.All(lines, l => Assert.Equal(21, l.Length)); // 20 columns, each followed by a separator
            var header = lines[0].ToList();
            // Single also checks that exactly one line holds the air pressure. Every lookup goes
            // through the header's index, so the column order is not fixed by the test.
            var pressure = lines.Single(l => l[header.IndexOf("Measurand")] == "Air pressure [mbar]");
            Assert.Equal("Warehouse", pressure[header.IndexOf("Device Name")]);
            Assert.Equal("Router", pressure[header.IndexOf("Device Type")]);
            Assert.Equal("21030012", pressure[header.IndexOf("Device S/N")]);
            Assert.Equal("Warning", pressure[header.IndexOf("Transmission Status")]);
            Assert.Equal("EE007", pressure[header.IndexOf("Sensor Model")]);
            Assert.Equal("21040023", pressure[header.IndexOf("Sensor S/N")]);
            Assert.Equal("Alarm", pressure[header.IndexOf("Sensor Status")]);
            Assert.Equal("985.3", pressure[header.IndexOf("Measured Data")]);
        }

        /// <summary>
        /// Walks up from the test binary's folder to the first ancestor that contains a "stubs"
        /// directory.
        /// </summary>
        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
