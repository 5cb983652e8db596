/*
 * The program's user settings: interface and base station address, display units, sampling rate
 * and the CSV log format. Empty strings let the current culture's values apply.
 */
using System.Configuration;

namespace EEHx.Properties
{
    /// <summary>
    /// Each property reads and writes the base indexer under its own name, so the key saved in the
    /// user config is the property name; renaming a property leaves any value saved under the old
    /// name unread, and the default applies.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The program shares this one instance. Synchronized wraps it so that access from several
        /// threads is serialized. The cast is needed because Synchronized returns the base type.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string IP { get { return (string)this[nameof(IP)]; } set { this[nameof(IP)] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Interface { get { return (string)this[nameof(Interface)]; } set { this[nameof(Interface)] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DecimalSeparator { get { return (string)this[nameof(DecimalSeparator)]; } set { this[nameof(DecimalSeparator)] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DateFormatString { get { return (string)this[nameof(DateFormatString)]; } set { this[nameof(DateFormatString)] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FieldSeparator { get { return (string)this[nameof(FieldSeparator)]; } set { this[nameof(FieldSeparator)] = value; } }

        /// <summary>
        /// The default value is text, converted to the property's type when no saved value exists.
        /// Here "0" becomes the integer 0, and "True" on the last setting becomes the boolean true.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int TemperatureUnitCode { get { return (int)this[nameof(TemperatureUnitCode)]; } set { this[nameof(TemperatureUnitCode)] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int DewPointUnitCode { get { return (int)this[nameof(DewPointUnitCode)]; } set { this[nameof(DewPointUnitCode)] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int PressureUnitCode { get { return (int)this[nameof(PressureUnitCode)]; } set { this[nameof(PressureUnitCode)] = value; } }

        /// <summary>
        /// Seconds between two readings.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int SamplingRate { get { return (int)this[nameof(SamplingRate)]; } set { this[nameof(SamplingRate)] = value; } }

        /// <summary>
        /// Each getter casts the stored object straight to the property's type, so a value of
        /// another type stored under that key throws on read rather than falling back to the
        /// default.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool FirstLineContainsFieldNames { get { return (bool)this[nameof(FirstLineContainsFieldNames)]; } set { this[nameof(FirstLineContainsFieldNames)] = value; } }
    }
}
