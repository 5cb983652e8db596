/*
 * Runs EEHxComm against an EE895 evaluation kit reached through a serial port. A class fixture
 * links two pseudo-terminals with socat, publishes the kit end in MCP2221_KIT_UART and hands the
 * tests the other end as the port to open. Each test opens its own EEHxComm and scans for the
 * sensor. The tests check temperature, CO2 and pressure readings, the sampling-rate and filter
 * settings, switching between UART and I2C, and a port path with nothing behind it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace EEHxComm.Tests
{
    /// <summary>
    /// Plugs in the evaluation kit stand-in: a pty pair from socat, the kit on one end and the
    /// library's serial port on the other.
    /// </summary>
    public sealed class EE895Kit : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per fixture keeps its two links from colliding with those of another
        /// run. Dispose deletes the folder recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ee895-" + Guid.NewGuid().ToString("N"));
        private readonly Process _socat;
        public string Port { get; }

        public EE895Kit()
        {
            Directory.CreateDirectory(_folder);
            string kit = Path.Combine(_folder, "kit");
            Port = Path.Combine(_folder, "port");
            // With raw,echo=0 on both ends, bytes pass unchanged and neither side sees its own
            // writes echoed back.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={kit} pty,raw,echo=0,link={Port}");
            // socat creates the links after it starts, so this waits up to about 5 seconds (50 ×
            // 100 ms) for both. If they never appear, the loop ends without an error.
            for (int i = 0; i < 50 && !(File.Exists(kit) && File.Exists(Port)); i++) Thread.Sleep(100);
            // The variable is process-wide and is set only once the links exist. Dispose clears it
            // before stopping socat.
            Environment.SetEnvironmentVariable("MCP2221_KIT_UART", kit);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MCP2221_KIT_UART", null);
            _socat.Kill();
            Directory.Delete(_folder, true);
        }
    }

    public class EE895Tests : IClassFixture<EE895Kit>
    {
        private readonly EE895Kit _kit;

        public EE895Tests(EE895Kit kit)
        {
            _kit = kit;
        }

        /// <summary>
        /// Shared by both tests, so the same values are checked over UART and after each interface
        /// switch. The derived units are checked against conversions of the returned values, not
        /// against fixed numbers.
        /// </summary>
        private static void AssertReadings(EEHxComm comm, EEHxDevice device)
        {
            double celsius = comm.GetTemperature(device, out double fahrenheit, out double kelvin);
            Assert.Equal(23.45, celsius, 3);
            Assert.Equal(celsius * 1.8 + 32, fahrenheit, 3);
            Assert.Equal(celsius + 273.15, kelvin, 3);
            // GetCO2 returns 612 and gives a second reading, 618, through its out parameter.
            Assert.Equal(612, comm.GetCO2(device, out double co2Raw), 3);
            Assert.Equal(618, co2Raw, 3);
            double mbar = comm.GetPressureMbar(device, out double psi);
            Assert.Equal(1013.25, mbar, 3);
            Assert.Equal(mbar * 0.0145038, psi, 3);
            Assert.True(device.IsAlive);
        }

        [Fact]
        public void SerialPortFindsAndReadsTheSensor()
        {
            using (var comm = new EEHxComm())
            {
                // Both out flags are expected to be false for the pty port opened here.
                comm.Open(_kit.Port, out bool inUse, out bool isI2c);
                Assert.True(comm.IsOpen);
                Assert.False(inUse);
                Assert.False(isI2c);

                EEHxDevice device = comm.Scan();
                Assert.Equal(EEHxType.EE895, device.Type);
                Assert.Equal("2150000123", device.SerialNumber);
                Assert.Equal("V1.05", device.EE895FirmwareVersion);
                AssertReadings(comm, device);

                // Each setter reports success, and the matching getter then reads the new value
                // back.
                Assert.True(comm.SetSensorSamplingRate(device, 30));
                Assert.Equal(30, comm.GetSensorSamplingRate(device));
                Assert.True(comm.SetSensorFilterCoeff(device, 7));
                Assert.Equal(7, comm.GetSensorFilterCoeff(device));
            }
        }

        [Fact]
        public void ToggleSwitchesBetweenUartAndI2c()
        {
            using (var comm = new EEHxComm())
            {
                comm.Open(_kit.Port, out _, out _);
                EEHxDevice device = comm.Scan();

                // Switching interfaces keeps the connection open. A new Scan still finds the same
                // serial, and the device found over UART still gives the same readings.
                comm.ToggleEE895Interface(out bool isI2c);
                Assert.True(isI2c);
                Assert.True(comm.IsOpen);
                Assert.Equal("2150000123", comm.Scan().SerialNumber);
                AssertReadings(comm, device);

                comm.ToggleEE895Interface(out isI2c);
                Assert.False(isI2c);
                Assert.True(comm.IsOpen);
                AssertReadings(comm, device);
            }
        }

        [Fact]
        public void MissingPortFindsNothing()
        {
            using (var comm = new EEHxComm())
            {
                // A path with no device behind it leaves the connection closed rather than
                // throwing, and Scan then returns null.
                comm.Open(Path.Combine(Path.GetTempPath(), "no-such-port"), out _, out _);

                Assert.False(comm.IsOpen);
                Assert.Null(comm.Scan());
            }
        }
    }
}
