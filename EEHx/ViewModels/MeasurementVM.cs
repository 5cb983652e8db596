/*
 * Drives the measurement screen. A one-shot System.Threading.Timer runs TimerCallback, which polls
 * the connected device through an EEHxComm object and then re-arms the timer. Readings go into
 * per-unit chart collections or, for the EE240 network, into OxyPlot models, and can be appended
 * to a CSV file. The timer object is also the lock around every device call, so UI-thread setters
 * and the polling tick never talk to the device at once. InitMeasurement opens, scans and starts
 * the timer; TerminateMeasurement stops the timer and disposes the communication object. Logging
 * state lives in the Start/Pause/Resume title of one command plus IsLoggingActive and
 * IsLoggingPaused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using static EEHx.BS;
using EEHxComm;
using EplusE;
using EplusE.UI.MVVM;
using EplusE.UI.MVVM.Threading;
using EplusE.UI.WPFHelpers;
using Microsoft.Win32;
using NLog;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Plot = OxyPlot.Wpf.Plot;
using WPFCustomMessageBox;

namespace EEHx.ViewModels
{
	/// <summary>
	/// Bound as the view model of the measurement view; ResetPlots reaches back into that view
	/// through TheView.
	/// </summary>
	public class MeasurementVM : ViewModelBase
	{
		#region Field
		#region static

		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		#endregion

		#region const

		private const string TurnHeaterOff = "Turn Heater OFF";
		private const string TurnHeaterOn = "Turn Heater ON";

		#endregion

		/// <summary>
		/// Guards the chart value collections shared by AddMeasurementValue and HandleClearCharts;
		/// device access is serialized separately by locking _timer.
		/// </summary>
		private object _DataLocker = new object();

		/// <summary>
		/// Margins added above the largest and subtracted below the smallest charted value when
		/// axis limits are derived; e.g. humidity 41.3 to 47.8 with offset 5 gives HumidityMin 36
		/// and HumidityMax 53.
		/// </summary>
		private int _TempOffset = 3;
		private int _DewPointOffset = 1;
		private int _HumidityOffset = 5;
		private int _CO2Offset = 50;
		private int _PressureOffset = 5;

		private EEHxComm.EEHxComm _comm;
		/// <summary>
		/// One-shot timer (period Timeout.Infinite) that drives TimerCallback and also serves as
		/// the lock for all device communication; it is created late in the constructor, so setters
		/// that can run earlier check it for null.
		/// </summary>
		private Timer _timer;
		/// <summary>
		/// Time origin for the chart x axis: readings are plotted as seconds since this instant,
		/// and moving it to now restarts the time axis.
		/// </summary>
		private DateTime _ChartLoggingStarted = DateTime.MinValue;
		/// <summary>
		/// Set when the interface changes; the next AddMeasurementValue, or the callback branch for
		/// a non-matching device, purges the chart data.
		/// </summary>
		private bool _shouldClearCharts = false;

		CSVSettings _Settings;
		CSVGenerator _Generator;
		/// <summary>
		/// Most recent reading; StartLogging and ResumeLogging write it at once if its time differs
		/// from _LastLogTime.
		/// </summary>
		ReadEntry _LastReadEntry;

		/// <summary>
		/// Time of the last line appended to the CSV file, compared against _LastReadEntry.Time so
		/// the same reading is not written twice.
		/// </summary>
		private DateTime _LastLogTime = DateTime.MinValue;

		private RelayCommand _ClearChartDataCommand;
		private RelayCommand _ShowTutorialCommand;
		private string _AppInfo;
		private string _TempValueFormat;
		private string _DewPointValueFormat;
		private string _HumidityValueFormat;
		private string _CO2ValueFormat;
		private string _PressureValueFormat;
		private int _TempMin;
		private int _TempMax;
		private int _HumidityMin;
		private int _HumidityMax;
		private int _CO2Min;
		private int _CO2Max;
		private int _PressureMin;
		private int _PressureMax;
		private int _DewpointMin;
		private int _DewpointMax;
		private string _TempAxisTitle;
		private string _DewpointAxisTitle;
		private string _PressureAxisTitle;
		private int _HeaterCurrent;
		private string _HeaterStatus;
		private string _LastLogError;
		private int _CurSampleNum;
		private string _HumidityValueAndUnit;
		private string _TemperatureValueAndUnit;
		private string _DewpointValueAndUnit;
		private string _CO2ValueMean;
		private string _CO2ValueRaw;
		private string _PressureValueAndUnit;
		private string _CSVPath;
		private RelayCommand _StartPauseContinueLogCommand;
		private RelayCommand _StopLogCommand;
		private RelayCommand _SelectLogFileCommand;
		private RelayCommand _LogSettingsCommand;
		private RelayCommand _RescanCommand;
		private RelayCommand _HeaterOnOffCommand;
		private bool _HeaterButtonEnabled;
		private RelayCommand _ToggleInterfaceCommand;
		private bool _EE895ToggleItfInProgress;
		private bool _EE895_I2CInterface;
		private bool _comInUse;
		private EEHxComm.EEHxDevice _EEHxDevice;
		private bool _IsLoggingActive;
		private bool _IsLoggingPaused;
		private ObservableCollection<ChartMeasVal> _TemperatureMeasVals;
		private ObservableCollection<ChartMeasVal> _DewpointMeasVals;
		private ObservableCollection<ChartMeasVal> _PressureMeasVals;
		private RelayCommand _ResetChartCommand;
		private RelayCommand _ResetViewCommand;

		public ObservableCollection<ChartMeasVal> HumidityMeasVals { get; private set; }
		public ObservableCollection<ChartMeasVal> CO2MeasValsRaw { get; private set; }
		public ObservableCollection<ChartMeasVal> CO2MeasValsMean { get; private set; }

		//Helper so we know if we need to take a single shot measurement
		private bool _IsSingleShotMeasurement = false;

		private string _IP;

		#endregion

		#region Transmitter Data and Graph

		private EEHxComm.EE240BaseStation _baseStation;
		private EEHxComm.EE240Transmitters _transmitters;
		private EEHxComm.EE240Probes _probes;

		public EEHxComm.EE240BaseStation baseStation
		{
			get
			{

				return _baseStation;
			}

			set
			{
				Set(ref _baseStation, value);
			}
		}

		public EEHxComm.EE240Transmitters transmitters
		{
			get
			{

				return _transmitters;
			}

			set
			{
				Set(ref _transmitters, value);
			}
		}

		public EEHxComm.EE240Probes probes
		{
			get
			{

				return _probes;
			}

			set
			{
				Set(ref _probes, value);
			}
		}

		/// <summary>
		/// Each reading is stored in all three unit lists, so switching the unit only changes which
		/// list is exposed and keeps the history; pressure and dew point follow the same scheme.
		/// </summary>
		private ObservableCollection<ChartMeasVal> _TemperatureMeasValsCelsius;
		private ObservableCollection<ChartMeasVal> _TemperatureMeasValsFahrenheit;
		private ObservableCollection<ChartMeasVal> _TemperatureMeasValsKelvin;

		public ObservableCollection<ChartMeasVal> _PressureMeasValsMbar;
		public ObservableCollection<ChartMeasVal> _PressureMeasValsPsi;

		private ObservableCollection<ChartMeasVal> _DewPointMeasValsCelsius;
		private ObservableCollection<ChartMeasVal> _DewPointMeasValsFahrenheit;
		private ObservableCollection<ChartMeasVal> _DewPointMeasValsKelvin;

		//when clicking on the check boxes, generate new graphs
		private bool _VisualizeTransmitterData = true;
		private bool _VisualizeAlertCode = true;

		private ObservableCollection<PlotModel> _ListofPlots;
		public ObservableCollection<PlotModel> ListofPlots
		{
			get { return _ListofPlots; }
			set { Set(ref _ListofPlots, value); }
		}

		/// <summary>
		/// Marks the EE240 plot set as stale (new IP, dropped models); the timer callback then
		/// rebuilds the plots, and CreatePlots clears the flag.
		/// </summary>
		public bool NeedNewPlots = false;

		#endregion

		#region Chart/View General Commands

		public bool VisualizeTransmitterData
		{
			get
			{
				return _VisualizeTransmitterData;
			}
			set
			{
				Set(ref _VisualizeTransmitterData, value);
				// The plot set and its series depend on this flag, so the EE240 models are rebuilt
				// from freshly fetched data; InsertDynamicValues checks the same flag and only
				// fills series that exist.
				lock (_timer)
				{
					if (transmitters != null && probes != null && EEHxDevice != null)
					{
						ClearPlotModels();
						baseStation = _comm.GetBaseStation(EEHxDevice.IP_Address);
						transmitters = _comm.GetTransmitters(EEHxDevice.IP_Address);
						probes = _comm.GetProbes(EEHxDevice.IP_Address);
						CreatePlots(probes);
						CreateLinesinPlotModels(transmitters, probes);
						RedrawPlots();
					}
				}
			}
		}

		public bool VisualizeAlertCode
		{
			get
			{
				return _VisualizeAlertCode;
			}
			set
			{
				Set(ref _VisualizeAlertCode, value);
				// Same rebuild as for the transmitter data, since the status plot exists only
				// while this flag is set.
				lock (_timer)
				{
					if (transmitters != null && probes != null && EEHxDevice != null)
					{
						ClearPlotModels();
						baseStation = _comm.GetBaseStation(EEHxDevice.IP_Address);
						transmitters = _comm.GetTransmitters(EEHxDevice.IP_Address);
						probes = _comm.GetProbes(EEHxDevice.IP_Address);
						CreatePlots(probes);
						CreateLinesinPlotModels(transmitters, probes);
						RedrawPlots();
					}
				}
			}
		}

		public RelayCommand ClearChartDataCommand
		{
			get
			{
				return _ClearChartDataCommand;
			}
		}
		public RelayCommand ShowTutorialCommand
		{
			get
			{
				return _ShowTutorialCommand;
			}
		}

		public string AppInfo
		{
			get
			{
				return _AppInfo;
			}
		}

		public string TempValueFormat
		{
			get
			{
				return _TempValueFormat;
			}
			set
			{
				Set(ref _TempValueFormat, value);
			}
		}


		public string DewPointValueFormat
		{
			get
			{
				return _DewPointValueFormat;
			}
			set
			{
				Set(ref _DewPointValueFormat, value);
			}
		}


		public string HumidityValueFormat
		{
			get
			{
				return _HumidityValueFormat;
			}
			set
			{
				Set(ref _HumidityValueFormat, value);
			}
		}

		public string CO2ValueFormat
		{
			get
			{
				return _CO2ValueFormat;
			}
			set
			{
				Set(ref _CO2ValueFormat, value);
			}
		}

		public string PressureValueFormat
		{
			get
			{
				return _PressureValueFormat;
			}
			set
			{
				Set(ref _PressureValueFormat, value);
			}
		}


		public int TempMin
		{
			get
			{
				return _TempMin;
			}
			set
			{
				Set(ref _TempMin, value);
			}
		}


		public int TempMax
		{
			get
			{
				return _TempMax;
			}
			set
			{
				Set(ref _TempMax, value);
			}
		}


		public int HumidityMin
		{
			get
			{
				return _HumidityMin;
			}
			set
			{
				Set(ref _HumidityMin, value);
			}
		}


		public int HumidityMax
		{
			get
			{
				return _HumidityMax;
			}
			set
			{
				Set(ref _HumidityMax, value);
			}
		}


		public int CO2Min
		{
			get
			{
				return _CO2Min;
			}
			set
			{
				Set(ref _CO2Min, value);
			}
		}


		public int CO2Max
		{
			get
			{
				return _CO2Max;
			}
			set
			{
				Set(ref _CO2Max, value);
			}
		}


		public int PressureMin
		{
			get
			{
				return _PressureMin;
			}
			set
			{
				Set(ref _PressureMin, value);
			}
		}


		public int PressureMax
		{
			get
			{
				return _PressureMax;
			}
			set
			{
				Set(ref _PressureMax, value);
			}
		}


		public int DewpointMin
		{
			get
			{
				return _DewpointMin;
			}
			set
			{
				Set(ref _DewpointMin, value);
			}
		}


		public int DewpointMax
		{
			get
			{
				return _DewpointMax;
			}
			set
			{
				Set(ref _DewpointMax, value);
			}
		}


		public string TempAxisTitle
		{
			get
			{
				return _TempAxisTitle;
			}
			set
			{
				Set(ref _TempAxisTitle, value);
			}
		}

		public string DewpointAxisTitle
		{
			get
			{
				return _DewpointAxisTitle;
			}
			set
			{
				Set(ref _DewpointAxisTitle, value);
			}
		}

		public string PressureAxisTitle
		{
			get
			{
				return _PressureAxisTitle;
			}
			set
			{
				Set(ref _PressureAxisTitle, value);
			}
		}

		public int HeaterCurrent
		{
			get
			{
				return _HeaterCurrent;
			}
			set
			{
				// Only values below 5 that differ from the current one are accepted. While the
				// heater is on (the label offers TurnHeaterOff) the new current is sent right
				// away; otherwise it is only stored, and HandleHeaterOnOffCommand uses it the next
				// time.
				if (value != HeaterCurrent && value < 5)
				{
					lock (_timer)
					{
						if (HeaterStatus == TurnHeaterOff)
						{
							_comm.HTE501TurnHeaterOn(_EEHxDevice, value);
						}

						Set(ref _HeaterCurrent, value);
					}
				}
			}
		}

		public string HeaterStatus
		{
			get
			{
				return _HeaterStatus;
			}
			set
			{
				Set(ref _HeaterStatus, value);
			}
		}

		public string LastLogError
		{
			get
			{
				return _LastLogError;
			}
			set
			{
				Set(ref _LastLogError, value);
			}
		}

		public int CurSampleNum
		{
			get
			{
				return _CurSampleNum;
			}
			set
			{
				Set(ref _CurSampleNum, value);
			}
		}

		public string HumidityValueAndUnit
		{
			get
			{
				return _HumidityValueAndUnit;
			}
			set
			{
				Set(ref _HumidityValueAndUnit, value);
			}
		}

		public string TemperatureValueAndUnit
		{
			get
			{
				return _TemperatureValueAndUnit;
			}
			set
			{
				Set(ref _TemperatureValueAndUnit, value);
			}
		}

		public string DewpointValueAndUnit
		{
			get
			{
				return _DewpointValueAndUnit;
			}
			set
			{
				Set(ref _DewpointValueAndUnit, value);
			}
		}

		public string CO2ValueMean
		{
			get
			{
				return _CO2ValueMean;
			}
			set
			{
				Set(ref _CO2ValueMean, value);
			}
		}

		public string CO2ValueRaw
		{
			get
			{
				return _CO2ValueRaw;
			}
			set
			{
				Set(ref _CO2ValueRaw, value);
			}
		}

		public string PressureValueAndUnit
		{
			get
			{
				return _PressureValueAndUnit;
			}
			set
			{
				Set(ref _PressureValueAndUnit, value);
			}
		}

		public string CSVPath
		{
			get
			{
				return _CSVPath;
			}
			set
			{
				Set(ref _CSVPath, value);
			}
		}

		public RelayCommand StartPauseContinueLogCommand
		{
			get
			{
				return _StartPauseContinueLogCommand;
			}
		}

		public RelayCommand StopLogCommand
		{
			get
			{
				return _StopLogCommand;
			}
		}

		public RelayCommand SelectLogFileCommand
		{
			get
			{
				return _SelectLogFileCommand;
			}
		}

		public RelayCommand LogSettingsCommand
		{
			get
			{
				return _LogSettingsCommand;
			}
		}

		public RelayCommand RescanCommand
		{
			get
			{
				return _RescanCommand;
			}
		}

		/// <summary>
		/// Rebuilds the interface list from the serial ports present now, then queues
		/// InitMeasurement at background dispatcher priority to reconnect.
		/// </summary>
		private void HandleRescan(object obj)
		{
			UpdateInterfaceList();
			DispatcherHelper.RunAsync(() =>
				{
					InitMeasurement();
				}, System.Windows.Threading.DispatcherPriority.Background);
		}

		public RelayCommand HeaterOnOffCommand
		{
			get
			{
				return _HeaterOnOffCommand;
			}
		}

		/// <summary>
		/// HeaterStatus holds the label of the next action, so TurnHeaterOff means the last command
		/// turned the heater on. The button is disabled after each switch and re-enabled by
		/// TimerCallback after the next read of a matching device; HeaterButtonColor has no backing
		/// field, so its change is raised by hand.
		/// </summary>
		private void HandleHeaterOnOffCommand(object obj)
		{
			lock (_timer)
			{
				if (HeaterStatus == TurnHeaterOff)
				{
					_comm.HTE501TurnHeaterOff(EEHxDevice);
					HeaterStatus = TurnHeaterOn;
					HeaterButtonEnabled = false;
				}
				else
				{
					_comm.HTE501TurnHeaterOn(EEHxDevice, HeaterCurrent);
					HeaterStatus = TurnHeaterOff;
					HeaterButtonEnabled = false;
				}
				NotifyPropertyChanged(nameof(HeaterButtonColor));
			}
		}

		public bool HeaterButtonEnabled
		{
			get
			{
				return _HeaterButtonEnabled;
			}
			set
			{
				Set(ref _HeaterButtonEnabled, value);
			}
		}

		/// <summary>
		/// Orange while the heater was last switched on, white otherwise.
		/// </summary>
		public string HeaterButtonColor
		{
			get
			{
				if (HeaterStatus == TurnHeaterOff)
				{
					return "Orange";
				}
				else
				{
					return "White";
				}
			}
		}

		public string IP
		{
			get
			{
				return _IP;
			}
			set
			{
				Set(ref _IP, value);
				// Persists the address, rescans it at once when communication is open, and flags
				// the EE240 plots for rebuilding on the next tick.
				Properties.Settings.Default.IP = value;
				Properties.Settings.Default.Save();
				lock (_timer)
				{
					if (_comm != null)
					{
						EEHxDevice = _comm.Scan(_IP);
					}
				}
				NeedNewPlots = true;
				// clear chart
				_ChartLoggingStarted = DateTime.Now;
			}
		}

		private List<string> _InterfaceList;
		public List<string> InterfaceList
		{
			get
			{
				return _InterfaceList;
			}
			set
			{
				Set(ref _InterfaceList, value);
			}
		}
		private int _SelectedInterfaceIdx;
		public int SelectedInterfaceIdx
		{
			get
			{
				return _SelectedInterfaceIdx;
			}
			set
			{
				logger.Trace(string.Format("Selected interface: {0}", value));
				// During construction the timer does not exist yet, so the index is only stored;
				// afterwards the session is restarted under the device lock for the new interface.
				if (_timer == null)
				{
					UpdateSelectedInterfaceIdx(value);
					return;
				}
				lock (_timer)
				{
					// Reset communcation, because interface type was switched from UART to I2C or vv.
					TerminateMeasurement();
					UpdateSelectedInterfaceIdx(value);
					// InitMeasurement may itself assign SelectedInterfaceIdx when it finds a
					// device elsewhere, re-entering this setter; the lock is reentrant on the same
					// thread.
					InitMeasurement();
					_shouldClearCharts = true; //purge data as gas mixture etc could be changed
					// Because of refresh and magic in window manager, change notifcation has to be send manually.
					NotifyPropertyChanged(nameof(VisibilityMeasuringIntervallHTE501));
				}
			}
		}

		private void UpdateSelectedInterfaceIdx(int value)
		{
			// The extra names make Set also raise change notifications for the four interface
			// flags derived from the index; it returns true only on a real change. The interface
			// name, not the index, is persisted, so the selection survives serial ports appearing
			// or disappearing.
			if (Set(ref _SelectedInterfaceIdx, value, nameof(SelectedInterfaceIdx), false, new string[]{
				nameof(IsEEHxInterface),
				nameof(IsHTE501Interface),
				nameof(IsEE240Interface),
				nameof(IsUARTInterface)
				}))
			{
				Properties.Settings.Default.Interface = _InterfaceList[_SelectedInterfaceIdx];
				Properties.Settings.Default.Save();
				// Indices 0 to 2 are the fixed entries added by UpdateInterfaceList; every higher
				// index is a serial port, which is why the default case sets the EE895 title.
				switch (_SelectedInterfaceIdx)
				{
					case 0:
						Name = "DSW10 - EEHx Evaluation Software";
						break;
					case 1:
						Name = "DSW10 - HTx/TEEx Evaluation Software";
						break;
					case 2:
						Name = "DSW10 - EE240 Diagnosis Software";
						break;
					default:
						Name = "DSW10 - EE895 Evaluation Software";
						break;
				}
			}
		}

		public bool IsEEHxInterface
		{
			get
			{
				return _SelectedInterfaceIdx == 0;
			}
		}

		public bool IsUARTInterface
		{
			get
			{
				// Serial ports start at index 3, after the three fixed entries.
				return _SelectedInterfaceIdx > 2;
			}
		}

		public bool IsHTE501Interface
		{
			get
			{
				return _SelectedInterfaceIdx == 1;
			}
		}

		public bool IsEE240Interface
		{
			get
			{
				return _SelectedInterfaceIdx == 2;
			}
		}

		private void UpdateInterfaceList()
		{
			// EEHx is always first?!
			var ports = new List<string> { "EEHx", "HTEx/TEEx", "EE240" };
			var comPortInfo = SerialPort.GetPortNames();
			if (comPortInfo.Length > 0)
			{
				// Ports are ordered by the number after COM, so COM3 comes before COM10, which
				// plain string order would reverse; a name that is not COM followed by digits
				// makes Convert.ToInt32 throw.
				foreach (var port in comPortInfo.OrderBy(q => Convert.ToInt32(q.Replace("COM", string.Empty))).ToList())
				{
					if (!ports.Exists((p) => p == port))
					{
						ports.Add(port);
						logger.Trace("Found port: " + port);
					}
				}
			}
			InterfaceList = ports;
			// reset selected index if out of bound
			if (SelectedInterfaceIdx >= ports.Count)
			{
				// An index saved for a port that has vanished would point past the list, so the
				// selection falls back to the first entry.
				SelectedInterfaceIdx = 0;
			}
		}

		public RelayCommand ToggleInterfaceCommand
		{
			get
			{
				return _ToggleInterfaceCommand;
			}
		}

		/// <summary>
		/// Only raises the flag; TimerCallback does the actual toggle on its next tick, so the
		/// switch never overlaps a read.
		/// </summary>
		private void ToggleEE895Interface(object obj)
		{
			lock (_timer)
			{
				EE895ToggleItfInProgress = true;
			}
		}

		public bool EE895ToggleItfInProgress
		{
			get
			{
				return _EE895ToggleItfInProgress;
			}

			set
			{
				Set(ref _EE895ToggleItfInProgress, value);
			}
		}

		public bool EE895_UARTInterface
		{
			get
			{
				return _EE895_UARTInterface;
			}
			set
			{
				// The UART and I2C flags are kept as opposites for binding; Set returns false for
				// an unchanged value, which ends the mutual calls between the two setters.
				if (Set(ref _EE895_UARTInterface, value))
				{
					EE895_I2cInterface = !_EE895_UARTInterface;
				}
			}
		}

		// Comibination of properties to ease view binding.
		private bool _EE895_UARTInterface = true;
		public bool EE895_I2cInterface
		{
			get
			{
				return _EE895_I2CInterface;
			}
			set
			{
				if (Set(ref _EE895_I2CInterface, value))
				{
					EE895_UARTInterface = !_EE895_I2CInterface;
				}
			}
		}

		/// <summary>
		/// True when the selected serial port was reported as already in use by the last open in
		/// InitMeasurement or TimerCallback.
		/// </summary>
		public bool SelectedCOMInUseException
		{
			get
			{
				return _comInUse;
			}
			set
			{
				Set(ref _comInUse, value);
			}
		}

		public EEHxComm.EEHxDevice EEHxDevice
		{
			get
			{
				return _EEHxDevice;
			}
			set
			{
				Set(ref _EEHxDevice, value);
			}
		}

		public bool IsLoggingActive
		{
			get
			{
				return _IsLoggingActive;
			}
			set
			{
				Set(ref _IsLoggingActive, value);
			}
		}

		public bool IsLoggingPaused
		{
			get
			{
				return _IsLoggingPaused;
			}
			set
			{
				Set(ref _IsLoggingPaused, value);
			}
		}

		/// <summary>
		/// Starts at -1 so the constructor's first assignment from settings always counts as a
		/// change and selects a list; the dew point and pressure codes start the same way.
		/// </summary>
		private int _TemperatureUnitCode = -1;
		public int TemperatureUnitCode
		{
			get
			{
				return _TemperatureUnitCode;
			}
			set
			{
				//only if value changes we shall react
				if (Set(ref _TemperatureUnitCode, value))
				{
					EEHx.Properties.Settings.Default.TemperatureUnitCode = value;
					EEHx.Properties.Settings.Default.Save();

					string tUnit;

					// Code 1 is Fahrenheit, 2 Kelvin, anything else Celsius; only the exposed list
					// changes, because every reading is stored in all three.
					switch (_TemperatureUnitCode)
					{
						case 1:
							tUnit = "°F";
							TemperatureMeasVals = _TemperatureMeasValsFahrenheit;
							break;

						case 2:
							tUnit = "K";
							TemperatureMeasVals = _TemperatureMeasValsKelvin;
							break;

						default:
							tUnit = "°C";
							TemperatureMeasVals = _TemperatureMeasValsCelsius;
							break;
					}

					TempAxisTitle = "Temperature [" + tUnit + "]";

					// With no data yet there is nothing to reformat, and the axis keeps its
					// limits.
					if (TemperatureMeasVals.Count > 0)
					{
						TemperatureValueAndUnit = TemperatureMeasVals.Last().Value.ToString(_TempValueFormat);

						SetTempMinMax();

						ResetPlots();
					}
				}
			}
		}

		private int _ResolutionCode;
		public int ResolutionCode
		{
			get
			{
				return _ResolutionCode;
			}
			set
			{

				if (Set(ref _ResolutionCode, value))
				{
					// Any change is sent to the device at once; ReadADResolution writes the
					// backing field directly so that refreshing from the device does not echo back
					// here.
					SetADResolution();
				}

			}
		}

		private int _DewpointUnitCode = -1;
		public int DewpointUnitCode
		{
			get
			{
				return _DewpointUnitCode;
			}
			set
			{
				//only if value changes we shall react
				if (Set(ref _DewpointUnitCode, value))
				{
					EEHx.Properties.Settings.Default.DewPointUnitCode = value;
					EEHx.Properties.Settings.Default.Save();

					string tUnit;

					// Same codes as for temperature: 1 Fahrenheit, 2 Kelvin, anything else
					// Celsius.
					switch (_DewpointUnitCode)
					{
						case 1:
							tUnit = "°F";
							DewpointMeasVals = _DewPointMeasValsFahrenheit;
							break;

						case 2:
							tUnit = "K";
							DewpointMeasVals = _DewPointMeasValsKelvin;
							break;

						default:
							tUnit = "°C";
							DewpointMeasVals = _DewPointMeasValsCelsius;
							break;
					}

					DewpointAxisTitle = "Dewpoint [" + tUnit + "]";

					if (DewpointMeasVals.Count > 0)
					{
						DewpointValueAndUnit = DewpointMeasVals.Last().Value.ToString(_DewPointValueFormat);

						SetDewPointMinMax();

						ResetPlots();
					}
				}
			}
		}

		private int _HTE501ResolutionT;
		public int HTE501ResolutionT
		{
			get
			{
				return _HTE501ResolutionT;
			}
			set
			{
				//only if value changes we shall react
				if (Set(ref _HTE501ResolutionT, value) &&
				HTE501MeasurementPeriode < 15)
				{
					// Changing a resolution while a preset period (below 15) is active switches to
					// period 15, which uses the free interval in SensorSamplingRateHTE501 instead
					// of a preset.
					HTE501MeasurementPeriode = 15;
				}
				// This switch is neccessary to change AD time.
				SetADResolution();
			}
		}

		private int _HTE501ResolutionH;
		public int HTE501ResolutionH
		{
			get
			{
				return _HTE501ResolutionH;
			}
			set
			{
				//only if value changes we shall react
				if (Set(ref _HTE501ResolutionH, value) &&
				HTE501MeasurementPeriode < 15)
				{
					HTE501MeasurementPeriode = 15;
				}
				// This switch is neccessary to change AD time.
				SetADResolution();
			}
		}

		private int _PressureUnitCode = -1;
		public int PressureUnitCode
		{
			get
			{
				return _PressureUnitCode;
			}
			set
			{
				//only if value changes we shall react
				if (Set(ref _PressureUnitCode, value))
				{
					EEHx.Properties.Settings.Default.PressureUnitCode = value;
					EEHx.Properties.Settings.Default.Save();

					string tUnit;

					// Code 1 selects psi; every other code selects mbar.
					if (_PressureUnitCode == 1)
					{
						tUnit = "psi";
						PressureMeasVals = _PressureMeasValsPsi;
					}
					else
					{
						tUnit = "mbar";
						PressureMeasVals = _PressureMeasValsMbar;
					}

					PressureAxisTitle = "Pressure [" + tUnit + "]";

					if (PressureMeasVals.Count > 0)
					{
						PressureValueAndUnit = PressureMeasVals.Last().Value.ToString(_PressureValueFormat);

						SetPressureMinMax();

						ResetPlots();
					}
				}
			}
		}

		private int _SamplingRate;
		public int SamplingRate
		{
			get
			{
				return _SamplingRate;
			}
			set
			{
				// Before the timer exists the value is only stored and not applied.
				if (_timer == null)
				{
					UpdateSamplingRate(value);
					return;
				}
				lock (_timer)
				{
					UpdateSamplingRate(value);
				}
			}
		}

		private void UpdateSamplingRate(int value)
		{
			// Clamped to 1..3600 seconds.
			if (value < 1)
			{
				value = 1;
			}
			else if (value > 3600)
			{
				value = 3600;
			}

			if (Set(ref _SamplingRate, value, nameof(SamplingRate)))
			{
				EEHx.Properties.Settings.Default.SamplingRate = _SamplingRate;
				EEHx.Properties.Settings.Default.Save();

				// Without a live device the timer retries every second; otherwise the next tick
				// comes after the sampling rate in milliseconds, at least 100, e.g. 5 gives 5000.
				if (EEHxDevice == null || !EEHxDevice.IsAlive)
				{
					_timer.Change(1000, Timeout.Infinite);
					logger.Trace("Set timeout for timer: 1000");
				}
				else
				{
					_timer.Change(Math.Max(100, _SamplingRate * 1000), Timeout.Infinite);
					logger.Trace(string.Format("Set timeout for timer: {0}", Math.Max(100, _SamplingRate * 1000)));
				}
			}
		}

		private int _SensorSamplingRate;
		public int SensorSamplingRate
		{
			get
			{
				return _SensorSamplingRate;
			}
			set
			{
				// Clamped to 10..3600 and stored only when the device accepts it, so a rejected
				// value leaves the old one shown.
				if (EEHxDevice != null)
				{
					if (value < 10)
					{
						value = 10;
					}
					else if (value > 3600)
					{
						value = 3600;
					}

					if (value != _SensorSamplingRate && EEHxDevice != null && EEHxDevice.IsAlive)
					{
						lock (_timer)
						{
							if (_comm.SetSensorSamplingRate(EEHxDevice, value))
							{
								Set(ref _SensorSamplingRate, value);
							}
						}
					}
				}
			}
		}

		private double _SensorSamplingRateHTE501;
		public double SensorSamplingRateHTE501
		{
			get
			{
				return _SensorSamplingRateHTE501;
			}
			set
			{
				// Only for an HTE501: sends the interval and switches to period 15, which measures
				// at that interval.
				if (EEHxDevice != null && EEHxDevice.Type == EEHxType.HTE501)
				{
					lock (_timer)
					{
						Set(ref _SensorSamplingRateHTE501, value);
						_comm.HTE501SetMeasuringIntervall(EEHxDevice, value);
						HTE501MeasurementPeriode = 15;
					}
				}
			}
		}

		private int _SensorFilterCoeff;
		public int SensorFilterCoeff
		{
			get
			{
				return _SensorFilterCoeff;
			}
			set
			{
				// Clamped to 1..20; the field changes only after the device confirms.
				if (value < 1)
				{
					value = 1;
				}
				else if (value > 20)
				{
					value = 20;
				}

				if (value != _SensorFilterCoeff && EEHxDevice != null && EEHxDevice.IsAlive)
				{
					lock (_timer)
					{
						if (_comm.SetSensorFilterCoeff(EEHxDevice, value))
						{
							Set(ref _SensorFilterCoeff, value);
						}
					}
				}
			}
		}

		private int _HTE501MeasurementPeriode;
		public int HTE501MeasurementPeriode
		{
			get
			{
				return _HTE501MeasurementPeriode;
			}
			set
			{
				// Clamped to 0..17. Values 0 to 14 are presets started directly, 15 uses the free
				// interval, and 16 and 17 switch to single-shot reads done by TimerCallback.
				if (value < 0)
				{
					value = 0;
				}
				else if (value > 17)
				{
					value = 17;
				}

				if (value != _HTE501MeasurementPeriode && EEHxDevice != null && EEHxDevice.IsAlive && value < 15)
				{
					lock (_timer)
					{
						// A preset's rate comes from value / 3 and its resolution from value % 3
						// (0 gives 5, 1 gives 3, 2 gives 2); e.g. value 4 gives rate 1.0 and
						// resolution 3 for humidity and temperature, value 12 gives 0.1 and 5.
						double samplingRate = 0.0;
						switch (value)
						{
							case var valueCase when valueCase >= 0 && valueCase < 3:
								samplingRate = 2.0;
								break;
							case var valueCase when valueCase >= 3 && valueCase < 6:
								samplingRate = 1.0;
								break;
							case var valueCase when valueCase >= 6 && valueCase < 9:
								samplingRate = 0.5;
								break;
							case var valueCase when valueCase >= 9 && valueCase < 12:
								samplingRate = 0.25;
								break;
							case var valueCase when valueCase >= 12 && valueCase < 15:
								samplingRate = 0.1;
								break;
							default:
								samplingRate = SensorSamplingRateHTE501;
								break;
						}
						//Makes an estimation about the Resolution
						if (value % 3 == 0)
						{
							// These assignments run the resolution setters. While the stored
							// period is still below 15, the first change re-enters this setter
							// with 15 on the same thread. The Set after a successful start below
							// then overwrites the period with the requested value.
							HTE501ResolutionH = 5;
							HTE501ResolutionT = 5;
						}
						else if (value % 3 == 1)
						{
							HTE501ResolutionH = 3;
							HTE501ResolutionT = 3;
						}
						else if (value % 3 == 2)
						{
							HTE501ResolutionH = 2;
							HTE501ResolutionT = 2;
						}

						SetADResolution();

						// Period and shown rate are stored only after the device accepts the
						// start, and periodic mode ends single-shot reads.
						if (_comm.HTE501StartPeriodicMeasurement(EEHxDevice, value))
						{
							Set(ref _HTE501MeasurementPeriode, value);
							Set(ref _SensorSamplingRateHTE501, samplingRate, nameof(SensorSamplingRateHTE501));
							_IsSingleShotMeasurement = false;
						}
					}// lock
				}
				else
				{
					// Reached for 15 to 17, for unchanged values and when no live device exists.
					SetADResolution();
					// Period 15 is restarted even if already stored, because the interval may have
					// changed.
					if ((EEHxDevice != null) && EEHxDevice.IsAlive && value == 15)
					{
						lock (_timer)
						{
							if (_comm.HTE501SetMeasuringIntervall(EEHxDevice, _SensorSamplingRateHTE501) && _comm.HTE501StartPeriodicMeasurement(EEHxDevice, value))
							{
								Set(ref _HTE501MeasurementPeriode, value);
								_IsSingleShotMeasurement = false;
							}
						}
					}
					else if (value != _HTE501MeasurementPeriode && EEHxDevice != null && EEHxDevice.IsAlive && value == 16)
					{
						lock (_timer)
						{
							// 16 and 17 need no device call here; the flag makes TimerCallback
							// take single-shot measurements with the period as argument.
							Set(ref _HTE501MeasurementPeriode, value);
							_IsSingleShotMeasurement = true;
						}
					}
					else if (value != _HTE501MeasurementPeriode && EEHxDevice != null && EEHxDevice.IsAlive && value == 17)
					{
						lock (_timer)
						{
							Set(ref _HTE501MeasurementPeriode, value);

							_IsSingleShotMeasurement = true;
						}
					}
				}
				// Because of refresh and magic in window manager, change notifcation has to be send manually.
				NotifyPropertyChanged(nameof(VisibilityMeasuringIntervallHTE501));
			}
		}

		// We do not show sampling combobox on heater or single shot.
		public bool VisibilityMeasuringIntervallHTE501 => IsHTE501Interface && HTE501MeasurementPeriode < 16;

		/// <summary>
		/// Points at one of the three unit lists; only TemperatureUnitCode reassigns it.
		/// </summary>
		public ObservableCollection<ChartMeasVal> TemperatureMeasVals
		{
			get
			{
				return _TemperatureMeasVals;
			}
			private set
			{
				Set(ref _TemperatureMeasVals, value);
			}
		}

		public ObservableCollection<ChartMeasVal> DewpointMeasVals
		{
			get
			{
				return _DewpointMeasVals;
			}
			private set
			{
				Set(ref _DewpointMeasVals, value);
			}
		}

		public ObservableCollection<ChartMeasVal> PressureMeasVals
		{
			get
			{
				return _PressureMeasVals;
			}
			private set
			{
				Set(ref _PressureMeasVals, value);
			}
		}

		public RelayCommand ResetChartCommand
		{
			get
			{
				return _ResetChartCommand;
			}
		}

		public RelayCommand ResetViewCommand
		{
			get
			{
				return _ResetViewCommand;
			}
		}
		#endregion

		#region Constructors
		#endregion

		public MeasurementVM() : this("MeasurementVM")
		{
		}

		/// <summary>
		/// Order matters. The interface list must exist before the saved interface is matched. The
		/// unit lists must exist before the unit codes are applied, because those setters assign
		/// and inspect them. The timer is created after SelectedInterfaceIdx is first set, which is
		/// why that setter tolerates a null timer.
		/// </summary>
		public MeasurementVM(string vmName) : base(vmName)
		{
			UpdateInterfaceList();

			//update SelectedInterface if we know the last port
			int selIdx = _InterfaceList.IndexOf(EEHx.Properties.Settings.Default.Interface);
			// A saved name not in the list is replaced by the first entry, and the index keeps its
			// default 0.
			if (selIdx >= 0 && selIdx < _InterfaceList.Count)
			{
				SelectedInterfaceIdx = selIdx;
			}
			else
			{
				Properties.Settings.Default.Interface = _InterfaceList[0];
				Properties.Settings.Default.Save();
			}

			var decPlaces = EplusE.StringHelper.ToInt32(AppSettings.GetValue("DecimalPlacesForUI_RH"), 2);
			// Builds a custom numeric format with the configured number of decimals; e.g. 2 gives
			// "0.00" and 1 gives "0.0". Humidity and temperature default to 2, CO2 and pressure to
			// 1, and dew point reuses the temperature setting.
			_HumidityValueFormat = "0.".PadRight(2 + decPlaces, '0');

			decPlaces = EplusE.StringHelper.ToInt32(AppSettings.GetValue("DecimalPlacesForUI_T"), 2);
			_TempValueFormat = "0.".PadRight(2 + decPlaces, '0');

			decPlaces = EplusE.StringHelper.ToInt32(AppSettings.GetValue("DecimalPlacesForUI_CO2"), 1);
			_CO2ValueFormat = "0.".PadRight(2 + decPlaces, '0');

			decPlaces = EplusE.StringHelper.ToInt32(AppSettings.GetValue("DecimalPlacesForUI_Pressure"), 1);
			_PressureValueFormat = "0.".PadRight(2 + decPlaces, '0');

			decPlaces = EplusE.StringHelper.ToInt32(AppSettings.GetValue("DecimalPlacesForUI_T"), 2);
			_DewPointValueFormat = "0.".PadRight(2 + decPlaces, '0');

			HumidityMeasVals = new ObservableCollection<ChartMeasVal>();
			_TemperatureMeasValsCelsius = new ObservableCollection<ChartMeasVal>();
			_TemperatureMeasValsFahrenheit = new ObservableCollection<ChartMeasVal>();
			_TemperatureMeasValsKelvin = new ObservableCollection<ChartMeasVal>();

			_PressureMeasValsMbar = new ObservableCollection<ChartMeasVal>();
			_PressureMeasValsPsi = new ObservableCollection<ChartMeasVal>();

			CO2MeasValsRaw = new ObservableCollection<ChartMeasVal>();
			CO2MeasValsMean = new ObservableCollection<ChartMeasVal>();

			_DewPointMeasValsCelsius = new ObservableCollection<ChartMeasVal>();
			_DewPointMeasValsFahrenheit = new ObservableCollection<ChartMeasVal>();
			_DewPointMeasValsKelvin = new ObservableCollection<ChartMeasVal>();

			// Set the temperature unit choice
			TemperatureUnitCode = EEHx.Properties.Settings.Default.TemperatureUnitCode;

			// Set the pressure unit choice
			PressureUnitCode = EEHx.Properties.Settings.Default.PressureUnitCode;

			// Set the dewpoint unit choice
			DewpointUnitCode = EEHx.Properties.Settings.Default.DewPointUnitCode;
			// setting initial heater state
			HeaterStatus = TurnHeaterOn;

			// Written to the field directly, so no timer change is tried before the timer exists.
			_SamplingRate = EEHx.Properties.Settings.Default.SamplingRate;

			_ResetChartCommand = new RelayCommand("Reset view", HandleResetChart, CanResetChart);
			_ResetViewCommand = new RelayCommand("Reset view", HandleResetView, CanResetView);
			_ClearChartDataCommand = new RelayCommand("Clear charts", HandleClearCharts, CanClearCharts);
			_ShowTutorialCommand = new RelayCommand("Show Tutorial", HandleShowTutorial, CanShowTutorial);
			_StartPauseContinueLogCommand = new RelayCommand("Start", HandleSPCLog, CanSPCLog);
			_StopLogCommand = new RelayCommand("Stop", HandleStopLog, CanStopLog);
			_SelectLogFileCommand = new RelayCommand("Select logfile", HandleSelectLogFile, CanSelectLogFile);
			_LogSettingsCommand = new RelayCommand("Log settings", HandleLogSettings, CanLogSettings);
			_RescanCommand = new RelayCommand("Rescan", HandleRescan);
			_ToggleInterfaceCommand = new RelayCommand("Toogle EE895 interface", ToggleEE895Interface);
			_HeaterOnOffCommand = new RelayCommand("Toggle Heater", HandleHeaterOnOffCommand);

			// Created stopped; InitMeasurement starts it with a due time of 0.
			_timer = new Timer(this.TimerCallback, null, Timeout.Infinite, Timeout.Infinite);

			_Settings = CSVSettings.GetFromSettings();
			_Generator = new CSVGenerator(_Settings);

			// Axis limits used until AddMeasurementValue derives them from data.
			_TempMin = 20;
			_TempMax = 30;
			_DewpointMin = 20;
			_DewpointMax = 30;
			_HumidityMin = 10;
			_HumidityMax = 50;
			_CO2Min = 400;
			_CO2Max = 1500;
			_PressureMin = 600;
			_PressureMax = 1050;

			_IsSingleShotMeasurement = false;
			_HeaterButtonEnabled = true;

			// Load IP from settings.
			if (!string.IsNullOrEmpty(Properties.Settings.Default.IP))
			{
				_IP = Properties.Settings.Default.IP;
			}
			else
			{
				_IP = "";
			}

			_AppInfo = App.Instance.AppInfo;

			#region Transmitter Data

			// Empty EE240 containers, so bindings start with empty data before the first scan.
			_baseStation = new EEHxComm.EE240BaseStation();
			_transmitters = new EEHxComm.EE240Transmitters();
			_probes = new EEHxComm.EE240Probes();
			_ListofPlots = new ObservableCollection<PlotModel>();

			#endregion
		}

		#region Transmitter Data

		/// <summary>
		/// Rebuilds the EE240 plot list: optional battery, signal and status plots, then one plot
		/// per distinct measurand description across all probes. Plot titles are the lookup keys
		/// later used by CreateLinesinPlotModels and InsertDynamicValues, so the title strings must
		/// stay identical in all three methods. Each measurand key is parsed as a MeasurandCodes
		/// member name, and Enum.Parse throws for an unknown key.
		/// </summary>
		private void CreatePlots(EEHxComm.EE240Probes probes)
		{
			BaseApp.CheckBeginInvokeOnUI(() =>
			{
				// A new collection is assigned before the null check, so with no probes the plot
				// list is empty.
				ListofPlots = new ObservableCollection<PlotModel>();

				if (probes == null)
				{
					return;
				}

				#region Transmitter Added Values

				if (VisualizeTransmitterData)
				{
					ListofPlots.Add(new PlotModel { Title = "Battery Voltage  ( OK if > 4.6V , warning for 4.3V to 4.6V, alert if < 4.3V)" });
					//specify axes
					ListofPlots.Where(t => t.Title == "Battery Voltage  ( OK if > 4.6V , warning for 4.3V to 4.6V, alert if < 4.3V)")
						.First().Axes.Add(new LinearAxis
						{
							Position = AxisPosition.Bottom,
							Title = "Time [s]",
							MajorGridlineStyle = LineStyle.Solid,
							MinorGridlineStyle = LineStyle.Dot,
							AxisDistance = 4.0
						});
					ListofPlots.Where(t => t.Title == "Battery Voltage  ( OK if > 4.6V , warning for 4.3V to 4.6V, alert if < 4.3V)")
						.First().Axes.Add(new LinearAxis
						{
							Position = AxisPosition.Left,
							Title = "Battery Voltage",
							MajorGridlineStyle = LineStyle.Solid,
							MinorGridlineStyle = LineStyle.Dot,
							AxisDistance = 4.0,
							MaximumPadding = 0.2,
							MinimumPadding = 0.2
						});

					ListofPlots.Add(new PlotModel { Title = "Signal Strength [ % ] " });
					//specify axes
					ListofPlots.Where(t => t.Title == "Signal Strength [ % ] ")
						.First().Axes.Add(new LinearAxis
						{
							Position = AxisPosition.Bottom,
							Title = "Time [s]",
							MajorGridlineStyle = LineStyle.Solid,
							MinorGridlineStyle = LineStyle.Dot,
							AxisDistance = 4.0
						});
					ListofPlots.Where(t => t.Title == "Signal Strength [ % ] ")
						.First().Axes.Add(new LinearAxis
						{
							Position = AxisPosition.Left,
							Title = "Signal Strength [ % ] ",
							MajorGridlineStyle = LineStyle.Solid,
							MinorGridlineStyle = LineStyle.Dot,
							AxisDistance = 4.0,
							MaximumPadding = 0.2,
							MinimumPadding = 0.2
						});
				}

				if (VisualizeAlertCode)
				{
					ListofPlots.Add(new PlotModel { Title = "Transmitter Status (0 = OK,  1 = warning,  2 = alert)" });
					//specify axes
					ListofPlots.Where(t => t.Title == "Transmitter Status (0 = OK,  1 = warning,  2 = alert)")
						.First().Axes.Add(new LinearAxis
						{
							Position = AxisPosition.Bottom,
							Title = "Time [s]",
							MajorGridlineStyle = LineStyle.Solid,
							MinorGridlineStyle = LineStyle.Dot,
							AxisDistance = 4.0
						});
					ListofPlots.Where(t => t.Title == "Transmitter Status (0 = OK,  1 = warning,  2 = alert)")
						.First().Axes.Add(new LinearAxis
						{
							Position = AxisPosition.Left,
							Title = "Transmitter Status (0 = OK,  1 = warning,  2 = alert)",
							MajorGridlineStyle = LineStyle.Solid,
							MinorGridlineStyle = LineStyle.Dot,
							AxisDistance = 4.0,
							MaximumPadding = 0.2,
							MinimumPadding = 0.2
						});
				}

				#endregion

				#region Probe Measurands

				foreach (var itm in probes.probes)
				{
					//check if we have measands of this probe -> add the values needed
					foreach (var measval in itm.Value.MeasVals)
					{
						// Probes that share a measurand share one plot; the check below keeps a
						// single model per description.
						var MeasureValue = EnumHelper.GetDescription((MeasurandCodes)Enum.Parse(typeof(MeasurandCodes), measval.Key));
						//if not already there
						if (!ListofPlots.Where(t => t.Title == (MeasureValue)).Any())
						{
							ListofPlots.Add(new PlotModel { Title = MeasureValue });
							//specify axes
							ListofPlots.Where(t => t.Title == MeasureValue)
								.First().Axes.Add(new LinearAxis
								{
									Position = AxisPosition.Bottom,
									Title = "Time [s]",
									MajorGridlineStyle = LineStyle.Solid,
									MinorGridlineStyle = LineStyle.Dot,
									AxisDistance = 4.0
								});
							ListofPlots.Where(t => t.Title == MeasureValue)
								.First().Axes.Add(new LinearAxis
								{
									Position = AxisPosition.Left,
									Title = (EnumHelper.GetDescription((MeasurandCodes)Enum.Parse(typeof(MeasurandCodes), measval.Key))),
									MajorGridlineStyle = LineStyle.Solid,
									MinorGridlineStyle = LineStyle.Dot,
									AxisDistance = 4.0,
									MaximumPadding = 0.2,
									MinimumPadding = 0.2
								});
						}
					}
				}

				#endregion

				// Clearing the flag stops the timer callback from rebuilding the plots on every
				// tick.
				NeedNewPlots = false;
			}
			);

		}


		#endregion

		#region CanExecute / Execute
		/// <summary>
		/// Settings and file can change only while logging is stopped, that is while the main log
		/// command still offers Start.
		/// </summary>
		private bool CanLogSettings(object arg)
		{
			return _StartPauseContinueLogCommand.Title == "Start";
		}

		private void HandleLogSettings(object obj)
		{
			// A null result means the dialog was cancelled, and the old settings stay.
			CSVSettings settings = StaticLocator.ShowSettingsDialog(_Settings, _EEHxDevice);

			if (settings != null)
			{
				settings.StoreInfo();
				_Settings = settings;
				_Generator.Settings = _Settings;
			}
		}

		private bool CanSelectLogFile(object arg)
		{
			return _StartPauseContinueLogCommand.Title == "Start";
		}

		private void HandleSelectLogFile(object obj)
		{
			// An open dialog with CheckFileExists off lets the user pick an existing file to
			// append to or type a new name.
			var dialog = new OpenFileDialog();
			dialog.AddExtension = true;
			dialog.CheckPathExists = true;
			dialog.CheckFileExists = false;
			dialog.DefaultExt = "csv";

			if (dialog.ShowDialog() == true)
			{
				CSVPath = dialog.FileName;
			}
		}

		private bool CanStopLog(object arg)
		{
			return (_IsLoggingActive || _IsLoggingPaused);
		}

		private void HandleStopLog(object obj)
		{
			StopLogging();
		}
		/// <summary>
		/// Needs a file path; then Pause is allowed while logging runs, and Start or Resume only
		/// with a live device.
		/// </summary>
		private bool CanSPCLog(object arg)
		{
			return !string.IsNullOrEmpty(_CSVPath) &&
				((_IsLoggingActive && !_IsLoggingPaused)
				||
				(EEHxDevice != null && EEHxDevice.IsAlive));
		}

		/// <summary>
		/// The command title is the logging state: Start leads to Pause, Pause to Resume, Resume
		/// back to Pause, and StopLogging resets it to Start.
		/// </summary>
		private void HandleSPCLog(object obj)
		{
			if (_StartPauseContinueLogCommand.Title == "Start")
			{
				StartLogging();
			}
			else if (_StartPauseContinueLogCommand.Title == "Pause")
			{
				PauseLogging();
			}
			else if (_StartPauseContinueLogCommand.Title == "Resume")
			{
				ResumeLogging();
			}
		}

		#endregion

		#region Logging Methods
		private void StartLogging()
		{
			try
			{
				//--------
				// first we check if the target logfile exists
				// and do the customer select overwrite or append
				if (File.Exists(CSVPath) && (new FileInfo(CSVPath).Length > 10))
				//if file exists and file is bigger then 10 byte show dialog
				{
					// Only files longer than 10 bytes prompt. The custom buttons map Overwrite to
					// Yes, which deletes the file, and Append to No, which keeps it; Cancel
					// returns before any state changes.
					var result = CustomMessageBox.ShowYesNoCancel(
						$"The current selected logfile already contains data!" +
						$"{Environment.NewLine}{Environment.NewLine}Do you want to overwrite (existing data will be lost)" +
						$"{Environment.NewLine}or append new data to the existing file?", "Existing logfile",
						"Overwrite", "Append",
						"Cancel", MessageBoxImage.Question);
					if (result == MessageBoxResult.Cancel)
					{
						return; //shall not continue
					}
					else if (result == MessageBoxResult.Yes)
					{
						//do overwrite
						File.Delete(CSVPath);
					}
				}
				string errMsg = "";
				CSVLine lNewLine = null;

				// Writes the latest reading at once, but only if it was not logged already, so
				// starting does not repeat the last line.
				lock (_timer)
				{
					//only if there is new data we create a new line, otherwise we will have too much data
					if (_LastReadEntry != null && _LastReadEntry.Time != _LastLogTime)
					{
						lNewLine = CreateCSVLine();
					}
				}

				//write to the csv file
				if (lNewLine != null)
				{
					// EE240 lines come from the transmitter and probe data instead of the single
					// reading.
					if (this.IsEE240Interface == false)
						errMsg = TryToWriteLogEntry(lNewLine);
					else
						errMsg = TryToWriteLogEntry(transmitters, probes);
				}
				// A write failure is shown, and logging stays off.
				if (!string.IsNullOrEmpty(errMsg))
				{
					MBoxManager.ShowError(errMsg);
					return;
				}

				lock (_timer)
				{
					LastLogError = "";
					IsLoggingActive = true;
				}
				_StartPauseContinueLogCommand.Title = "Pause";
			}
			catch (Exception ex)
			{
				MBoxManager.ShowError("A Problem with " +
					Environment.NewLine + CSVPath + " occurred" +
					Environment.NewLine + ex.Message);
			};
		}

		/// <summary>
		/// While paused TimerCallback keeps counting samples but writes nothing.
		/// </summary>
		private void PauseLogging()
		{
			lock (_timer)
			{
				IsLoggingActive = false;
				IsLoggingPaused = true;
			}
			_StartPauseContinueLogCommand.Title = "Resume";
		}

		private void ResumeLogging()
		{
			//write to the csv file
			string errMsg = "";

			CSVLine lNewLine = null;

			lock (_timer)
			{
				//only if there is new data we create a new line, otherwise we will have too much data
				if (_LastReadEntry != null && _LastReadEntry.Time != _LastLogTime)
				{
					lNewLine = CreateCSVLine();
				}
			}

			if (lNewLine != null)
			{
				if (this.IsEE240Interface == false)
					errMsg = TryToWriteLogEntry(lNewLine);
				else
					errMsg = TryToWriteLogEntry(transmitters, probes);
			}
			if (!string.IsNullOrEmpty(errMsg))
			{
				MBoxManager.ShowError(errMsg);
				return;
			}

			lock (_timer)
			{
				LastLogError = "";
				IsLoggingActive = true;
				IsLoggingPaused = false;
			}
			_StartPauseContinueLogCommand.Title = "Pause";
		}

		/// <summary>
		/// Resets the sample counter; the next tick starts again at 1.
		/// </summary>
		private void StopLogging()
		{
			lock (_timer)
			{
				LastLogError = "";
				CurSampleNum = 0;
				IsLoggingActive = false;
				IsLoggingPaused = false;
			}
			_StartPauseContinueLogCommand.Title = "Start";
		}

		/// <summary>
		/// Appends one CSV line, preceded by the header when headers are enabled and the file is
		/// missing or shorter than 10 bytes; a file of exactly 10 bytes neither prompts in
		/// StartLogging nor gets a header. Failures come back as a message instead of an exception,
		/// an empty string means success, and _LastLogTime advances only after the write.
		/// </summary>
		private string TryToWriteLogEntry(CSVLine pCSVLine = null)
		{
			try
			{
				bool shallWriteFirstLine = false;

				if (_Settings.FirstLineContainsFieldNames)
				{
					if (!File.Exists(CSVPath) || (new System.IO.FileInfo(CSVPath).Length < 10))
					{
						shallWriteFirstLine = true;
					}
				}

				string result = "";

				if (shallWriteFirstLine)
				{
					result = _Generator.CreateFileStart(_EEHxDevice);
				}

				result = result + _Generator.CreateFileLine(pCSVLine);

				// Nothing generated means nothing to write.
				if (string.IsNullOrEmpty(result))
				{
					return "";
				}

				using (var fstream = new FileStream(CSVPath, FileMode.Append, FileAccess.Write))
				{
					using (var streamW = new StreamWriter(fstream))
					{
						streamW.Write(result);
						_LastLogTime = pCSVLine.Time;
					}
				}

				return "";
			}
			catch (Exception ex)
			{
				return "Error writing log: " + ex.Message;
			}
		}

		/// <summary>
		/// Same scheme for the EE240 network; the current time is recorded as the last log time
		/// because this data carries no read time.
		/// </summary>
		private string TryToWriteLogEntry(EE240Transmitters transmitters, EE240Probes probes)
		{
			try
			{
				string result = "";
				bool shallWriteFirstLine = false;

				if (_Settings.FirstLineContainsFieldNames)
				{

					if (!File.Exists(CSVPath) || (new System.IO.FileInfo(CSVPath).Length < 10))
					{
						shallWriteFirstLine = true;
					}
				}

				string firstLine = "";

				if (shallWriteFirstLine)
				{
					firstLine = _Generator.CreateFileStart(transmitters, probes);
				}

				firstLine = firstLine + _Generator.CreateFileLine(transmitters, probes);

				if (string.IsNullOrEmpty(firstLine))
				{
					return "";
				}

				using (var fstream = new FileStream(CSVPath, FileMode.Append, FileAccess.Write))
				{
					using (var streamW = new StreamWriter(fstream))
					{
						streamW.Write(firstLine);
						_LastLogTime = DateTime.Now;
					}
				}

				return result;
			}
			catch (Exception ex)
			{
				return "Error writing log: " + ex.Message;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Sends the resolution fields to the device under the device lock. It does nothing while
		/// shutting down, without a communication object or on a serial-port interface, and reopens
		/// and rescans first when the device is missing. An HTE501 takes separate T and H
		/// resolutions, other types only the T one; errors are shown in a message box.
		/// </summary>
		private void SetADResolution()
		{
			lock (_timer)
			{
				if (AppHelper.IsShuttingDown())
				{
					return;
				}

				if (_comm == null
					|| IsUARTInterface
				)
				{
					return;
				}

				if (EEHxDevice == null || !EEHxDevice.IsAlive)
				{
					_comm.Open();

					EEHxDevice = _comm.Scan();
				}

				if (EEHxDevice != null && EEHxDevice.IsAlive)
				{
					try
					{
						if (EEHxDevice.Type == EEHxType.HTE501)
						{
							_comm.SetSensorResolution(EEHxDevice, (byte)_HTE501ResolutionT, "T");
							_comm.SetSensorResolution(EEHxDevice, (byte)_HTE501ResolutionH, "H");
						}
						else
						{
							_comm.SetSensorResolution(EEHxDevice, (byte)_ResolutionCode, "T");
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Reverse of SetADResolution; 255 from GetSensorResolution is treated as no answer and
		/// ignored. Backing fields are written directly with a manual notification, because the
		/// public setters would send the value back to the device and, for an HTE501, could change
		/// the measurement period.
		/// </summary>
		private void ReadADResolution()
		{
			lock (_timer)
			{
				if (AppHelper.IsShuttingDown())
				{
					return;
				}

				if (_comm == null
					|| IsUARTInterface
				)
				{
					return;
				}

				if (EEHxDevice == null || !EEHxDevice.IsAlive)
				{
					_comm.Open();

					EEHxDevice = _comm.Scan();
				}

				if (EEHxDevice != null && EEHxDevice.IsAlive)
				{
					try
					{
						if (EEHxDevice.Type == EEHxType.HTE501)
						{
							byte ergT = _comm.GetSensorResolution(EEHxDevice, "T");
							if (ergT != 255)
							{
								BaseApp.CheckBeginInvokeOnUI(() =>
								{
									_HTE501ResolutionT = ergT;
									NotifyPropertyChanged(nameof(HTE501ResolutionT));
								});
							}

							byte ergH = _comm.GetSensorResolution(EEHxDevice, "H");
							if (ergH != 255)
							{
								BaseApp.CheckBeginInvokeOnUI(() =>
								{
									_HTE501ResolutionH = ergH;
									NotifyPropertyChanged(nameof(HTE501ResolutionH));
								});
							}
						}
						else
						{
							byte erg = _comm.GetSensorResolution(EEHxDevice, "T");
							if (erg != 255)
							{
								BaseApp.CheckBeginInvokeOnUI(() =>
									{
										_ResolutionCode = erg;
										NotifyPropertyChanged(nameof(ResolutionCode));
									}
								);
							}
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Starts a fresh session: opens the interface, scans, and may move to another entry where
		/// a device answers. It then loads type-specific state, reads the resolution and starts the
		/// timer at once. Any exception tears the session down again.
		/// </summary>
		private void InitMeasurement()
		{
			// close previous device if open
			TerminateMeasurement();

			try
			{
				_comm = new EEHxComm.EEHxComm();
				if (IsEEHxInterface || IsHTE501Interface)
				{
					_comm.Open();
					SelectedCOMInUseException = false;
				}
				else if (IsUARTInterface)
				{
					// A serial port reports whether it is already in use and whether the EE895
					// answered in I2C mode.
					_comm.Open(_InterfaceList[_SelectedInterfaceIdx], out bool isInUseException, out bool ee895I2c);
					// Forward information about selected port.
					SelectedCOMInUseException = isInUseException;
					EE895_I2cInterface = ee895I2c;
				}

				if (IsEE240Interface == false)
				{
					EEHxDevice = _comm.Scan();
				}
				else
				{
					// EE240 is reached over the network at the configured IP.
					EEHxDevice = _comm.Scan(IP);
				}
				
				// The fallback search runs only for the EEHx and HTEx/TEEx entries; EE240 and
				// serial ports keep their result without trying other entries.
				if (EEHxDevice == null && !IsEE240Interface && !IsUARTInterface )
				{
					// Each candidate reopens the same communication object with that entry's
					// settings.
					foreach (string port in _InterfaceList)
					{
						if (_InterfaceList[_SelectedInterfaceIdx] != port)
						{
							// try to connect with the new interface setting
							bool isInUseException = false;
							bool ee895I2c = false;
							if (port == "EEHx" || port == "HTEx/TEEx")
							{
								_comm.Open();
							}
							else
							{
								_comm.Open(port, out isInUseException, out ee895I2c);
							}

							if (port != "EE240")
							{
								EEHxDevice = _comm.Scan();
							}
							else
							{
								EEHxDevice = _comm.Scan(IP);
							}

							if (EEHxDevice != null)
							{
								// we did switch the interface but did not found a device another port is free and connected

								if (EEHxDevice.Type == EEHxType.HTE501)
								{
									// An HTE501 always selects the HTEx/TEEx entry. Assigning
									// SelectedInterfaceIdx runs its setter, which terminates this
									// session and calls InitMeasurement again for the new index
									// before this loop breaks.
									SelectedInterfaceIdx = _InterfaceList.IndexOf("HTEx/TEEx");
								}
								else
								{
									SelectedInterfaceIdx = _InterfaceList.IndexOf(port);
								}
								SelectedCOMInUseException = isInUseException;
								EE895_I2cInterface = ee895I2c;
								break;
							}
						}
					}
				}
				
				if (EEHxDevice != null)
				{
					if (EEHxDevice.Type == EEHxType.EE895)
					{
						_SensorSamplingRate = _comm.GetSensorSamplingRate(EEHxDevice);
						NotifyPropertyChanged(nameof(SensorSamplingRate));
						_SensorFilterCoeff = _comm.GetSensorFilterCoeff(EEHxDevice);
						NotifyPropertyChanged(nameof(SensorFilterCoeff));
					}
					else if (EEHxDevice.Type == EEHxType.HTE501)
					{
						// Starts preset 3, which by the rule in HTE501MeasurementPeriode is rate
						// 1.0 at resolution 5.
						HTE501MeasurementPeriode = 3; 
						HeaterStatus = (_comm.HTE501GetHeaterStatus(EEHxDevice) & 1) > 0 ? TurnHeaterOn : TurnHeaterOff;
					}
					else if ((EEHxDevice.Type == EEHxType.EE240) && (EEHxDevice.SerialNumber != ""))
					{
						baseStation = _comm.GetBaseStation(EEHxDevice.IP_Address);
						transmitters = _comm.GetTransmitters(EEHxDevice.IP_Address);
						probes = _comm.GetProbes(EEHxDevice.IP_Address);
						CreatePlots(probes);
						CreateLinesinPlotModels(transmitters, probes);
						RedrawPlots();
					}
					// Marks the device alive so the first tick reads instead of rescanning.
					EEHxDevice.IsAlive = true;
				}

				ReadADResolution();
				_ChartLoggingStarted = DateTime.Now;
				// Due time 0 fires the first tick immediately; later ticks are scheduled by
				// TimerCallback itself.
				_timer.Change(0, Timeout.Infinite);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "InitMeasurement failed");
				TerminateMeasurement();
			}
		}

		/// <summary>
		/// Adds one series per transmitter to each status plot and one per transmitter, probe and
		/// measurand to the measurand plots. Series titles are name-key and name-key-probe;
		/// InsertDynamicValues finds series by these exact titles, and First throws when no plot
		/// has the expected title.
		/// </summary>
		private void CreateLinesinPlotModels(EEHxComm.EE240Transmitters transmitters, EEHxComm.EE240Probes probes)
		{
			BaseApp.CheckBeginInvokeOnUI(() =>
			{
				if (ListofPlots != null)
				{

					foreach (KeyValuePair<string, EEHxComm.EE240Transmitter> transmitter in transmitters.transmitters)
					{
						#region Transmitter Values

						if (VisualizeTransmitterData)
						{
							ListofPlots.Where(t => t.Title == "Battery Voltage  ( OK if > 4.6V , warning for 4.3V to 4.6V, alert if < 4.3V)")
									.First().Series.Add(new LineSeries
									{
										Title = transmitter.Value.name + "-" + transmitter.Key,
										LineStyle = LineStyle.Solid,
									});

							ListofPlots.Where(t => t.Title == "Signal Strength [ % ] ")
									.First().Series.Add(new LineSeries
									{
										Title = transmitter.Value.name + "-" + transmitter.Key,
										LineStyle = LineStyle.Solid,
									});
						}

						if (VisualizeAlertCode)
						{
							ListofPlots.Where(t => t.Title == "Transmitter Status (0 = OK,  1 = warning,  2 = alert)")
									.First().Series.Add(new LineSeries
									{
										Title = transmitter.Value.name + "-" + transmitter.Key,
										LineStyle = LineStyle.Solid,
									});
						}
						#endregion

						foreach (string probeSerNr in transmitter.Value.probes)
						{
							foreach (KeyValuePair<string, EEHxComm.EE240Probe> probe in probes.probes.Where(t => t.Key == probeSerNr))
							{
								foreach (KeyValuePair<string, EEHxComm.MeasVal> measva in probe.Value.MeasVals)
								{
									string MeasureValue = EnumHelper.GetDescription((MeasurandCodes)Enum.Parse(typeof(MeasurandCodes), measva.Key));

									ListofPlots.Where(t => t.Title == (MeasureValue))
										.First().Series.Add(new LineSeries
										{
											Title = transmitter.Value.name + "-" + transmitter.Key + "-" + probe.Key,
											LineStyle = LineStyle.Solid,
										});
								}
							}
						}
					};
				}
			}
			);
		}

		/// <summary>
		/// Empties the transmitter dictionary and drops the plot list, and sets NeedNewPlots so the
		/// next tick rebuilds the plots.
		/// </summary>
		private void ClearPlotModels()
		{
			BaseApp.CheckBeginInvokeOnUI(() =>
			{
				if (transmitters != null)
				{
					if (transmitters.transmitters != null)
					{
						transmitters.transmitters.Clear();
					}
				}
				if (ListofPlots != null)
				{
					//if not cleared than graph is too old
					ListofPlots.Clear();
					foreach (var p in ListofPlots)
					{
						p.InvalidatePlot(updateData: true);
					}
					_ListofPlots = null;
					ListofPlots = null;
				}

				NeedNewPlots = true; 
			}
			);

		}

		/// <summary>
		/// The timer is stopped under the lock first, so a running tick finishes before the device
		/// is released and no new tick starts. Close and Dispose errors are swallowed so teardown
		/// always completes, and the time origin is reset until InitMeasurement sets a new one.
		/// </summary>
		public void TerminateMeasurement()
		{
			lock (_timer)
			{
				_timer.Change(Timeout.Infinite, Timeout.Infinite);
			}

			if (EEHxDevice != null)
			{
				EEHxDevice = null;
			}

			if (_comm == null)
			{
				return;
			}

			try
			{
				_comm.Close();
				_comm.Dispose();
			}
			catch
			{
			}
			_comm = null;

			//clear chart
			_ChartLoggingStarted = DateTime.MinValue;
		}

		/// <summary>
		/// One polling tick on a thread-pool thread, entirely under the device lock. A pending
		/// EE895 toggle is done and the tick ends; a missing device is reopened and rescanned, with
		/// the interface switched to match; a live device is read and its values shown, charted and
		/// logged; finally the timer is re-armed. The timer is one-shot and re-armed only here, so
		/// ticks never overlap.
		/// </summary>
		private void TimerCallback(object state)
		{
			lock (_timer)
			{
				if (AppHelper.IsShuttingDown())
				{
					return;
				}

				if (_comm == null)
				{
					return;
				}

				long elapsedTime = 0;
				try
				{
					// The toggle requested by ToggleEE895Interface is done here, and the flag is
					// cleared on the UI thread even if the toggle throws.
					if (EE895ToggleItfInProgress)
					{
						try
						{
							_comm.ToggleEE895Interface(out bool i2cMode);
							EE895_I2cInterface = i2cMode;
						}
						finally
						{
							// Not waited for: the UI thread may itself be waiting for the timer lock.
							BaseApp.CheckBeginInvokeOnUI(() =>
							{
								EE895ToggleItfInProgress = false;
							});
						}
						// elapsedTime is still 0 here, so the next tick comes a full sampling
						// interval later, at least 100 ms.
						_timer.Change(Math.Max(100, _SamplingRate * 1000 - elapsedTime), Timeout.Infinite);
						return;
					}

					if (EEHxDevice == null || !EEHxDevice.IsAlive)
					{
						bool ee895I2c = false;

						if (IsEEHxInterface || IsHTE501Interface)
						{
							_comm.Open();
							SelectedCOMInUseException = false;
						}
						else if (IsUARTInterface)
						{
							_comm.Open(_InterfaceList[_SelectedInterfaceIdx], out bool isInUseException, out ee895I2c);
							SelectedCOMInUseException = isInUseException;
						}

						if (IsEE240Interface == false)
						{
							EEHxDevice = _comm.Scan();
						}
						else
						{
							EEHxDevice = _comm.Scan(IP);
						}


						int sensorSamplingRate = 0;
						int sensorFilterCoeffizient = 0;

						if (EEHxDevice != null)
						{
							// we found a device and switch interfaces accordingly
							if (EEHxDevice.Type == EEHxType.EE895)
							{
								sensorSamplingRate = _comm.GetSensorSamplingRate(EEHxDevice);
								sensorFilterCoeffizient = _comm.GetSensorFilterCoeff(EEHxDevice);
								// Finding a device selects the serial entry it was found on. The
								// setter runs and restarts the session there through
								// InitMeasurement.
								SelectedInterfaceIdx = _SelectedInterfaceIdx;
							}
							else if (EEHxDevice.Type == EEHxType.HTE501)
							{
								// Assigning 5 first makes the following 4 differ from the stored
								// period, so the device is restarted with preset 4 even if 4 was
								// already stored.
								HTE501MeasurementPeriode = 5;
								HTE501MeasurementPeriode = 4;

								HeaterStatus = (_comm.HTE501GetHeaterStatus(EEHxDevice) & 1) > 0 ? TurnHeaterOn : TurnHeaterOff;
								SelectedInterfaceIdx = 1;
							}
							else if ((EEHxDevice.Type == EEHxType.EE240) && (EEHxDevice.SerialNumber != ""))
							{
								ClearPlotModels();
								baseStation = _comm.GetBaseStation(EEHxDevice.IP_Address);
								transmitters = _comm.GetTransmitters(EEHxDevice.IP_Address);
								probes = _comm.GetProbes(EEHxDevice.IP_Address);
								CreatePlots(probes);
								CreateLinesinPlotModels(transmitters, probes);
								RedrawPlots();
								SelectedInterfaceIdx = 2;
							}
						}

						// A newly scanned device starts with empty charts; sampling rate and
						// filter stay 0 for types other than TEE501.
						BaseApp.CheckBeginInvokeOnUI(() =>
						{
							_TemperatureMeasValsCelsius.Clear();
							_TemperatureMeasValsFahrenheit.Clear();
							_TemperatureMeasValsKelvin.Clear();
							HumidityMeasVals.Clear();
							CO2MeasValsMean.Clear();
							CO2MeasValsRaw.Clear();
							_PressureMeasValsMbar.Clear();
							_PressureMeasValsPsi.Clear();

							DewpointMeasVals.Clear();
							_DewPointMeasValsCelsius.Clear();
							_DewPointMeasValsFahrenheit.Clear();
							_DewPointMeasValsKelvin.Clear();

							_SensorSamplingRate = sensorSamplingRate;
							NotifyPropertyChanged(nameof(SensorSamplingRate));
							_SensorFilterCoeff = sensorFilterCoeffizient;
							NotifyPropertyChanged(nameof(SensorFilterCoeff));
							EE895_I2cInterface = ee895I2c;
						});
					}

					if (EEHxDevice != null && EEHxDevice.IsAlive)
					{
						Stopwatch stopWatch = Stopwatch.StartNew();
						if (EEHxDevice.Type != EEHxType.EE240 && IsEE240Interface == false)
						{
							ReadADResolution();
							DateTime readTime = DateTime.Now;
							// Seconds since the chart origin, rounded to nearest by adding 500 ms
							// before the integer division: 2499 ms gives 2, 2500 ms gives 3.
							long relativeSeconds = (long)((readTime - _ChartLoggingStarted).TotalMilliseconds + 500) / 1000;
							double humidityPct = 0.0;
							double temperatureDegC = 0.0;
							double temperatureDegF = 0.0;
							double temperatureK = 0.0;
							double CO2Ppm = 0.0;
							double CO2PpmRaw = 0.0;
							double pressureMbar = 0.0;
							double pressurePsi = 0.0;
							double dewPointDegC = 0.0;
							double dewpointDegF = 0.0;
							double dewPointK = 0.0;

							// Readings are taken only when the device type matches the selected
							// interface; otherwise every value stays 0 and nothing is charted.
							if ((EEHxDevice.Type == EEHxType.HTE501 && _SelectedInterfaceIdx == 1) ||
								(((EEHxDevice.Type == EEHxType.EEH110) || (EEHxDevice.Type == EEHxType.EEH210)) && _SelectedInterfaceIdx == 0) ||
								(EEHxDevice.Type == EEHxType.EE895 && _SelectedInterfaceIdx >= 3))
							{
								// Periods 16 and 17 take a single-shot reading that also returns
								// the temperatures; any other period reads humidity and
								// temperature separately and ends single-shot mode.
								if (_IsSingleShotMeasurement && HTE501MeasurementPeriode >= 16)
								{
									humidityPct = _comm.HTE501SingleShotMeasurement(EEHxDevice, HTE501MeasurementPeriode, out temperatureDegC, out temperatureDegF, out temperatureK);
								}
								else
								{
									_IsSingleShotMeasurement = false;
									humidityPct = _comm.GetHumidity(EEHxDevice);
									temperatureDegC = _comm.GetTemperature(EEHxDevice, out temperatureDegF, out temperatureK);
								}

								// A read re-enables the heater button disabled by
								// HandleHeaterOnOffCommand.
								if (!HeaterButtonEnabled)
								{
									HeaterButtonEnabled = true;
								}

								CO2Ppm = _comm.GetCO2(EEHxDevice, out CO2PpmRaw);
								pressureMbar = _comm.GetPressureMbar(EEHxDevice, out pressurePsi);

								if (EEHxDevice.RHAvailable)
								{
									dewPointDegC = _comm.GetDewPoint(EEHxDevice, out dewpointDegF, out dewPointK);
								}
							}

							// A call above may have marked the device dead; closing and dropping
							// it makes the next tick rescan.
							if (EEHxDevice.IsAlive == false)
							{
								_comm.Close();
								EEHxDevice = null;
							}

							// The sample number counts up while logging runs or is paused and
							// stays at 1 otherwise, so a log started now continues with 2 on the
							// next tick.
							if (_IsLoggingActive || _IsLoggingPaused)
							{
								CurSampleNum = CurSampleNum + 1;
							}
							else
							{
								CurSampleNum = 1;
							}

							_LastReadEntry = new ReadEntry(CurSampleNum, readTime,
							 humidityPct, temperatureDegC,
							 temperatureDegF, temperatureK,
							 pressureMbar, pressurePsi,
							 CO2Ppm, CO2PpmRaw,
							 dewPointDegC, dewpointDegF, dewPointK);

							//write to the csv file
							if (_IsLoggingActive && (EEHxDevice?.IsAlive == true))
							{
								LastLogError = TryToWriteLogEntry(CreateCSVLine());
							}

							// NaN is shown without the unit text.
							if (double.IsNaN(humidityPct))
							{
								HumidityValueAndUnit = humidityPct.ToString(_HumidityValueFormat);
							}
							else
							{
								HumidityValueAndUnit = humidityPct.ToString(_HumidityValueFormat) + " % Relative Humidity";
							}
							switch (_TemperatureUnitCode)
							{
								case 1:
									TemperatureValueAndUnit = temperatureDegF.ToString(_TempValueFormat);
									break;
								case 2:
									TemperatureValueAndUnit = temperatureK.ToString(_TempValueFormat);
									break;
								default:
									TemperatureValueAndUnit = temperatureDegC.ToString(_TempValueFormat);
									break;
							}
							switch (_DewpointUnitCode)
							{
								case 1:
									DewpointValueAndUnit = dewpointDegF.ToString(_DewPointValueFormat);
									break;
								case 2:
									DewpointValueAndUnit = dewPointK.ToString(_DewPointValueFormat);
									break;
								default:
									DewpointValueAndUnit = dewPointDegC.ToString(_DewPointValueFormat);
									break;
							}

							CO2ValueRaw = CO2PpmRaw.ToString(_CO2ValueFormat);
							CO2ValueMean = CO2Ppm.ToString(_CO2ValueFormat);

							if (_PressureUnitCode == 1)
							{
								PressureValueAndUnit = pressurePsi.ToString(_PressureValueFormat);
							}
							else
							{
								PressureValueAndUnit = pressureMbar.ToString(_PressureValueFormat);
							}

							// Charting uses the same type and interface match as the read above; a device
							// dropped above is not charted.
							if (EEHxDevice != null && ((EEHxDevice.Type == EEHxComm.EEHxType.HTE501 && _SelectedInterfaceIdx == 1) ||
								((EEHxDevice.Type == EEHxComm.EEHxType.EEH110 || EEHxDevice.Type == EEHxComm.EEHxType.EEH210) && _SelectedInterfaceIdx == 0) ||
								(EEHxDevice.Type == EEHxComm.EEHxType.EE895 && _SelectedInterfaceIdx >= 3)))
							{
								BaseApp.CheckBeginInvokeOnUI(() =>
								{
									//update values
									AddMeasurementValue(relativeSeconds, temperatureDegC, temperatureDegF, temperatureK, humidityPct,
										CO2Ppm, CO2PpmRaw, pressureMbar, pressurePsi, dewPointDegC, dewpointDegF, dewPointK);
								});
							}
							else
							{
								// For a non-matching device a pending clear is done here, because
								// AddMeasurementValue is not called; only AddMeasurementValue
								// resets the flag.
								if (_shouldClearCharts)
								{
									BaseApp.CheckBeginInvokeOnUI(
										() =>
										{
											_TemperatureMeasValsCelsius.Clear();
											_TemperatureMeasValsFahrenheit.Clear();
											_TemperatureMeasValsKelvin.Clear();
											HumidityMeasVals.Clear();
											CO2MeasValsMean.Clear();
											CO2MeasValsRaw.Clear();
											_PressureMeasValsMbar.Clear();
											_PressureMeasValsPsi.Clear();
											DewpointMeasVals.Clear();
											_DewPointMeasValsCelsius.Clear();
											_DewPointMeasValsFahrenheit.Clear();
											_DewPointMeasValsKelvin.Clear();
										});
								}
							}
						}
						else if (EEHxDevice.SerialNumber != "")
						{
							DateTime readTime = DateTime.Now;
							long relativeSeconds = (long)((readTime - _ChartLoggingStarted).TotalMilliseconds + 500) / 1000;

							// The EE240 network is fetched again on every tick.
							baseStation = _comm.GetBaseStation(EEHxDevice.IP_Address);
							transmitters = _comm.GetTransmitters(EEHxDevice.IP_Address);
							probes = _comm.GetProbes(EEHxDevice.IP_Address);
							if (NeedNewPlots == true)
							{
								transmitters = _comm.GetTransmitters(EEHxDevice.IP_Address);
								CreatePlots(probes);
								CreateLinesinPlotModels(transmitters, probes);
								RedrawPlots();
							}
							BaseApp.CheckBeginInvokeOnUI(() =>
							{
								//add dynamic values in the plot model lists
								InsertDynamicValues(transmitters, probes, relativeSeconds);
								RedrawPlots();
							});

							//write to the csv file
							if (_IsLoggingActive)
							{
								// EE240 logging writes on every tick, with no check against the
								// last logged time.
								LastLogError = TryToWriteLogEntry(transmitters, probes);
							}

						}
						else
						{
							// An EE240 without a serial number gets its plots dropped.
							BaseApp.CheckBeginInvokeOnUI(() =>
							{
								ClearPlotModels();
							});
						}

						stopWatch.Stop();
						elapsedTime = stopWatch.ElapsedMilliseconds;
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}

				try
				{
					// Without a device the timer retries every second. Otherwise it subtracts the
					// time the read took: a 2 s rate and a 350 ms read give 1650 ms, and never
					// less than 100 ms.
					if (EEHxDevice == null || !EEHxDevice.IsAlive)
					{
						_timer.Change(1000, Timeout.Infinite);
					}
					else
					{
						_timer.Change(Math.Max(100, _SamplingRate * 1000 - elapsedTime), Timeout.Infinite);
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Rescales and redraws every EE240 plot with fresh data, only while a live device exists.
		/// </summary>
		private void RedrawPlots()
		{
			BaseApp.CheckBeginInvokeOnUI(() =>
			{
				if (EEHxDevice != null)
				{
					if (EEHxDevice.IsAlive)
					{
						foreach (var plot in ListofPlots)
						{
							plot.ResetAllAxes();
							plot.InvalidatePlot(updateData: true);
						}
					}
				}
			}
			);
		}

		/// <summary>
		/// Adds one point at relativeSeconds to each transmitter series and each probe measurand
		/// series, finding plots and series by title. A failed lookup or cast marks the device
		/// dead, so the next tick rescans, and shows the error.
		/// </summary>
		private void InsertDynamicValues(EEHxComm.EE240Transmitters transmitters, EE240Probes probes, long relativeSeconds)
		{
			if (probes == null)
			{
				return;
			}
			try
			{
				if (ListofPlots != null)
				{
					//transmitters
					foreach (KeyValuePair<string, EEHxComm.EE240Transmitter> transmitter in transmitters.transmitters)
					{
						#region Transmitter Values
						if (VisualizeTransmitterData)
						{
							((LineSeries)ListofPlots.Where(t => t.Title == "Signal Strength [ % ] ").FirstOrDefault().Series.Where(t => t.Title == transmitter.Value.name + "-" + transmitter.Key).FirstOrDefault()).Points.Add(new DataPoint(relativeSeconds, transmitter.Value.rssiPct));
							((LineSeries)ListofPlots.Where(t => t.Title == "Battery Voltage  ( OK if > 4.6V , warning for 4.3V to 4.6V, alert if < 4.3V)").FirstOrDefault().Series.Where(t => t.Title == transmitter.Value.name + "-" + transmitter.Key).FirstOrDefault()).Points.Add(new DataPoint(relativeSeconds, transmitter.Value.voltBattery));
						}
						if (VisualizeAlertCode)
						{
							((LineSeries)ListofPlots.Where(t => t.Title == "Transmitter Status (0 = OK,  1 = warning,  2 = alert)").FirstOrDefault().Series.Where(t => t.Title == transmitter.Value.name + "-" + transmitter.Key).FirstOrDefault()).Points.Add(new DataPoint(relativeSeconds, transmitter.Value.alertCode));
						}
						#endregion

						//probes
						foreach (var probeSerNr in transmitter.Value.probes)
						{
							foreach (KeyValuePair<string, EEHxComm.EE240Probe> probe in probes.probes.Where(t => t.Key == probeSerNr))
							{
								foreach (var measva in probe.Value.MeasVals)
								{
									string MeasureValue = EnumHelper.GetDescription((MeasurandCodes)Enum.Parse(typeof(MeasurandCodes), measva.Key));
									try
									{
										((LineSeries)(ListofPlots.Where(t => t.Title == MeasureValue).FirstOrDefault().Series.Where(t => t.Title == transmitter.Value.name + "-" + transmitter.Key + "-" + probe.Key).FirstOrDefault())).Points.Add(new DataPoint(relativeSeconds, measva.Value.Value));
									}
									catch (Exception ex)
									{
										EEHxDevice.IsAlive = false;
										System.Windows.MessageBox.Show(ex.Message);
									}
								}
							}
						}
					};
				}
			}
			catch (Exception ex)
			{
				EEHxDevice.IsAlive = false;
				System.Windows.MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Appends one reading to every chart list, skipping NaN values, keeps each list bounded
		/// and recomputes the axis limits. Humidity, CO2 and pressure drop the oldest point at 200
		/// entries; the temperature and dew point lists drop it only above 200, so they hold up to
		/// 201. A pending interface-change clear runs first.
		/// </summary>
		private void AddMeasurementValue(long pRelativeSeconds,
			double pTempC, double pTempF, double pTempK,
			double pRelativeHumidity, double pCO2ppm, double pCO2ppmRaw,
			double pPressureMbar, double pPressurePsi,
			double pDewPointC, double pDewPointF, double pDewPointK)
		{
			lock (_DataLocker)
			{
				if (_shouldClearCharts)
				{
					HandleClearCharts(null);
					_shouldClearCharts = false;
				}

				//humidity
				if (double.IsNaN(pRelativeHumidity) == false)
				{
					if (HumidityMeasVals.Count >= 200)
					{
						HumidityMeasVals.RemoveAt(0);
					}

					HumidityMeasVals.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pRelativeHumidity
					});

					// E.g. values 41.3 to 47.8 with offset 5 give limits 36 and 53; Math.Round
					// rounds midpoints to the even neighbour.
					double maxHumidity = HumidityMeasVals.Select(a => a.Value).Max();
					double minHumidity = HumidityMeasVals.Select(a => a.Value).Min();

					HumidityMax = (int)Math.Round(maxHumidity + _HumidityOffset, 0);
					HumidityMin = (int)Math.Round(minHumidity - _HumidityOffset, 0);
				}

				//temperature
				if (double.IsNaN(pTempC) == false)
				{
					if (_TemperatureMeasValsCelsius.Count > 200)
					{
						_TemperatureMeasValsCelsius.RemoveAt(0);
					}

					_TemperatureMeasValsCelsius.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pTempC
					});
				}

				//temperature
				if (double.IsNaN(pTempF) == false)
				{
					if (_TemperatureMeasValsFahrenheit.Count > 200)
					{
						_TemperatureMeasValsFahrenheit.RemoveAt(0);
					}

					_TemperatureMeasValsFahrenheit.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pTempF
					});
				}


				//temperature
				if (double.IsNaN(pTempK) == false)
				{
					if (_TemperatureMeasValsKelvin.Count > 200)
					{
						_TemperatureMeasValsKelvin.RemoveAt(0);
					}

					_TemperatureMeasValsKelvin.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pTempK
					});
				}


				// Limits come from the list of the currently selected unit.
				SetTempMinMax();

				//co2
				var co2Maxvalue = double.NaN;
				// The CO2 axis spans both series: mean 600 to 620 and raw 590 to 650 with offset
				// 50 give 540 to 700. NaN marks a series without data, and the limits change only
				// when at least one series has values.
				var co2Minvalue = double.NaN;
				if (double.IsNaN(pCO2ppm) == false)
				{
					if (CO2MeasValsMean.Count >= 200)
					{
						CO2MeasValsMean.RemoveAt(0);
					}

					CO2MeasValsMean.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pCO2ppm
					});

					co2Maxvalue = CO2MeasValsMean.Select(a => a.Value).Max();
					co2Minvalue = CO2MeasValsMean.Select(a => a.Value).Min();
				}

				if (double.IsNaN(pCO2ppmRaw) == false)
				{
					if (CO2MeasValsRaw.Count >= 200)
					{
						CO2MeasValsRaw.RemoveAt(0);
					}

					CO2MeasValsRaw.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pCO2ppmRaw
					});

					if (double.IsNaN(co2Maxvalue) == false)
					{
						co2Maxvalue = Math.Max(co2Maxvalue, CO2MeasValsRaw.Select(a => a.Value).Max());
					}
					else
					{
						co2Maxvalue = CO2MeasValsRaw.Select(a => a.Value).Max();
					}

					if (double.IsNaN(co2Minvalue) == false)
					{
						co2Minvalue = Math.Min(co2Minvalue, CO2MeasValsRaw.Select(a => a.Value).Min());
					}
					else
					{
						co2Minvalue = CO2MeasValsRaw.Select(a => a.Value).Min();
					}
				}

				if (double.IsNaN(co2Maxvalue) == false && double.IsNaN(co2Minvalue) == false)
				{
					CO2Max = (int)Math.Round(co2Maxvalue + _CO2Offset, 0);
					CO2Min = (int)Math.Round(co2Minvalue - _CO2Offset, 0);
				}

				//pressure
				if (double.IsNaN(pPressureMbar) == false)
				{
					if (_PressureMeasValsMbar.Count >= 200)
					{
						_PressureMeasValsMbar.RemoveAt(0);
					}

					_PressureMeasValsMbar.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pPressureMbar
					});
				}

				if (double.IsNaN(pPressurePsi) == false)
				{
					if (_PressureMeasValsPsi.Count >= 200)
					{
						_PressureMeasValsPsi.RemoveAt(0);
					}

					_PressureMeasValsPsi.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pPressurePsi
					});
				}

				SetPressureMinMax();

				//dewpoint

				if (double.IsNaN(pDewPointC) == false)
				{
					if (_DewPointMeasValsCelsius.Count > 200)
					{
						_DewPointMeasValsCelsius.RemoveAt(0);
					}

					_DewPointMeasValsCelsius.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pDewPointC
					});
				}

				if (double.IsNaN(pDewPointF) == false)
				{
					if (_DewPointMeasValsFahrenheit.Count > 200)
					{
						_DewPointMeasValsFahrenheit.RemoveAt(0);
					}

					_DewPointMeasValsFahrenheit.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pDewPointF
					});
				}


				if (double.IsNaN(pDewPointK) == false)
				{
					if (_DewPointMeasValsKelvin.Count > 200)
					{
						_DewPointMeasValsKelvin.RemoveAt(0);
					}

					_DewPointMeasValsKelvin.Add(new ChartMeasVal
					{
						RelativeSeconds = pRelativeSeconds,
						Value = pDewPointK
					});
				}

				SetDewPointMinMax();
			}
		}

		private bool CanShowTutorial(object arg)
		{
			return true;
		}

		/// <summary>
		/// Opens the tutorial PDF for the active interface from the Images folder under the current
		/// working directory; the HTEx/TEEx entry picks the TEE501 or HTE501 file by the connected
		/// device, and the EEHx and serial interfaces open nothing.
		/// </summary>
		private void HandleShowTutorial(object obj)
		{
			try
			{
				if (IsEE240Interface)
				{

					string strPath = Directory.GetCurrentDirectory();
					Process.Start(strPath + @"\Images\Tutorial_Content_for_DSW10_EE240.pdf");

				}
				else if (IsHTE501Interface)
				{

					string strPath = Directory.GetCurrentDirectory();
					if (EEHxDevice.IsTEE)
					{
						Process.Start(strPath + @"\Images\Tutorial_for_DSW10_TEE501.pdf");
					}
					else
					{
						Process.Start(strPath + @"\Images\Tutorial_Content_for_DSW10_HTE501.pdf");
					}
				}
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(ex.Message);
			}
		}

		private bool CanClearCharts(object arg)
		{
			return true;
		}

		/// <summary>
		/// Restarts the time axis at now, empties all chart lists and the points of every EE240
		/// series, and resets the view's plots. AddMeasurementValue also calls it while already
		/// holding _DataLocker; the lock is reentrant on the same thread.
		/// </summary>
		private void HandleClearCharts(object obj)
		{
			lock (_DataLocker)
			{
				_ChartLoggingStarted = DateTime.Now;

				_TemperatureMeasValsCelsius.Clear();
				_TemperatureMeasValsFahrenheit.Clear();
				_TemperatureMeasValsKelvin.Clear();
				HumidityMeasVals.Clear();
				CO2MeasValsMean.Clear();
				CO2MeasValsRaw.Clear();
				_PressureMeasValsMbar.Clear();
				_PressureMeasValsPsi.Clear();
				DewpointMeasVals.Clear();
				_DewPointMeasValsCelsius.Clear();
				_DewPointMeasValsFahrenheit.Clear();
				_DewPointMeasValsKelvin.Clear();

				// clear plots
				if (ListofPlots != null)
				{
					foreach (var plotModel in ListofPlots)
					{
						foreach (var series in plotModel.Series)
						{
							((LineSeries)series).Points.Clear();
						}
					}
				}

				ResetPlots();
			}
		}

		#endregion

		#region Helpers

		private bool CanResetChart(object obj)
		{
			return true;
		}

		private bool CanResetView(object obj)
		{
			return true;
		}
		/// <summary>
		/// The command parameter must be the WPF Plot control, anything else is ignored. Axes are
		/// reset and redrawn without reprocessing data, for that control and for every EE240 model.
		/// </summary>
		private void HandleResetChart(object obj)
		{
			Plot plot = obj as Plot;
			if (plot == null)
			{
				return;
			}

			plot.ResetAllAxes();
			plot.InvalidatePlot(updateData: false);
			if (ListofPlots != null)
			{
				foreach (var p in ListofPlots)
				{
					p.ResetAllAxes();
					p.InvalidatePlot(updateData: false);
				}
			}
		}

		private void HandleResetView(object obj)
		{
			ResetPlots();
		}

		#endregion

		/// <summary>
		/// InitMeasurement is queued at background priority, so the view finishes loading before
		/// the device is contacted.
		/// </summary>
		public override void OnViewLoading()
		{
			Trace.TraceInformation("MeasurementVM - OnViewLoading()");
			base.OnViewLoading();

			DispatcherHelper.RunAsync(() =>
				{
					InitMeasurement();
				}, System.Windows.Threading.DispatcherPriority.Background);
		}

		public override void OnViewLoaded()
		{
			Trace.TraceInformation("MeasurementVM - OnViewLoaded()");
			base.OnViewLoaded();
		}

		/// <summary>
		/// Returns false when the user declines to stop active logging; otherwise the session is
		/// terminated and closing may go on.
		/// </summary>
		public bool AskClosing()
		{
			if (_IsLoggingActive)
			{
				if (!MBoxManager.AskYesNo("Logging is active" + Environment.NewLine + "Exiting the application will stop logging",
					"Really quit application?", null))
				{
					return false;
				}
			}
			TerminateMeasurement();
			return true;
		}

		#region Min Max Functions

		/// <summary>
		/// Uses the list TemperatureMeasVals currently points to; an empty list leaves the limits
		/// unchanged. Dew point and pressure follow the same rule with their own offsets.
		/// </summary>
		private void SetTempMinMax()
		{
			if (_TemperatureMeasVals.Count == 0)
				return;


			double maxTemp = _TemperatureMeasVals.Select(a => a.Value).Max();
			double minTemp = _TemperatureMeasVals.Select(a => a.Value).Min();

			TempMax = (int)Math.Round(maxTemp + _TempOffset, 0);
			TempMin = (int)Math.Round(minTemp - _TempOffset, 0);
		}

		private void SetDewPointMinMax()
		{
			if (_DewpointMeasVals.Count == 0)
				return;


			double maxTemp = _DewpointMeasVals.Select(a => a.Value).Max();
			double minTemp = _DewpointMeasVals.Select(a => a.Value).Min();

			DewpointMax = (int)Math.Round(maxTemp + _DewPointOffset, 0);
			DewpointMin = (int)Math.Round(minTemp - _DewPointOffset, 0);
		}

		private void SetPressureMinMax()
		{
			if (_PressureMeasVals.Count == 0)
				return;


			double maxTemp = _PressureMeasVals.Select(a => a.Value).Max();
			double minTemp = _PressureMeasVals.Select(a => a.Value).Min();

			PressureMax = (int)Math.Round(maxTemp + _PressureOffset, 0);
			PressureMin = (int)Math.Round(minTemp - _PressureOffset, 0);
		}

		#endregion

		#region ResetCharts

		/// <summary>
		/// Acts only when the bound view is a MeasurementView: it resets that view's plot bindings
		/// and then drops the EE240 plot models so they are rebuilt.
		/// </summary>
		private void ResetPlots()
		{
			//tell MeasurementView to reinit Plot Axis bindings
			EEHx.Views.MeasurementView v = this.TheView as EEHx.Views.MeasurementView;
			if (v != null)
			{
				v.ResetPlots();
				ClearPlotModels();
			}
		}

		#endregion

		#region CreateLine

		/// <summary>
		/// Pairs the latest reading with the current device, or with an empty EEHxDevice when none
		/// is connected, so a line can still be built after the device is gone.
		/// </summary>
		private CSVLine CreateCSVLine()
		{
			EEHxDevice device = this.EEHxDevice;

			if (device == null)
			{
				device = new EEHxDevice();
			}

			return new CSVLine(device, _LastReadEntry);
		}

		#endregion

	}
}
