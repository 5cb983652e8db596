/*
 * Checks how EEHxDevice derives its display name and humidity availability from Type, and for the
 * HTE501 type also from SerialNumber. It also checks that PropertyChanged is raised for
 * TypeForDisplay when either input changes.
 */
using System.Collections.Generic;
using Xunit;

namespace EEHxComm.Tests
{
    public class DeviceRulesTests
    {
        /// <summary>
        /// The HTE501 rows share one type and differ only in serial, so the serial alone picks
        /// among HTE501, HTE301, TEE501 and TEE301. Only the HTE parts report humidity.
        /// </summary>
        [Theory]
        [InlineData(EEHxType.EEH110, null, "EEH110", true)]
        [InlineData(EEHxType.EEH210, null, "EEH210", true)]
        [InlineData(EEHxType.EE895, null, "EE895", false)]
        [InlineData(EEHxType.INVALID, null, "???", false)]
        [InlineData(EEHxType.HTE501, "0000000200000001", "HTE501", true)]
        [InlineData(EEHxType.HTE501, "0000000600000001", "HTE301", true)]
        [InlineData(EEHxType.HTE501, "0000000400000001", "TEE501", false)]
        [InlineData(EEHxType.HTE501, "0000000800000001", "TEE301", false)]
        public void TypeAndSerialDecideDisplayAndHumidity(EEHxType type, string serial, string display, bool rh)
        {
            var device = new EEHxDevice { Type = type, SerialNumber = serial };

            Assert.Equal(display, device.TypeForDisplay);
            Assert.Equal(rh, device.RHAvailable);
            // The Is flags are expected to agree with the display name, so each row needs only two
            // expectations.
            Assert.Equal(display == "HTE301", device.IsHTE301);
            Assert.Equal(display == "HTE501", device.IsHTE501);
            Assert.Equal(display.StartsWith("TEE"), device.IsTEE);
        }

        [Fact]
        public void DisplayIsRaisedForTypeAndThenSerial()
        {
            var device = new EEHxDevice();
            var shown = new List<string>();
            device.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(EEHxDevice.TypeForDisplay)) shown.Add(device.TypeForDisplay); };

            device.Type = EEHxType.HTE501;
            device.SerialNumber = "0000000600000001";

            // Setting the type while the serial is still null gives "???". The serial change then
            // raises TypeForDisplay again and gives HTE301.
            Assert.Equal(new[] { "???", "HTE301" }, shown);
        }
    }
}
