/*
 * Runs EEHxComm against an IOWarrior adapter whose native library, iowkit.dll, exports
 * IowKitStandInPlug to choose which sensor answers. Each test plugs a sensor by type name or by
 * serial, then opens and scans. It checks the detected type, I2C address, serial number and
 * readings. The HTE501 family tests also exercise heater, resolution, single-shot and periodic
 * measurement calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace EEHxComm.Tests
{
    /// <summary>
    /// Sensors on the IOWarrior stand-in, which holds 23.44 °C and 45.68 %RH. The adapter holds one
    /// sensor per process, so these tests run one after the other.
    /// </summary>
    public class IOWarriorTests
    {
        [DllImport("iowkit.dll")]
        private static extern void IowKitStandInPlug(string sensor);

        /// <summary>
        /// The sensor is plugged before Open so the scan that follows sees it. The IsOpen assertion
        /// stops a test at the open step rather than letting a null from Scan surface later.
        /// </summary>
        private static EEHxDevice OpenAndScan(EEHxComm comm, string sensor)
        {
            IowKitStandInPlug(sensor);
            comm.Open();
            Assert.True(comm.IsOpen);
            return comm.Scan();
        }

        [Fact]
        public void OpenWithoutAdapterStaysClosed()
        {
            using (var comm = new EEHxComm())
            {
                IowKitStandInPlug("");
                // Open does not throw when it finds no adapter: IsOpen stays false and Scan
                // returns null.
                comm.Open();

                Assert.False(comm.IsOpen);
                Assert.Null(comm.Scan());
            }
        }

        [Fact]
        public void EEH210IsFoundReadAndSet()
        {
            using (var comm = new EEHxComm())
            {
                EEHxDevice device = OpenAndScan(comm, "EEH210");

                Assert.Equal(EEHxType.EEH210, device.Type);
                // IOW_SerialNumber is the adapter's own serial, separate from the sensor serial
                // checked below.
                Assert.Equal("00001A2B", comm.IOW_SerialNumber);
                Assert.Equal("IO-Warrior Kit stand-in", IOWarrior.IowKitFunctions.IowKitVersion());
                Assert.Equal(0x40, device.Address);
                // The EEH serial has five underscore-separated fields, the second being four hex
                // digits. The pattern checks that shape before the exact value is compared.
                Assert.Matches(new Regex(@"^\d+_[0-9A-F]{4}_\d+_\d+_\d+$"), device.SerialNumber);
                Assert.Equal("3_1A2B_17_5_9", device.SerialNumber);
                // Readings are compared within 0.01 of the held values. The conversions use six
                // decimal places because they are derived from the returned Celsius.
                Assert.Equal(45.68, comm.GetHumidity(device), 0.01);
                double celsius = comm.GetTemperature(device, out double fahrenheit, out double kelvin);
                Assert.Equal(23.44, celsius, 0.01);
                Assert.Equal(celsius * 1.8 + 32, fahrenheit, 6);
                Assert.Equal(celsius + 273.15, kelvin, 6);

                // SetSensorResolution returns an int, which the test expects to equal the
                // requested level.
                Assert.Equal(2, comm.SetSensorResolution(device, 2));
                Assert.Equal(2, comm.GetSensorResolution(device));
                Assert.True(device.IsAlive);
            }
        }

        [Fact]
        public void EEH110IsFound()
        {
            using (var comm = new EEHxComm())
            {
                EEHxDevice device = OpenAndScan(comm, "EEH110");

                // The EEH110 reports the same serial as the EEH210, so only Type tells them apart
                // here.
                Assert.Equal(EEHxType.EEH110, device.Type);
                Assert.Equal("3_1A2B_17_5_9", device.SerialNumber);
            }
        }

        [Fact]
        public void HTE501IsFoundAndUsed()
        {
            using (var comm = new EEHxComm())
            {
                // The HTE501 is plugged by a 16-character serial rather than a type name, and that
                // serial decides which part it reports.
                EEHxDevice device = OpenAndScan(comm, "1234567200ABCDEF");

                Assert.Equal(EEHxType.HTE501, device.Type);
                // It answers at I2C address 0x44, unlike the EEH sensors at 0x40.
                Assert.Equal(0x44, device.Address);
                Assert.Equal("1234567200ABCDEF", device.SerialNumber);
                Assert.Equal("HTE501", device.TypeForDisplay);
                Assert.Equal(23.44, comm.GetTemperature(device, out _, out double kelvin), 0.01);
                Assert.Equal(23.44 + 273.15, kelvin, 0.01);
                Assert.Equal(45.68, comm.GetHumidity(device), 0.01);
                // Magnus formula for 23.44 °C and 45.68 %RH.
                Assert.Equal(11.05, comm.GetDewPoint(device, out _, out _), 0.05);

                // The expected heater status is computed from the level 2 passed to
                // HTE501TurnHeaterOn. After HTE501TurnHeaterOff the status reads 7, not 0.
                Assert.True(comm.HTE501TurnHeaterOn(device, 2));
                Assert.Equal(2 * 8 + 6, comm.HTE501GetHeaterStatus(device));
                Assert.True(comm.HTE501TurnHeaterOff(device));
                Assert.Equal(7, comm.HTE501GetHeaterStatus(device));

                // Temperature and humidity resolutions are set through the "T" and "H" selectors
                // and read back independently. Setting H to 5 therefore leaves T at 3.
                comm.SetSensorResolution(device, 3, "T");
                comm.SetSensorResolution(device, 5, "H");
                Assert.Equal(3, comm.GetSensorResolution(device, "T"));
                Assert.Equal(5, comm.GetSensorResolution(device, "H"));

                // The single shot returns humidity and gives Celsius through its first out
                // parameter.
                Assert.Equal(45.68, comm.HTE501SingleShotMeasurement(device, 0x10, out double shotC, out _, out _), 0.01);
                Assert.Equal(23.44, shotC, 0.01);
                Assert.True(comm.HTE501StartPeriodicMeasurement(device, 4));
                // The interval takes a double, so a fractional value such as 1.5 is accepted.
                Assert.True(comm.HTE501SetMeasuringIntervall(device, 1.5));
                Assert.True(device.IsAlive);
            }
        }

        [Theory]
        [InlineData("1234567600ABCDEF", "HTE301", true)]
        [InlineData("1234567400ABCDEF", "TEE501", false)]
        [InlineData("1234567800ABCDEF", "TEE301", false)]
        public void HTE501FamilyReadingsFollowThePart(string serial, string part, bool humidity)
        {
            // These rows cover the rest of the family. The TEE parts have no humidity, so
            // GetHumidity is called only when the row says humidity is available.
            using (var comm = new EEHxComm())
            {
                EEHxDevice device = OpenAndScan(comm, serial);

                Assert.Equal(part, device.TypeForDisplay);
                Assert.Equal(humidity, device.RHAvailable);
                Assert.Equal(23.44, comm.GetTemperature(device, out _, out _), 0.01);
                if (humidity) Assert.Equal(45.68, comm.GetHumidity(device), 0.01);
            }
        }
    }
}
