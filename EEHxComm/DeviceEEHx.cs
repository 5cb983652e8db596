/*
 * Describes a sensor device as a bindable object whose property setters keep derived flags and
 * display strings in step, alongside a web client whose requests carry a fixed timeout and the
 * measurand codes with display names. Setting Type or SerialNumber recomputes humidity
 * availability and the family flags and raises change notifications for them. Type should
 * therefore be assigned before SerialNumber, because a later Type assignment resets RHAvailable
 * from the type alone and leaves the serial-based flags as they were. For HTE501 devices,
 * TypeForDisplay and the serial-based flags both read the eighth character of the serial number.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel;
using System.Net;

namespace EEHxComm
{
    /// <summary>
    /// Web client that applies its Timeout to every request it creates.
    /// </summary>
    public class TimedWebClient : WebClient
    {
        /// <summary>
        /// time in milliseconds
        /// </summary>
        public int Timeout { get; set; }

        public TimedWebClient()
        {
            // The default is 600000 ms, that is ten minutes.
            this.Timeout = 600000;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            // The base class creates the request, and only its timeout is overwritten before it is
            // returned.
            WebRequest objWebRequest = base.GetWebRequest(address);
            objWebRequest.Timeout = this.Timeout;
            return objWebRequest;
        }
    }

    public class EEHxDevice : EplusE.INPCBase
    {
        #region Enums
        public EEHxType Type
        {
            get { return _Type; }
            set
            {
                // Set also receives the name of TypeForDisplay, since the display text depends on
                // the type. RHAvailable is only recomputed when Set returns true.
                if (Set(ref _Type, value, nameof(Type), false, nameof(TypeForDisplay)))
                {
                    // Every type except EE895 starts as humidity-capable; for HTE501 the
                    // SerialNumber setter narrows this.
                    RHAvailable = _Type != EEHxType.EE895;
                    NotifyPropertyChanged(nameof(RHAvailable));
                }
            }
        }
        public bool RHAvailable { get; private set; }
        /// <summary>
        /// These three flags are only assigned in the SerialNumber setter for HTE501 devices and
        /// stay false otherwise.
        /// </summary>
        public bool IsHTE301 { get; private set; }
        public bool IsHTE501 { get; private set; }
        public bool IsTEE { get; private set; }
        #endregion

        #region Device-Type Identifier
        public const string HTE301Identifier = "HTE301";
        public const string HTE501Identifier = "HTE501";
        public const string TEE301Identifier = "TEE301";
        public const string TEE501Identifier = "TEE501";

        public string TypeForDisplay
        {
            get
            {
                switch (_Type)
                {
                    case EEHxType.EEH110:
                        return "EEH110";
                    case EEHxType.EEH210:
                        return "EEH210";
                    case EEHxType.EE895:
                        return "EE895";
                    case EEHxType.HTE501:
                        // Until the serial number is set the part is unknown and "???" is shown.
                        // The serial number holds at least eight characters; the eighth picks the
                        // identifier: '2' gives HTE501, '6' HTE301, '4' TEE501, and anything else
                        // TEE301.
                        if (_SerialNumber == null)
                            return "???";
                        if (_SerialNumber[7] == '2')
                            return HTE501Identifier;
                        if (_SerialNumber[7] == '6')
                            return HTE301Identifier;
                        if (_SerialNumber[7] == '4')
                            return TEE501Identifier;
                        return TEE301Identifier;
                    case EEHxType.EE240:
                        return "EE240";
                    default:
                        // Reached for INVALID, which is also the value of a new device before Type
                        // is set.
                        return "???";
                }
            }
        }
        #endregion

        private EEHxType _Type;
        private string _SerialNumber;
        public string SerialNumber
        {
            get { return _SerialNumber; }
            set 
            {
                // The display text of an HTE501 depends on the serial number.
                Set(ref _SerialNumber, value, nameof(SerialNumber), false, nameof(TypeForDisplay));
                // A null serial or a non-HTE501 type leaves the flags untouched.
                if (_Type == EEHxType.HTE501 && _SerialNumber != null)
                {
                    // Only the HTE501 and HTE301 variants report humidity. IsTEE is true for every
                    // other character, so exactly one family flag ends up set.
                    RHAvailable = _SerialNumber[7] == '2' || _SerialNumber[7] == '6';
                    IsHTE301 = _SerialNumber[7] == '6';
                    IsHTE501 = _SerialNumber[7] == '2';
                    IsTEE = (!IsHTE301 && !IsHTE501);
                    NotifyPropertyChanged(nameof(RHAvailable));
                    NotifyPropertyChanged(nameof(IsHTE301));
                    NotifyPropertyChanged(nameof(IsHTE501));
                    NotifyPropertyChanged(nameof(IsTEE));
                }
            }
        }

        private long _Address;
        public long Address
        {
            get { return _Address; }
            set 
            { 
                Set(ref _Address, value);
                // Raised after every assignment, because AddressToShow has no field of its own and
                // is computed from Address.
                this.NotifyPropertyChanged(nameof(AddressToShow));
            }
        }

        private string _IP_Address;
        public string IP_Address
        {
            get { return _IP_Address; }
            set { Set(ref _IP_Address, value); }
        }

        /// <summary>
        /// Hexadecimal in upper case without padding, e.g. Address 255 gives "0xFF" and 10 gives
        /// "0xA".
        /// </summary>
        public string AddressToShow { get { return "0x" + Address.ToString("X"); } }

        private string _EE895FirmwareVersion;
        public string EE895FirmwareVersion
        {
            get { return _EE895FirmwareVersion; }
            set { Set(ref _EE895FirmwareVersion, value); }
        }

        private bool _IsAlive;
        public bool IsAlive
        {
            get { return _IsAlive; }
            set { Set (ref _IsAlive, value); }
        }

        public EEHxDevice()
        {
            // A new device counts as alive until something sets it otherwise.
            this.IsAlive = true;
        }
    }

    /// <summary>
    /// INVALID is value 0, the default for an unset Type field.
    /// </summary>
    public enum EEHxType { INVALID, EEH110, EEH210, EE895, HTE501, EE240 }

    /// <summary>
    /// Selecting between UART and I2C handling on ISEL-pin of EE895
    /// </summary>
    enum ISELMode : byte
    {
        /// <summary>
        /// Stored as a byte, with UART as 0 and I2C as 1.
        /// </summary>
        UART = 0b00,
        I2C = 0b01
    }
    #region MeasurandCodes

    /// <summary>
    /// 
    /// 1.    Temperature [°C]
    /// 2.    Temperature [°F]
    /// 4.    Temperature [K]
    /// 10.   Relative Humidity [%rH]
    /// 20.   (Air) Velocity [m/sec]
    /// 21.   (Air) Velocity [ft/min]
    /// 30.   CO2 mean value [ppm]
    /// 31.   CO2 raw value [ppm]
    /// 50.   Water vapour partial pressure e [mbar]
    /// 51.   Water vapour partial pressure e [psi]
    /// 52.   Dew point Td [°C]
    /// 53.   Dew point Td [°F]
    /// 54.   Wet bulb Tw  [°C]
    /// 55.   Wet bulb Tw [°F]
    /// 56.   dv [g/m3]
    /// 57.   dv [g/ft3]
    /// 65.   Dew point or Frost point Td/Tf [°C]
    /// 66.   Dew point or Frost point Td/Tf [°F]
    /// 67.   Water activity Aw [1]
    /// 100.  Air pressure [mbar]
    ///
    /// </summary>
    public enum MeasurandCodes
    {
        /// <summary>
        /// The Description text is the display name, and the numeric value of each member is its
        /// measurand code.
        /// </summary>
        [Description("Temperature [°C]")]
        TemperatureC = 1,
        [Description("Temperature [°F]")]
        TemperatureF = 2,
        [Description("Temperature [K]")]
        TemperatureK = 4,
        [Description("Relative Humidity [% rH]")]
        RelativeHumidity = 10,
        [Description("(Air) Velocity [m/sec]")]
        AirVelocitymsec = 20,
        [Description("(Air) Velocity [ft/min]")]
        AirVelocityftmin = 21,
        [Description("CO2 mean value [ppm]")]
        CO2meanvalue = 30,
        [Description("CO2 raw value [ppm]")]
        CO2rawvalue = 31,
        [Description("Water vapour partial pressure e [mbar]")]
        watervapourpartialpressurembar = 50,
        [Description("Water vapour partial pressure e [psi]")]
        watervapourpartialpressurepsi = 51,
        [Description("Dew point Td [°C]")]
        dewpointC = 52,
        [Description("Dew point Td [°F]")]
        dewpointF = 53,
        [Description("Wet bulb Tw [°C]")]
        WetbulbC = 54,
        [Description("Wet bulb Tw [°F]")]
        WetbulbF = 55,
        [Description("dv [g/m3]")]
        dvgm3 = 56,
        [Description("dv [g/ft3]")]
        dvgft3 = 57,
        [Description ("Dew point or Frost point Td/Tf [°C]")]
        dewpointorfrostpointC = 65,
        [Description("Dew point or Frost point Td/Tf [°F]")]
        dewpointorfrostpointF = 66,
        [Description("Water activity Aw [1]")]
        wateractivity = 67,  
        [Description("Air pressure [mbar]")]
        AirPressurembar = 100
    }
    #endregion
}
