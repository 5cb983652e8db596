/*
 * Checks CSVSettings in two ways. The string indexer should return an error message for a named
 * property, or null when it is valid. StoreInfo followed by GetFromSettings should round-trip
 * every setting.
 */
using Xunit;

namespace EEHx.Tests
{
    public class CsvSettingsTests
    {
        [Fact]
        public void SeparatorsAreValidated()
        {
            var settings = new CSVSettings { DecimalSeparator = ",", FieldSeparator = ",", DateFormatString = "yyyy" };
            Assert.Equal("Decimal separator and Field separator must be different", settings["DecimalSeparator"]);
            Assert.Equal("Decimal separator and Field separator must be different", settings["FieldSeparator"]);

            // Switching the field separator to TAB ends the clash, and the message goes from both
            // properties, so each lookup reflects the current values.
            settings.FieldSeparator = "TAB";
            Assert.Null(settings["DecimalSeparator"]);
            Assert.Null(settings["FieldSeparator"]);

            // A two-character separator and a blank format string are each rejected with their own
            // message.
            settings.FieldSeparator = ";;";
            Assert.Equal("Enter a valid separator", settings["FieldSeparator"]);
            settings.DateFormatString = " ";
            Assert.Equal("Enter a valid Format string", settings["DateFormatString"]);
        }

        [Fact]
        public void StoredSettingsComeBack()
        {
            var stored = new CSVSettings { DecimalSeparator = ",", FieldSeparator = "TAB", DateFormatString = "dd/MM/yyyy", FirstLineContainsFieldNames = false };
            stored.StoreInfo();

            var loaded = CSVSettings.GetFromSettings();

            Assert.Equal(",", loaded.DecimalSeparator);
            Assert.Equal("TAB", loaded.FieldSeparator);
            // The stored name TAB comes back unchanged, while UsedFieldSeparator turns it into the
            // tab character.
            Assert.Equal("\t", loaded.UsedFieldSeparator);
            Assert.Equal("dd/MM/yyyy", loaded.DateFormatString);
            Assert.False(loaded.FirstLineContainsFieldNames);
        }
    }
}
