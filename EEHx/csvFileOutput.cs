/*
 * Turns device readings into CSV text. CSVGenerator produces the header and the per-reading lines,
 * and CSVLine holds one reading and formats it. Both read the separators, date pattern and header
 * flag from one shared CSVSettings object, so a settings change affects every later call. For the
 * main sensor devices, a caller writes CreateFileStart once and then CreateFileLine for each
 * reading. Wireless transmitter data has its own header and line pair, which emits one row per
 * transmitter, probe and measurand. The columns depend on the device type, so the header builder
 * and the line builder must add optional columns under matching conditions or the columns will not
 * line up.
 */
using EplusE;
using EEHxComm;
using System;
using System.Globalization;
using System.Text;

namespace EEHx
{
    /// <summary>
    /// Holds the settings reference and the line separator. Every public method returns a text
    /// fragment and writes nothing itself.
    /// </summary>
    public class CSVGenerator
    {
        /// <summary>
        /// Appended after every header and data line. The constructor sets it to CRLF, and a caller
        /// may replace it through LineSeparator.
        /// </summary>
        private string _LineSeparator;
        public string LineSeparator
        {
            get { return _LineSeparator; }
            set
            {
                if (_LineSeparator != value)
                {
                    _LineSeparator = value;
                }
            }
        }
        /// <summary>
        /// Kept by reference, not copied, so edits to the CSVSettings object after construction
        /// show up in later output.
        /// </summary>
        private CSVSettings _Settings;
        public CSVSettings Settings
        {
            get { return _Settings; }
            set
            {
                if (_Settings != value)
                {
                    _Settings = value;
                }
            }
        }

        /// <summary>
        /// pSettings must not be null, because every builder method dereferences _Settings. A null
        /// here only surfaces as an exception on first use.
        /// </summary>
        public CSVGenerator(CSVSettings pSettings)
        {
            Settings = pSettings;
            _LineSeparator = "\r\n";
        }

        /// <summary>
        /// Builds a preview of a log file for this device: an optional header, then two fixed
        /// readings. Sample 1 is stamped 70 seconds ago and sample 2 now, and both are formatted
        /// with the current settings. The fixed values are consistent with each other, e.g. 22.0 °C
        /// = 71.6 °F = 295.15 K and 23.0 °C = 73.4 °F = 296.15 K. CSVLine keeps only the values
        /// that its device type writes.
        /// </summary>
        public string GenerateSample(EEHxDevice device)
        {
            string strRet = "";

            if (_Settings.FirstLineContainsFieldNames == true)
            {
                // The EE895 flag adds the Kelvin, pressure and CO2 columns, and the HTE501 flag
                // adds the Kelvin and dew point columns. RHAvailable decides whether the humidity
                // column appears.
                strRet += CSVLine.BuildFieldNameLine(_Settings,
                                                     (device.Type == EEHxType.EE895), 
                                                     device.RHAvailable, 
                                                     (device.Type == EEHxType.HTE501));
                strRet += LineSeparator;
            }

            // Arguments follow the CSVLine constructor order: sample, time, RH, °C, °F, K, mbar,
            // psi, CO2 mean, CO2 raw, then dew point in °C, °F and K.
            CSVLine line1 = new CSVLine(
                device,
                1,
                DateTime.Now.AddSeconds(-70.0),
                35.0,
                22.0,
                71.6,
                295.15,
                962.5,
                14.0,
                775.0,
                774.8,
                22.0,
                71.6,
                295.15);
            strRet += line1.BuildLine(_Settings);
            strRet += LineSeparator;

            CSVLine line2 = new CSVLine(
                device,
                2,
                DateTime.Now,
                36.0,
                23.0,
                73.4,
                296.15,
                950.0,
                13.7,
                778.0,
                777.5,
                22.0,
                71.6,
                295.15);
            strRet += line2.BuildLine(_Settings);
            strRet += LineSeparator;

            return strRet;
        }

        /// <summary>
        /// Creates the file Start with the header line
        /// </summary>
        /// <param name="device"></param>
        /// <returns>The first Line</returns>
        public string CreateFileStart(EEHxDevice device)
        {
            string strRet = "";

            // Returns an empty string when headers are off, so a caller can write the result
            // unconditionally.
            if (_Settings.FirstLineContainsFieldNames == true)
            {
                strRet += CSVLine.BuildFieldNameLine(_Settings, (device.Type == EEHxType.EE895), device.RHAvailable, (device.Type == EEHxType.HTE501));
                strRet += LineSeparator;
            }
            return strRet;
        }        

        /// <summary>
        /// Creates the file Start with the header line
        /// </summary>
        /// <param name="transmitters">transmitters</param>
        /// <param name="probes">probes</param>
        /// <returns>The first Line</returns>
        public string CreateFileStart(EE240Transmitters transmitters, EE240Probes probes)
        {
            // Header for the wireless transmitter log. The labels are fixed English text, and
            // their order must match the transmitter CreateFileLine field for field, 20 columns in
            // all.
            StringBuilder strRet = new StringBuilder();

            if (_Settings.FirstLineContainsFieldNames == true)
            {
                strRet.Append("Time Stamp");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Device Name");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Device Type");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Device S/N");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Transmission Status");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Retries [internal]");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Signal Strength [%]");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Signal Strength [internal]");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Transmission Interval [s]");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Data Age [s]");
                strRet.Append(_Settings.UsedFieldSeparator);
                // Quoted, since the label holds commas.
                strRet.Append("\"Battery Voltage [V], If Value is < 0,5 the power is external supply\"");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Up-Time since power on [s]");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Data Transmission Duration [ms]");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Sensor Model");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Sensor Type");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Sensor S/N");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Sensor Status");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Supply Voltage Sensor [V]");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Measurand");
                strRet.Append(_Settings.UsedFieldSeparator);
                strRet.Append("Measured Data");
                strRet.Append(_Settings.UsedFieldSeparator);
                // Every label, including the last one, is followed by a field separator, so the
                // line ends with a separator before the line break. The transmitter data lines end
                // the same way.
                strRet.Append(LineSeparator);
            }
            return strRet.ToString();
        }

        /// <summary>
        /// Build the CSV line for one ReadEntry.
        /// </summary>
        /// <param name="pcsvLine"></param>
        /// <returns>The line including the line separator</returns>
        public string CreateFileLine(CSVLine pcsvLine)
        {
            string strRet = "";
            // A null line yields an empty string rather than an exception.
            if (pcsvLine != null)
            {
                strRet += pcsvLine.BuildLine(_Settings);
                strRet += LineSeparator;
            }
            return strRet;
        }

        /// <summary>
        /// Build the CSV line for one EE240 measure.
        /// </summary>
        /// <param name="transmitters">transmitters</param>
        /// <param name="probes">probes</param>
        /// <returns></returns>
        internal string CreateFileLine(EE240Transmitters transmitters, EE240Probes probes)
        {
            // Emits one row per measurand of every probe attached to every transmitter. For each
            // serial number in a transmitter's probe list, the whole probe collection is scanned
            // for a matching key. For example, a transmitter listing two probes with three
            // measurands each yields six rows, all repeating the transmitter columns. A listed
            // serial with no matching probe produces no row, and a serial listed twice produces
            // its rows twice.
            StringBuilder strRet = new StringBuilder();

            foreach (var transmitter in transmitters.transmitters)
            {
                var probes2 = transmitter.Value.probes;
                foreach (var probeSerNr in probes2)
                {
                    foreach (var probe in probes.probes)
                    {
                        if (probe.Key != probeSerNr)
                            continue;

                        foreach (var meas in probe.Value.MeasVals)
                        {
                            // Stamped with the time of writing in a fixed pattern, independent of
                            // DateFormatString. Each row calls DateTime.Now separately, so rows
                            // from one call can carry different seconds.
                            strRet.Append(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.name);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // A devType of 1 is labelled Transmitter; every other value is
                            // labelled Router.
                            if (transmitter.Value.devType == 1)
                            {
                                strRet.Append("Transmitter");
                            }
                            else
                            {
                                strRet.Append("Router");
                            }
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // The transmitter's key fills the device serial number column.
                            strRet.Append(transmitter.Key);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // Alert code 0 maps to OK and 1 to Warning; any other value, negative
                            // ones included, is written as Alarm. The probe status further down
                            // uses the same mapping.
                            if (transmitter.Value.alertCode == 0)
                            {
                                strRet.Append("OK");
                            }
                            else if (transmitter.Value.alertCode == 1)
                            {
                                strRet.Append("Warning");
                            }
                            else
                            {
                                strRet.Append("Alarm");
                            }
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.ataiRetries);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.rssiPct);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.rssiVal);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.updateIntervalSecs);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.age);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.voltBattery);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.upTime); // secs
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(transmitter.Value.totalTxDur);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // ProbeType is padded to three digits, so 7 becomes EE007.
                            strRet.Append("EE" + probe.Value.ProbeType.ToString("D3"));
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // A ProbeSubType of 0 is labelled Module, and any other value Probe.
                            if (probe.Value.ProbeSubType == 0)
                            {
                                strRet.Append("Module");
                            }
                            else
                            {
                                strRet.Append("Probe");
                            }
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // The probe's key in the probe collection is written as the sensor
                            // serial number.
                            strRet.Append(probe.Key);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            if (probe.Value.AlertCode == 0)
                            {
                                strRet.Append("OK");
                            }
                            else if (probe.Value.AlertCode == 1)
                            {
                                strRet.Append("Warning");
                            }
                            else
                            {
                                strRet.Append("Alarm");
                            }
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // The E2 bus voltage comes from the transmitter, not the probe, so all
                            // probes of one transmitter show the same supply voltage.
                            strRet.Append(transmitter.Value.voltE2Bus);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            // meas.Key is converted to an int and cast to MeasurandCodes.
                            // GetDescription returns the member's Description text or else its
                            // name. For a value with no matching member, it returns the enum's
                            // ToString text.
                            strRet.Append(EnumHelper.GetDescription((MeasurandCodes)EplusE.StringHelper.ToInt(meas.Key)));
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(meas.Value.Value);
                            strRet.Append(_Settings.UsedFieldSeparator);
                            strRet.Append(LineSeparator);
                        }
                    }
                }

            }
            return strRet.ToString();
        }
    }

    /// <summary>
    /// One reading of one device, fixed at construction together with the number formats and the
    /// device type. Those decide which columns BuildLine writes. The device type and serial number
    /// are captured as strings, so later changes to the device object do not reach an existing
    /// line.
    /// </summary>
    public class CSVLine
    {
        #region data
        private string _DeviceType;
        private string _SerialNumber;
        /// <summary>
        /// Custom numeric format strings such as "0.00", built in the constructor from the
        /// configured decimal places.
        /// </summary>
        private string _CO2ValueFormat;
        private string _HumidityValueFormat;
        private string _TempValueFormat;
        private string _PressureValueFormat;
        private string _DewpointValueFormat;

        /// <summary>
        /// Copied from the device; decides whether BuildLine writes the humidity column.
        /// </summary>
        private bool _RHAvailable;
        private int _Sample;
        private DateTime _Time;
        private double _RelHumidity;
        private double _TempC;
        private double _TempF;
        private double _TempK;
        private double _DewpC;
        private double _DewpF;
        private double _DewpK;
        private double _PressureMbar;
        private double _PressurePsi;
        private double _CO2ppmMean;
        private double _CO2ppmRaw;
        #endregion

        /// <summary>
        /// The setters below only store the value; nothing re-checks the device type. A value set
        /// on a field that the device type does not write never appears in BuildLine output.
        /// </summary>
        public int Sample
        {
            get { return _Sample; } set { if (_Sample != value) { _Sample = value; } }
        }

        public DateTime Time
        {
            get { return _Time; } set { if (_Time != value) { _Time = value; } }
        }

        public double RelHumidity
        {
            get { return _RelHumidity; } set { if (_RelHumidity != value) { _RelHumidity = value; } }
        }

        public double TempC
        {
            get { return _TempC; } set { if (_TempC != value) { _TempC = value; } }
        }

        public double TempF
        {
            get { return _TempF; } set { if (_TempF != value) { _TempF = value; } }
        }

        public double TempK
        {
            get { return _TempK; } set { if (_TempK != value) { _TempK = value; } }
        }
        public double DewpC
        {
            get { return _DewpC; } set { if (_DewpC != value) { _DewpC = value; } }
        }

        public double DewpF
        {
            get { return _DewpF; } set { if (_DewpF != value) { _DewpF = value; } }
        }

        public double DewpK
        {
            get { return _DewpK; } set { if (_DewpK != value) { _DewpK = value; } }
        }

        public double PressureMbar
        {
            get { return _PressureMbar; } set { if (_PressureMbar != value) { _PressureMbar = value; } }
        }

        public double PressurePsi
        {
            get { return _PressurePsi; } set { if (_PressurePsi != value) { _PressurePsi = value; } }
        }

        public double CO2ppmMean
        {
            get { return _CO2ppmMean; } set { if (_CO2ppmMean != value) { _CO2ppmMean = value; } }
        }

        public double CO2ppmRaw
        {
            get { return _CO2ppmRaw; } set { if (_CO2ppmRaw != value) { _CO2ppmRaw = value; } }
        }

        /// <summary>
        /// Constructor I
        /// </summary>
        /// <param name="pDevice"></param>
        /// <param name="pReadEntry"></param>
        public CSVLine(EEHxDevice pDevice, ReadEntry pReadEntry)
            : this(pDevice,
                   pReadEntry.Sample,
                   pReadEntry.Time,
                   pReadEntry.RelHumidity,
                   pReadEntry.TempC,
                   pReadEntry.TempF,
                   pReadEntry.TempK,
                   pReadEntry.PressureMbar,
                   pReadEntry.PressurePsi,
                   pReadEntry.CO2ppmMean,
                   pReadEntry.CO2ppmRaw,
                   pReadEntry.DewpC,
                   pReadEntry.DewpF,
                   pReadEntry.DewpK)
        { }

        /// <summary>
        /// Constructor II
        /// </summary>
        /// <param name="device"></param>
        /// <param name="pSample"></param>
        /// <param name="pTime"></param>
        /// <param name="pRelativeHumidity"></param>
        /// <param name="pTemperatureCelsius"></param>
        /// <param name="pTemperatureF"></param>
        /// <param name="pTemperatureK"></param>
        /// <param name="pPressureMbar"></param>
        /// <param name="pPressurePsi"></param>
        /// <param name="pCO2ppmMean"></param>
        /// <param name="pCO2ppmRaw"></param>
        /// <param name="pDewpC"></param>
        /// <param name="pDewpF"></param>
        /// <param name="pDewpK"></param>
        public CSVLine(EEHxDevice device,
                       int pSample,
                       DateTime pTime,
                       double pRelativeHumidity,
                       double pTemperatureCelsius,
                       double pTemperatureF,
                       double pTemperatureK,
                       double pPressureMbar,
                       double pPressurePsi,
                       double pCO2ppmMean,
                       double pCO2ppmRaw,
                       double pDewpC,
                       double pDewpF,
                       double pDewpK)
        {
            // Each decimal-place count comes from application settings, with 2 passed as the
            // default. It becomes "0." followed by that many zeros: 2 gives "0.00", so 35.0 prints
            // as 35.00, and 3 gives "0.000". The settings are read again for every line
            // constructed.
            int dpRH = EplusE.StringHelper.ToInt32(EplusE.AppSettings.GetValue("DecimalPlacesForLogging_RH", ""), 2);
            _HumidityValueFormat = "0.".PadRight(2 + dpRH, '0');
            int dpT = EplusE.StringHelper.ToInt32(EplusE.AppSettings.GetValue("DecimalPlacesForLogging_T", ""), 2);
            _TempValueFormat = "0.".PadRight(2 + dpT, '0');
            int dpCO2 = EplusE.StringHelper.ToInt32(EplusE.AppSettings.GetValue("DecimalPlacesForLogging_CO2", ""), 2);
            _CO2ValueFormat = "0.".PadRight(2 + dpCO2, '0');
            int dpPressure = EplusE.StringHelper.ToInt32(EplusE.AppSettings.GetValue("DecimalPlacesForLogging_Pressure", ""), 2);
            _PressureValueFormat = "0.".PadRight(2 + dpPressure, '0');
            int dpDewpoint = EplusE.StringHelper.ToInt32(EplusE.AppSettings.GetValue("DecimalPlacesForLogging_Dewpoint", ""), 2);
            _DewpointValueFormat = "0.".PadRight(2 + dpDewpoint, '0');
            // A null type or serial becomes an empty string. An empty type matches none of the
            // type checks below, so such a line gets only the humidity, Celsius and Fahrenheit
            // value columns.
            _DeviceType = device.TypeForDisplay??"";
            _SerialNumber = device.SerialNumber ?? "";
            // Sample, time, humidity, Celsius and Fahrenheit are stored for every device type.
            _Sample = pSample;
            _Time = pTime;
            _RelHumidity = pRelativeHumidity;
            _TempC = pTemperatureCelsius;
            _TempF = pTemperatureF;
            // Only the values a device type writes are stored, and the rest stay 0.0. These string
            // comparisons must stay identical to the ones in BuildLine, which pick the columns
            // written.
            if (_DeviceType == "EE895")
            {
                _TempK = pTemperatureK;
                _PressureMbar = pPressureMbar;
                _PressurePsi = pPressurePsi;
                _CO2ppmMean = pCO2ppmMean;
                _CO2ppmRaw = pCO2ppmRaw;
            }
            if (_DeviceType == "HTE501"
            || _DeviceType == "HTE301")
            {
                _TempK = pTemperatureK;
                _DewpC = pDewpC;
                _DewpF = pDewpF;
                _DewpK = pDewpK;
            }
            if (_DeviceType == "TEE501"
            || _DeviceType == "TEE301")
            {
                _TempK = pTemperatureK;
            }
            // RH availability is taken from the device whatever its type.
            _RHAvailable = device.RHAvailable;
        }

        /// <summary>
        /// builds the head line of a CSV file with the variable names
        /// </summary>
        /// <param name="pSettings">file settings</param>
        /// <param name="deviceEE895">if true we have Sample,Temperature,Pressure,CO2; if false we have just a Sample,Temperature file</param>
        /// <returns>CSV header</returns>
        public static string BuildFieldNameLine(CSVSettings pSettings, bool deviceEE895, bool RHAvail, bool deviceHTE501)
        {
            // Separators come after each fixed column and before each optional group, so no
            // separator trails the last label. With RHAvail false and both flags false, the header
            // ends at the Fahrenheit temperature.
            StringBuilder strRet = new StringBuilder();

            strRet.Append("Sample");
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.Append("DeviceType");
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.Append("SerialNumber");
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.Append("Date");
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.Append("Time");
            strRet.Append(pSettings.UsedFieldSeparator);
            if (RHAvail)
            {
                strRet.Append("Relative Humidity");
                strRet.Append(pSettings.UsedFieldSeparator);
            }
            strRet.Append("Temperature [deg C]");
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.Append("Temperature [deg F]");
            // If both flags are set, the EE895 group is followed by the HTE501 group.
            if (deviceEE895)
            {
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append("Temperature [K]");
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append("Pressure [mbar]");
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append("Pressure [psi]");
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append("CO2 mean [ppm]");
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append("CO2 raw [ppm]");
            }
            if (deviceHTE501)
            {
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append("Temperature [K]");
                // Dew point labels are added only when humidity is available.
                if (RHAvail)
                {
                    strRet.Append(pSettings.UsedFieldSeparator);
                    strRet.Append("Dewpoint [deg C]");
                    strRet.Append(pSettings.UsedFieldSeparator);
                    strRet.Append("Dewpoint [deg F]");
                    strRet.Append(pSettings.UsedFieldSeparator);
                    strRet.Append("Dewpoint [K]");
                }
            }
            return strRet.ToString();
        }

        /// <summary>
        /// Build the CSV line for one ReadEntry.
        /// </summary>
        /// <param name="pSettings"></param>
        /// <returns></returns>
        public string BuildLine(CSVSettings pSettings)
        {
            // initialize the number format info with the requested decimal separator
            NumberFormatInfo nfi = new NumberFormatInfo();
            // A fresh NumberFormatInfo has culture-independent defaults, so with patterns like
            // "0.00" only the decimal separator varies: 22.5 with "," gives 22,50.
            nfi.NumberDecimalSeparator = pSettings.DecimalSeparator;

            StringBuilder strRet = new StringBuilder();

            strRet.Append(Sample);
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.AppendFormat("\"{0}\"", _DeviceType);
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.AppendFormat("\"{0}\"", _SerialNumber);
            strRet.Append(pSettings.UsedFieldSeparator);
            // DateFormatString is spliced into a composite format item, so a pattern containing a
            // brace, or one the formatter rejects, throws. The catch then writes placeholder text
            // and keeps the column count intact. Only the date part goes here. The time of day
            // follows in the next column with escaped colons and dot, e.g. 14:03:07.25, whatever
            // the culture.
            try
            {
                strRet.AppendFormat("{0:" + pSettings.DateFormatString + "}", _Time.Date);
            }
            catch
            {
                strRet.Append("Invalid date format");
            }
            strRet.Append(pSettings.UsedFieldSeparator);

            // build time information
            strRet.AppendFormat("{0:" + @"HH\:mm\:ss\.ff" + "}", Time);
            strRet.Append(pSettings.UsedFieldSeparator);

            // build RelHum
            if (_RHAvailable)
            {
                // Written only when the device reports RH available, matching the RHAvail flag of
                // the header.
                strRet.Append(RelHumidity.ToString(_HumidityValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
            }
            // add temperature in C and F
            strRet.Append(TempC.ToString(_TempValueFormat, nfi));
            strRet.Append(pSettings.UsedFieldSeparator);
            strRet.Append(TempF.ToString(_TempValueFormat, nfi));
            // Each optional group starts with a separator, and the line ends without one; the
            // caller appends the line separator. Kelvin uses the temperature format, and both
            // pressures and both CO2 values each share one format.
            if (_DeviceType == "EE895")
            {
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(TempK.ToString(_TempValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(PressureMbar.ToString(_PressureValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(PressurePsi.ToString(_PressureValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(CO2ppmMean.ToString(_CO2ValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(CO2ppmRaw.ToString(_CO2ValueFormat, nfi));
            }
            // Kelvin uses the temperature format, and the three dew point values use the dew point
            // format.
            if (_DeviceType == "HTE501"
            || _DeviceType == "HTE301")
            {
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(TempK.ToString(_TempValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(DewpC.ToString(_DewpointValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(DewpF.ToString(_DewpointValueFormat, nfi));
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(DewpK.ToString(_DewpointValueFormat, nfi));
            }
            // These device types add only the Kelvin column.
            if (_DeviceType == "TEE301"
            || _DeviceType == "TEE501")
            {
                strRet.Append(pSettings.UsedFieldSeparator);
                strRet.Append(TempK.ToString(_TempValueFormat, nfi));
            }
            return strRet.ToString();
        }
    }
}
