/*
 * Keeps one timed sensor reading per ReadEntry object and provides a test window that binds to
 * itself to show the time it was opened. ReadEntry stores each unit exactly as given and never
 * converts between them, so the caller must supply matching Celsius, Fahrenheit and Kelvin values.
 * TestWindow makes itself the data context and fixes TestDT before its markup loads.
 */
using EplusE.UI.MVVM;
using EplusE.UI.WPFControls;
using System;
using System.Windows;


namespace EEHx
{
    /// <summary>
    /// No property raises a change notification, so a binding reads these values only when it is
    /// created or refreshed.
    /// </summary>
    public class ReadEntry
    {
        public int Sample
        {
            get { return _Sample; }
            set { if (_Sample != value) { _Sample = value; } }
        }

        public DateTime Time
        {
            get { return _Time; }
            set { if (_Time != value) { _Time = value; } }
        }

        public double RelHumidity
        {
            get { return _RelHumidity; }
            set { if (_RelHumidity != value) { _RelHumidity = value; } }
        }
        /// <summary>
        /// DewpF and DewpK are separate fields, not derived from this one, so the three can
        /// disagree if they are set one at a time.
        /// </summary>
        public double DewpC
        {
            get { return _DewpC; }
            set { if (_DewpC != value) { _DewpC = value; } }
        }

        public double DewpF
        {
            get { return _DewpF; }
            set { if (_DewpF != value) { _DewpF = value; } }
        }

        public double DewpK
        {
            get { return _DewpK; }
            set { if (_DewpK != value) { _DewpK = value; } }
        }

        public double TempC
        {
            get { return _TempC; }
            set { if (_TempC != value) { _TempC = value; } }
        }

        public double TempF
        {
            get { return _TempF; }
            set { if (_TempF != value) { _TempF = value; } }
        }

        public double TempK
        {
            get { return _TempK; }
            set { if (_TempK != value) { _TempK = value; } }
        }

        /// <summary>
        /// PressurePsi is stored independently, so setting millibar leaves psi unchanged.
        /// </summary>
        public double PressureMbar
        {
            get { return _PressureMbar; }
            set { if (_PressureMbar != value) { _PressureMbar = value; } }
        }

        public double PressurePsi
        {
            get { return _PressurePsi; }
            set { if (_PressurePsi != value) { _PressurePsi = value; } }
        }

        public double CO2ppmMean
        {
            get { return _CO2ppmMean; }
            set { if (_CO2ppmMean != value) { _CO2ppmMean = value; } }
        }

        public double CO2ppmRaw
        {
            get { return _CO2ppmRaw; }
            set { if (_CO2ppmRaw != value) { _CO2ppmRaw = value; } }
        }

        private int _Sample;
        private DateTime _Time;
        private double _RelHumidity;
        private double _DewpC;
        private double _DewpF;
        private double _DewpK;
        private double _TempC;
        private double _TempF;
        private double _TempK;
        private double _PressureMbar;
        private double _PressurePsi;
        private double _CO2ppmMean;
        private double _CO2ppmRaw;
        #region Constructors
        #region public ReadEntry(int pSample, DateTime pTime, double pRelativeHumidity, double pTemperatureCelsius, double pTemperatureF, double pTemperatureK, double pPressureMbar, double pPressurePsi, double pCO2ppmMean, double pCO2ppmRaw, double pDewpointCelsius, double pDewpointF, double pDewpointK)
        /// <summary>
        /// Arguments do not follow the property order, because dew point comes last, e.g. new
        /// ReadEntry(1, t, 45.0, 21.0, 69.8, 294.15, 1013.0, 14.69, 410, 412, 8.6, 47.5, 281.75).
        /// </summary>
        public ReadEntry(int pSample, DateTime pTime, double pRelativeHumidity, double pTemperatureCelsius, double pTemperatureF, double pTemperatureK, double pPressureMbar, double pPressurePsi, double pCO2ppmMean, double pCO2ppmRaw, double pDewpointCelsius, double pDewpointF, double pDewpointK)
        {
            _Sample = pSample;
            _Time = pTime;
            _RelHumidity = pRelativeHumidity;
            _TempC = pTemperatureCelsius;
            _TempF = pTemperatureF;
            _TempK = pTemperatureK;
            _PressureMbar = pPressureMbar;
            _PressurePsi = pPressurePsi;
            _CO2ppmMean = pCO2ppmMean;
            _CO2ppmRaw = pCO2ppmRaw;
            _DewpC = pDewpointCelsius;
            _DewpF = pDewpointF;
            _DewpK = pDewpointK;
        }
        #endregion
        #endregion

    }
    public partial class TestWindow : Window
    {
        public DateTime TestDT { get; set; }
        #region Constructors
        public TestWindow()
        {
            // Binding to itself lets the markup refer to TestDT directly.
            this.DataContext = this;
            // Set before InitializeComponent so that bindings created while the markup loads
            // already see the opening time, and later assignments to this auto-property would not
            // refresh the display.
            TestDT = DateTime.Now;
            InitializeComponent();
        }
        #endregion
    }
}
