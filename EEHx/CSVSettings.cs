/*
 * Holds the CSV formatting choices: header flag, decimal separator, field separator and date
 * pattern. It validates them for WPF bindings through IDataErrorInfo and loads them from or saves
 * them to the application's user settings. Property setters go through the base class Set, and
 * changing FieldSeparator also recomputes UsedFieldSeparator, the text actually written between
 * fields. Defaults come from the current culture or from en-US, with fixed fallbacks if a culture
 * lookup throws. A bare constructor leaves every string null until it is assigned.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace EEHx
{
    public class CSVSettings : EplusE.INPCBase, IDataErrorInfo
    {
        #region data
        private bool _FirstLineContainsFieldNames;
        private string _DecimalSeparator;
        private string _FieldSeparator;
        /// <summary>
        /// Derived from _FieldSeparator: the word TAB maps to a tab character, and anything else is
        /// used unchanged. Only the FieldSeparator setter assigns it.
        /// </summary>
        private string _UsedFieldSeparator;
        private string _DateFormatString;
        #endregion

        #region properties
        public bool FirstLineContainsFieldNames { get { return _FirstLineContainsFieldNames; } set { Set(ref _FirstLineContainsFieldNames, value); } }
        public string DecimalSeparator { get { return _DecimalSeparator; } set { Set(ref _DecimalSeparator, value); } }
        public string FieldSeparator
        {
            get { return _FieldSeparator; }
            set
            {
                // Recomputes only when Set reports a change, so assigning the same value again
                // leaves UsedFieldSeparator untouched.
                if (Set(ref _FieldSeparator, value))
                {
                    if (_FieldSeparator == "TAB")
                    {
                        UsedFieldSeparator = "\t";
                    }
                    else
                    {
                        UsedFieldSeparator = _FieldSeparator;
                    }
                }
            }
        }
        /// <summary>
        /// Read-only to callers. The generators append this value, never FieldSeparator itself.
        /// </summary>
        public string UsedFieldSeparator { get { return _UsedFieldSeparator; } private set { Set(ref _UsedFieldSeparator, value); } }
        public string DateFormatString { get { return _DateFormatString; } set { Set(ref _DateFormatString, value); } }
        #endregion

        #region constructors
        /// <summary>
        /// All strings start null and the header flag false; call CSVSetting or assign the
        /// properties before generating output.
        /// </summary>
        public CSVSettings() { }
        #endregion

        #region public functions

        /// <summary>
        /// Sets field separator, date format and decimal separator.
        /// </summary>
        /// <param name="pUseEnglish">true ... Dateformat, Decimal and Sepator all in US; 
        ///                           false .. chose them according to current culture settings</param>
        public void CSVSetting(bool pUseEnglish = false)
        {
            if (pUseEnglish)
            {
                FieldSeparator = ENFieldSeparator;
                DateFormatString = ENDateFormatString;
                DecimalSeparator = ENDecimalSeparator;
            }
            else
            {
                FieldSeparator = LocalFieldSeparator;
                DateFormatString = LocalDateFormatString;
                DecimalSeparator = LocalDecimalSeparator;
            }
        }

        public static CSVSettings GetFromSettings()
        {
            CSVSettings csvs = new CSVSettings();

            // Each stored string is used only if it is non-empty; otherwise the current culture's
            // value is taken. On empty stored settings the result matches CSVSetting(false) apart
            // from the header flag.
            if (!string.IsNullOrEmpty(Properties.Settings.Default.DecimalSeparator))
            {
                csvs.DecimalSeparator = Properties.Settings.Default.DecimalSeparator;
            }
            else
            {
                csvs.DecimalSeparator = LocalDecimalSeparator;
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.DateFormatString))
            {
                csvs.DateFormatString = Properties.Settings.Default.DateFormatString;
            }
            else
            {
                csvs.DateFormatString = LocalDateFormatString;
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.FieldSeparator))
            {
                csvs.FieldSeparator = Properties.Settings.Default.FieldSeparator;
            }
            else
            {
                csvs.FieldSeparator = LocalFieldSeparator;
            }

            // The header flag has no fallback; the stored boolean is used as it is.
            csvs.FirstLineContainsFieldNames = Properties.Settings.Default.FirstLineContainsFieldNames;

            return csvs;
        }

        public static CSVSettings FromOtherInstance(CSVSettings csvs)
        {
            // Copies through the setters, so the copy derives its own UsedFieldSeparator. The two
            // instances share no state afterwards.
            CSVSettings newCSVS = new CSVSettings();

            newCSVS.DecimalSeparator = csvs.DecimalSeparator;
            newCSVS.DateFormatString = csvs.DateFormatString;
            newCSVS.FieldSeparator = csvs.FieldSeparator;
            newCSVS.FirstLineContainsFieldNames = csvs.FirstLineContainsFieldNames;

            return newCSVS;
        }

        public void StoreInfo()
        {
            // FieldSeparator is stored rather than UsedFieldSeparator, so a TAB choice is saved as
            // the word TAB and mapped again on load.
            Properties.Settings.Default.DecimalSeparator = DecimalSeparator;
            Properties.Settings.Default.DateFormatString = DateFormatString;
            Properties.Settings.Default.FieldSeparator = FieldSeparator;
            Properties.Settings.Default.FirstLineContainsFieldNames = FirstLineContainsFieldNames;
            // A failed save is swallowed: the values stay in memory for this session but may be
            // missing on the next start.
            try
            {
                Properties.Settings.Default.Save();
            }
            catch
            {
                // ignore any exception
            }
        }

        /// <summary>
        /// Returns the correct DateFormatString for the local user.
        /// </summary>
        public static string LocalDateFormatString
        {
            get
            {
                try
                {
                    // Escapes each date separator so the formatter writes it literally instead of
                    // substituting the culture's separator. For example, a short pattern
                    // dd.MM.yyyy with separator "." becomes dd\.MM\.yyyy, the same text as the
                    // fallback below.
                    return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace(DateTimeFormatInfo.CurrentInfo.DateSeparator, @"\" + DateTimeFormatInfo.CurrentInfo.DateSeparator);
                }
                catch
                {
                    return @"dd\.MM\.yyyy";
                }
            }
        }

        /// <summary>
        /// Returns the decimal separator for the current culture
        /// </summary>
        public static string LocalDecimalSeparator
        {
            get
            {
                try
                {
                    return NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                }
                catch
                {
                    return ",";
                }
            }
        }

        /// <summary>
        /// Returns the field separator for the current culture.
        /// </summary>
        public static string LocalFieldSeparator
        {
            get
            {
                try
                {
                    return CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                }
                catch
                {
                    return ";";
                }
            }
        }

        /// <summary>
        /// Created once, when the type is first used, and shared by the three EN properties below.
        /// </summary>
        private static CultureInfo ciEN_US = new CultureInfo("en-US");

        public static string ENDateFormatString
        {
            get
            {
                try
                {
                    // Same escaping as LocalDateFormatString: the en-US pattern M/d/yyyy becomes
                    // M\/d\/yyyy, the same text as the fallback.
                    return ciEN_US.DateTimeFormat.ShortDatePattern.Replace(ciEN_US.DateTimeFormat.DateSeparator, @"\" + ciEN_US.DateTimeFormat.DateSeparator);
                }
                catch
                {
                    return @"M\/d\/yyyy";
                }
            }
        }

        public static string ENDecimalSeparator
        {
            get
            {
                try
                {
                    return ciEN_US.NumberFormat.NumberDecimalSeparator;
                }
                catch
                {
                    return ".";
                }
            }
        }

        public static string ENFieldSeparator
        {
            get
            {
                try
                {
                    return ciEN_US.TextInfo.ListSeparator;
                }
                catch
                {
                    return ",";
                }
            }
        }

        #endregion



        /// <summary>
        /// Always null: there is no object-level error, only the per-property messages from the
        /// indexer.
        /// </summary>
        public string Error
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Called with a property name; returns a message for an invalid value or null when the
        /// value is valid. Names other than the three handled below are always valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "DecimalSeparator":
                        {
                            // Requires exactly one non-whitespace character, so a space is
                            // rejected as a decimal separator.
                            if (string.IsNullOrWhiteSpace(this._DecimalSeparator) || this._DecimalSeparator.Length != 1)
                            {
                                return "Enter a valid separator";
                            }
                            // The clash check is repeated under FieldSeparator, so a query for
                            // either property reports it.
                            if (this._DecimalSeparator == this._FieldSeparator)
                            {
                                return "Decimal separator and Field separator must be different";
                            }
                        }
                        break;
                    case "FieldSeparator":
                        {
                            // Accepts any single character, including a space, or the word TAB. A
                            // valid decimal separator has one character, so TAB can never clash
                            // with it.
                            if (string.IsNullOrEmpty(this._FieldSeparator) || (this._FieldSeparator.Length != 1 && this._FieldSeparator != "TAB"))
                            {
                                return "Enter a valid separator";
                            }
                            if (this._DecimalSeparator == this._FieldSeparator)
                            {
                                return "Decimal separator and Field separator must be different";
                            }
                        }
                        break;
                    case "DateFormatString":
                        {
                            // Only blankness is checked here. A pattern the formatter rejects
                            // still passes and later shows up as placeholder text in BuildLine's
                            // date column.
                            if (string.IsNullOrWhiteSpace(this._DateFormatString))
                            {
                                return "Enter a valid Format string";
                            }
                        }
                        break;
                }

                return null;
            }
        }
    }
}
