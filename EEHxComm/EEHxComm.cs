using EplusE;
using IOWarrior;
using mcp2221_dll_m;
using Modbus.Device;
using Modbus.IO;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

namespace EEHxComm
{
    /// <summary>
    /// Implementation of the EEHx communication interface library
    /// </summary>
    public class EEHxComm : IDisposable
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region IOWarrior

        /// <summary>
        /// Handle of the open IOWarrior interface or System.IntPtr.Zero in case none is open
        /// </summary>
        public IntPtr IOW_Handle { get; private set; }

        /// <summary>
        /// Product Id of the IOWarrior device, if it is open 
        /// </summary>
        public uint IOW_Pid { get; private set; }

        /// <summary>
        /// Version of the IOWarrior device, if it is open
        /// </summary>
        public uint IOW_Version { get; private set; }

        /// <summary>
        /// Serial number of the IOWarrior device, if it is open
        /// </summary>
        public string IOW_SerialNumber { get; private set; }

        /// <summary>
        /// If I2C mode is enables this property is true, other false
        /// </summary>
        public bool IOW_I2C_Enabled { get; private set; }
        #endregion

        #region EE895 Modbus over RS485

        /// <summary>
        /// Serial port name used for the last open request
        /// </summary>
        private string _lastUsedPort;

        /// <summary>
        /// Serial port used for Modbus communication with EE895 sensor
        /// </summary>
        private SerialPort _serialPort;

        /// <summary>
        /// Serial port parity used last successfull query
        /// </summary>
        private Parity _lastUsedParity = Parity.Even;

        /// <summary>
        /// Modbus master for communication with EE895
        /// </summary>
        private IModbusSerialMaster _modbusSerial;

        /// <summary>
        /// Modbus slave address of the EE895
        /// </summary>
        private const byte _EE895ModbusAddr = 95;
        #endregion

        #region EE240 WLAN connection

        #endregion

        #region EE895 MCP2221 Handle
        private IntPtr _EE895I2cHandle = IntPtr.Zero;
        #endregion

        /// <summary>
        /// Flag whether humidity value is read as raw data or percentage
        /// </summary>
        private bool _getRawValueRH;

        /// <summary>
        /// Flag whether temperature value is read as raw data or percentage
        /// </summary>
        private bool _getRawValueTemp;

        /// <summary>
        /// Holds the startup protocol of the EE895 at first successful device detection (switched to Modbus or not)
        /// </summary>
        byte _EE895StartupProtocol;

        /// <summary>
        /// Initializes a new instance of the <see cref="EEHxComm"/> class
        /// </summary>
        public EEHxComm()
        {
            IOW_Handle = IntPtr.Zero;

            // A missing or unparsable setting falls back to false, so scaled values are the
            // default.
            _getRawValueRH = StringHelper.ToBool(AppSettings.GetValue("GetRawValue_RH", ""), false);
            _getRawValueTemp = StringHelper.ToBool(AppSettings.GetValue("GetRawValue_T", ""), false);
        }

        /// <summary>
        /// Closes the interface and release all resources
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Gets whether the EEHx communication interface is open and ready to communicate
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // && binds tighter than ||. The object is open when an IOWarrior handle exists, or
                // when either a serial port or an MCP2221 handle exists together with a Modbus
                // master. A serial port without a master does not count.
                return ((IntPtr.Zero != IOW_Handle) ||
                        (((_serialPort != null) && _serialPort.IsOpen) || (!MCP2221Helper.InvalidHandle(_EE895I2cHandle))) && (_modbusSerial != null));
            }
        }

        /// <summary>
        /// Opens the IOWarrior interface
        /// Marshalling corrupted state exception may catch on up-/downgrade devices concurrently accessing the DLL
        /// </summary>
        [HandleProcessCorruptedStateExceptions]    // Attribute required for try-catch of COM exceptions
        public void Open()
        {
            // Any earlier connection, serial or USB, is released first, so only one interface is
            // open at a time.
            Close();

            try
            {
                if (IowKitFunctions.IsDllUnloaded)
                {
                    IowKitFunctions.ReloadDLL("iowkit.dll");
                }

                IOW_Handle = IowKitFunctions.IowKitOpenDevice();
                if (IntPtr.Zero == IOW_Handle)
                {
                    // The DLL is unloaded when no device is found, so the next Open reloads it
                    // through the IsDllUnloaded check above.
                    try
                    {
                        IowKitFunctions.IowKitCloseDevice(IntPtr.Zero);
                    }
                    catch { }
                    try
                    {
                        IowKitFunctions.UnloadDLL("iowkit.dll");
                    }
                    catch { }
                    throw new Exception("Comm error");
                }

                IOW_Pid = IowKitFunctions.IowKitGetProductId(IOW_Handle);
                // The timeout is set before any read, so later IowKitRead calls can fail instead
                // of blocking when the sensor does not answer.
                IowKitFunctions.IowKitSetTimeout(IOW_Handle, 1000);

                switch (IOW_Pid)
                {
                    case 0x1500:
                        Console.WriteLine("Device name: IO-Warrior40");
                        break;

                    case 0x1501:
                        Console.WriteLine("Device name: IO-Warrior24");
                        break;

                    case 0x1503:
                        Console.WriteLine("Device name: IO-Warrior56");
                        break;

                    case 0x1504:
                        Console.WriteLine("Device name: IO-Warrior28");
                        break;
                }
                StringBuilder serialNumber = new StringBuilder();
                IowKitFunctions.IowKitGetSerialNumber(IOW_Handle, serialNumber);
                IOW_SerialNumber = serialNumber.ToString();

                IOW_Version = IowKitFunctions.IowKitGetRevision(IOW_Handle);
            }
            catch
            {
                IOW_Handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Closes the serial port
        /// </summary>
        private void ClosePort()
        {
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    // Reopening the port right after this returns is delayed by 1 s.
                    Thread.Sleep(1000);
                }
                _serialPort.Dispose();
                _serialPort = null;
            }
        }

        /// <summary>
        /// Tries to communicate a device using the given serial port
        /// </summary>
        /// <param name="port">The serial port to use</param>
        /// <param name="switchModbus">If true, the communication is switched to Modbus layer</param>
        /// <param name="startupProtocol">Current active protocol at power-on</param>
        /// <param name="parity">The parity method to use</param>
        /// <returns>True if successful, false otherwise</returns>
        private bool TryCommunicateWithPort(string port, bool switchModbus, out byte startupProtocol, Parity parity)
        {
            startupProtocol = 0;
            try
            {
                // A new port is opened only when a different, non-empty name is given or none
                // exists yet. Passing null reuses the open port; Open relies on this for the
                // switch request.
                if ((!string.IsNullOrEmpty(port) && (_lastUsedPort != port)) || (_serialPort == null))
                {
                    ClosePort();
                    _serialPort = new SerialPort(port)
                    {
                        BaudRate = 9600,
                        DataBits = 8,
                        Parity = parity,
                        StopBits = StopBits.One,
                        ReadTimeout = 500
                    };
                    _serialPort.Open();
                    logger.Trace("Opened port " + port);
                }
                else
                {
                    // Parity can only be changed by closing and reopening the port; the 1 s pause
                    // separates the close from the reopen.
                    if (parity != _serialPort.Parity)
                    {
                        _serialPort.Close();
                        Thread.Sleep(1000);
                        _serialPort.Parity = parity;
                        _serialPort.Open();
                        logger.Trace("Opened port " + port);
                    }
                }

                byte[] buffer = null;

                if (switchModbus)
                {
                    buffer = new byte[] { 0x00, 0x00, 0x52, 0x0c, 0x00, 0x00, 0xac, 0xeb, 0x06, 0x78, 0x14, 0xb5, 0xbe, 0xca, 0xb9, 0xf8, 0x75 };
                }
                else
                {
                    buffer = new byte[] { 0x00, 0x00, 0x52, 0x0c, 0x00, 0x00, 0xac, 0xeb, 0x06, 0x78, 0x14, 0xaf, 0xbe, 0xca, 0x98, 0x3f, 0x95 };
                }

                // Conversion to hex string
                string hex = string.Empty;
                foreach (var b in buffer)
                {
                    hex += string.Format("{0:X2}, ", b);
                }
                logger.Trace("Writing DIAS request: " + hex);

                _serialPort.Write(buffer, 0, buffer.Length);

                // Have some time to receive the response
                Thread.Sleep(200);

                try
                {
                    int totalBytes = 0;
                    int n;

                    /// Read and check

                    totalBytes = 0;
                    byte[] rxBuffer = new byte[20];

                    // With ReadTimeout = 500, fewer than 20 bytes makes Read throw
                    // TimeoutException, which is caught below as no device. The loop stops after
                    // 20 bytes even if more are pending.
                    while ((n = _serialPort.Read(rxBuffer, totalBytes, rxBuffer.Length - totalBytes)) > 0)
                    {
                        totalBytes += n;
                        if (totalBytes >= rxBuffer.Length) break;
                    }

                    // Conversion to hex string
                    hex = string.Empty;
                    foreach (var b in rxBuffer)
                    {
                        hex += string.Format("{0:X2}, ", b);
                    }
                    logger.Trace("Received DIAS request: " + hex);

                    // A valid reply has all 20 bytes, 0x52 at index 2 and 0x06 at index 4. The
                    // model is checked in bytes 5..9, and index 15 holds the active protocol.
                    if ((totalBytes < 20) || (rxBuffer[2] != 0x52) || (rxBuffer[4] != 0x06))
                    {
                        logger.Trace("Invalid DIAS result");
                        return false;
                    }

                    byte[] modelVer = new byte[] { 0x45, 0x45, 0x38, 0x39, 0x35 };
                    if (!rxBuffer.Skip(5).Take(5).SequenceEqual(modelVer))
                    {
                        logger.Trace("Model mismatch (must be EE895)");
                        return false;
                    }

                    startupProtocol = rxBuffer[15];

                    // Conversion to hex string
                    logger.Trace(string.Format("Active protocol: {0:X2}", startupProtocol));

                    return true;
                }
                catch (TimeoutException)
                {
                    // No response returned -> Wrong baudrate
                    logger.Warn("Timeout during DIAS request");
                    return false;
                }
            }
            // A port held by another process is left to Open, which reports it as in use.
            catch (Exception ex) when (!(ex is UnauthorizedAccessException))
            {
                logger.Error("Exception during communication trial: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the communication connection of a specified serial port
        /// </summary>
        /// <param name="port">A valid serial port identifier, e.g. "COM2"</param>
        /// <param name="portInUse">Flag whether the serial port is already in use</param>
        /// <param name="isI2c">Flag whether the found connection is based on I2C or Serial port communcation</param>
        [HandleProcessCorruptedStateExceptions]    // Attribute required for try-catch of COM exceptions
        public void Open(string port, out bool portInUse, out bool isI2c)
        {
            Close();

            portInUse = false;
            isI2c = false;

            _lastUsedPort = port;

            try
            {
                /// Check for I2C connection first - since we then know which device is available
                if ((MCP2221Helper.GetMode(_EE895I2cHandle)) == ISELMode.UART)
                {
                    logger.Trace("Current mode is 'UART'");

                    /// Accepted communication results are:
                    /// Modbus
                    /// Delta BInary (with and without switching to Modbus)
                    /// DIN binary (with and without switching to Modbus)

                    if (TryCommunicateWithPort(port, false, out _EE895StartupProtocol, Parity.Even))
                    {
                        // All fine with delta binary
                    }
                    else
                    {
                        logger.Trace("No communication at " + port + " with parity 'Even'");
                        if (TryCommunicateWithPort(port, false, out _EE895StartupProtocol, Parity.None))
                        {
                            // All fine with default binary => fine for r/o actions
                        }
                        else
                        {
                            logger.Trace("No communication at " + port + " with parity 'None'");
                            ClosePort(); // No communication at all
                            return;
                        }
                    }
                    _lastUsedParity = _serialPort.Parity;

                    // A startup protocol byte of 0xB5 means no switch request is sent. Any other
                    // value sends the switch request on the same open port, which is why the port
                    // argument is null.
                    if (_EE895StartupProtocol != 0xB5)
                    {
                        logger.Trace("Switching to Modbus protocol");
                        // Switch to Modbus
                        if (!TryCommunicateWithPort(null, true, out byte protocol, _lastUsedParity))
                        {
                            logger.Trace("Failed switching to Modbus protocol");
                            ClosePort();
                            return;
                        }
                    }

                    // These short timeouts only apply until Scan finds an EE895; Scan then raises
                    // them to 3000 ms and 3 retries.
                    _modbusSerial = ModbusSerialMaster.CreateRtu(_serialPort);

                    ///// Provide default timeout, retry settings
                    _modbusSerial.Transport.ReadTimeout = 500;
                    _modbusSerial.Transport.WriteTimeout = 500;
                    _modbusSerial.Transport.Retries = 1;
                }
                else
                {
                    logger.Trace("Current mode is 'I2C'");

                    // only port = 1 supported of MCP2221A!
                    _EE895I2cHandle = MCP2221.M_Mcp2221_OpenByIndex(1240, 221, 0);
                    if (!MCP2221Helper.InvalidHandle(_EE895I2cHandle)) // valid?
                    {
                        MCP2221.M_Mcp2221_SetSpeed(_EE895I2cHandle, 100000);
                        MCP2221.M_Mcp2221_SetAdvancedCommParams(_EE895I2cHandle, 10, 5);
                        // The Modbus master is built on EE895_I2cStream, so the Modbus calls in
                        // the rest of this class work the same way over I2C.
                        Thread.Sleep(100);
                        _modbusSerial = ModbusSerialMaster.CreateRtu(new EE895_I2cStream(_EE895I2cHandle));
                        isI2c = true;
                    }
                }

                if (_modbusSerial != null)
                {
                    // Runs on both the serial and I2C paths, once a master exists.
                    MCP2221Helper.SetMeasMode(false, _modbusSerial);
                }
            }
            catch (UnauthorizedAccessException)
            {
                logger.Warn("Serial port in use");
                portInUse = true;
            }
            catch (Exception ex)
            {
                logger.Error("Open failed: " + ex.Message);
                // The handle is cleared only when a master existed, matching how Close pairs the
                // two.
                if (_modbusSerial != null)
                {
                    _modbusSerial.Dispose();
                    _modbusSerial = null;
                    _EE895I2cHandle = IntPtr.Zero;
                }
                ClosePort();
            }
        }

        /// <summary>
        /// Closes the interface
        /// </summary>
        [HandleProcessCorruptedStateExceptions]    // Attribute required for try-catch of COM exceptions
        public void Close()
        {
            // DeactivateI2CMode writes through IOW_Handle, so it has to run before the handle is
            // closed below.
            if (IsOpen)
                DeactivateI2CMode();

            try
            {
                if (IOW_Handle != IntPtr.Zero)
                {
                    IowKitFunctions.IowKitCloseDevice(IOW_Handle);
                }

                if (_modbusSerial != null)
                {
                    // Stop measurement (not needed if device was advertised or is I2C)
                    if (IsOpen && (_EE895StartupProtocol == 0xB1) && (MCP2221Helper.InvalidHandle(_EE895I2cHandle)))
                    {
                        byte[] buffer = new byte[] { 0x00, 0x00, 0x52, 0x0c, 0x00, 0x00, 0xac, 0xeb, 0x06, 0x78, 0x14, 0xb1, 0xbe, 0xca, 0xf8, 0x39, 0xf1 };
                        _serialPort.Write(buffer, 0, buffer.Length);
                        Thread.Sleep(10);

                        // Wait for answer (flushing input buffer)
                        int totalBytes = 0;
                        int n;

                        byte[] rxBuffer = new byte[20];

                        // The reply is read only to drain the input buffer. If fewer than 20 bytes
                        // arrive, the read timeout ends the drain and closing goes on.
                        try
                        {
                            while ((n = _serialPort.Read(rxBuffer, totalBytes, rxBuffer.Length - totalBytes)) > 0)
                            {
                                totalBytes += n;
                                if (totalBytes >= rxBuffer.Length) break;
                            }
                        }
                        catch (TimeoutException)
                        {
                        }
                    }
                    _modbusSerial.Dispose();
                    _modbusSerial = null;
                    _EE895I2cHandle = IntPtr.Zero;
                }

                ClosePort();
            }
            catch { }

            // These resets are outside the try, so they happen even when a close call above
            // throws.
            IOW_Handle = IntPtr.Zero;
            IOW_Pid = 0;
            IOW_Version = 0;
            IOW_SerialNumber = null;
        }

        /// <summary>
        /// Scans the communication connection for EEx devices
        /// </summary>
        /// <returns>EEx device if matching device found or null otherwise</returns>
        public EEHxDevice Scan(string IP = null)
        {
            // connected e.g. COM X with MODBUS
            if (IsOpen && string.IsNullOrEmpty(IP))
            {
                try
                {
                    EEHxType foundType = EEHxType.INVALID;
                    long foundAddress = 0;
                    string foundSN = string.Empty;
                    string foundSWVersion = string.Empty;

                    /// Weak type: Tries to read the HTE501, EEH111, EEH110

                    if (IOW_Handle != IntPtr.Zero)
                    {
                        // Detection order: first with the argument true, then false, and
                        // EEH210/HTE501 must answer again with true. EEH110 is only accepted from
                        // the second pass, because the first pass cannot tell its variant apart.
                        ActivateI2CMode(true);

                        // First try to activate I2C with pull-ups
                        foundType = TryQueryType();
                        if (foundType == EEHxType.EEH110)            // Cannot detect the EEH110 variant
                        {
                            foundType = EEHxType.INVALID;
                        }
                        else if (foundType == EEHxType.EEH210)    // Special handling for EEH210 -> V.1 has pull-ups, V.2 probably not
                        {
                        }
                        else if (foundType == EEHxType.EE895)
                        {
                        }
                        else if (foundType == EEHxType.HTE501)
                        {
                        }

                        if (foundType == EEHxType.INVALID)
                        {
                            // Retry without pull-ups
                            ActivateI2CMode(false);
                            foundType = TryQueryType();
                            if (foundType == EEHxType.EEH110)
                            {
                                // Default configuration, no further action
                            }
                            else if (foundType == EEHxType.EEH210)
                            {
                                ActivateI2CMode(true);
                                foundType = TryQueryType();
                                if (EEHxType.EEH210 == foundType)
                                {
                                    // Found V.1, go on
                                }
                                else
                                {
                                    foundType = EEHxType.INVALID;
                                }
                            }
                            else if (foundType == EEHxType.HTE501)
                            {
                                ActivateI2CMode(true);
                                foundType = TryQueryType();
                                if (EEHxType.HTE501 != foundType)
                                {
                                    foundType = EEHxType.INVALID;
                                }
                            }
                            else
                            {
                                // Do nothing
                            }
                        }

                        if (foundType == EEHxType.INVALID)
                        {
                            DeactivateI2CMode();
                            return null;                        // No device found
                        }

                        /// HTE501 special: Determine the I2C address by scanning the bus
                        if (foundType == EEHxType.HTE501)
                        {
                            foundAddress = GetHTE501Address();
                        }
                        else
                        {
                            // The EEH1xx/EEH2xx sensors are addressed as fixed write byte 0x80, so
                            // 0x40 is recorded as their 7-bit address.
                            foundAddress = 0x40;
                        }

                        foundSN = ReadSerialNumber(foundType);

                    }
                    else
                    {
                        // Try to communicate with available Modbus layer
                        ushort[] results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 9, 8);
                        if (results.Length > 0)              // Read successful?
                        {
                            byte[] buffer = new byte[results.Length * 2];
                            int i = 0;
                            foreach (ushort reg in results) // convert value into a byte array (high byte at addr 0, low byte at addr 1)
                            {
                                buffer[i++] = (byte)((reg >> 8) & 0xFF);
                                buffer[i++] = (byte)((reg >> 0) & 0xFF);
                            }

                            if (StringHelper.ExtractStringContent(buffer) == "EE895") // registers read are a string "EE895" ?
                            {
                                foundType = EEHxType.EE895;
                            }
                        }
                        // No response
                        if (foundType != EEHxType.EE895) return null;

                        /// EE895 active at this point!
                        /// Restore timeout after I2C (reason unknown, required for I2C mode)
                        _modbusSerial.Transport.ReadTimeout = 3000;
                        _modbusSerial.Transport.WriteTimeout = -1;
                        _modbusSerial.Transport.Retries = 3;

                        /// Read serial number
                        foundSN = null;
                        results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 00, 8); // registers 0x0..0x7 for serial number
                        if (results.Length > 0)                                           // Read successful?
                        {
                            byte[] buffer = new byte[results.Length * 2];
                            int i = 0;
                            foreach (ushort reg in results) // convert value into a byte array
                            {
                                buffer[i++] = (byte)((reg >> 8) & 0xFF);
                                buffer[i++] = (byte)((reg >> 0) & 0xFF);
                            }
                            foundSN = StringHelper.ExtractStringContent(buffer);
                        }

                        /// Read firmware version
                        results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 8, 1); // register 0x8 for fw version
                        // Register 8 holds major in the high byte and minor in the low byte.
                        // Example: 0x0105 gives "V1.05".
                        byte major = (byte)(results[0] >> 8);
                        byte minor = (byte)results[0];
                        foundSWVersion = string.Format("V{0}.{1:00}", major, minor);
                    }
                    return new EEHxDevice()
                    {
                        Type = foundType,
                        SerialNumber = foundSN,
                        Address = foundAddress,
                        EE895FirmwareVersion = foundSWVersion
                    };
                }
                catch { }

                return null;
            }
            // connected e.g. IP 192.168.0.64 via WiFi base station
            else if (!string.IsNullOrEmpty(IP))
            {
                try
                {
                    // IP is concatenated directly, so it must be a base URL ending in '/'.
                    EE240BaseStation baseStation = JsonConvert.DeserializeObject<EE240BaseStation>(DownloadJson(IP + "getsi.json"));
                    return new EEHxDevice() { Type = EEHxType.EE240, SerialNumber = baseStation.serNrBase, IP_Address = IP, Address = 0 };
                }
                catch (Exception)
                {
                    /// No device at IP
                    return null;
                }
            }

            return null;
        }

        private byte ReadByte(byte address)
        {
            if (IOW_Handle == IntPtr.Zero) return 0xFF; // error

            byte[] buffer;
            uint size, write, read;
            // The 28 variant uses 64-byte reports on pipe 2 (write = 2); the others use 8-byte
            // reports on pipe 1. A transfer counts only if the full report size was moved.
            if (IOW_Pid == 0x1504) // IOW28
            {
                buffer = new byte[64];
                size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                write = 2;        // ReportId and direction
            }
            else  // IOW40,24,56
            {
                buffer = new byte[8];
                size = 8;
                write = 1;
            }

            Array.Clear(buffer, 0, buffer.Length);
            buffer[0] = 2;          // Everything is done via IOs
            // The first transaction sends the register address to chip write byte 0x80. The second
            // reads one byte from 0x81, the same chip with the read bit set.
            buffer[1] = 0xC2;       // Write mask (I2C write)
            buffer[2] = 0x80;       // Chip address w
            buffer[3] = address;   // Status command

            read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
            if (size != read)
                throw new Exception("Comm error");

            read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
            if (size != read)
                throw new Exception("Comm error");

            Array.Clear(buffer, 0, buffer.Length);
            buffer[0] = 3;          // Read data
            buffer[1] = 0x01;       // 1 byte toggle information out of one iow register
            buffer[2] = 0x81;       // Read addr r

            // Write command
            read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
            if (size != read)
                throw new Exception("Comm error");

            read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
            if (size != read)
                throw new Exception("Comm error");

            // Bit 7 of the reply's second byte flags a NACK. Any NACK throws, so callers see no
            // byte rather than stale data.
            if ((0x80 == (buffer[1] & 0x80)))   // Check NACK flag to see if something failed
            {
                throw new Exception("Comm error");
            }

            return buffer[2];
        }

        /// <summary>
        /// Tries to read the I2C type
        /// </summary>
        /// <returns></returns>
        private EEHxType TryQueryType()
        {
            if (IOW_Handle == IntPtr.Zero) return EEHxType.INVALID; // error

            byte[] buffer;
            uint size, write, read;
            if (IOW_Pid == 0x1504) // IOW28
            {
                buffer = new byte[64];
                size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                write = 2;        // ReportId and direction
            }
            else  // IOW40,24,56
            {
                buffer = new byte[8];
                size = 8;
                write = 1;
            }

            // Both status bytes start at 0x80, not 0x55, so a failed read cannot look like a valid
            // echo.
            byte status11 = 0x80;
            byte status21 = 0x80;

            try
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 2;          // Everything is done via IOs
                buffer[1] = 0xC3;       // Write mask (I2C read)
                buffer[2] = 0x80;       // Chip address w
                buffer[3] = 0x01;       // Status command
                buffer[4] = 0x55;       // First command EEH21x

                // Write command
                read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");
                read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");

                status11 = ReadByte(0x01);
            }
            catch { }

            try
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 2;          // Everything is done via IOs
                buffer[1] = 0xC3;       // Write mask (I2C read)
                buffer[2] = 0x80;       // Chip address w
                buffer[3] = 0x41;       // Status command
                buffer[4] = 0x55;       // First command EEH11x

                // Write command
                read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");
                read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");

                status21 = ReadByte(0x41);
            }
            catch { }

            // The type is decided only when exactly one of the two probes echoes 0x55. If both or
            // neither echo, the HTE501 bus scan decides.
            if ((0x55 == status11) && (0x55 != status21))
            {
                return EEHxType.EEH110;
            }
            else if ((0x55 == status21) && (0x55 != status11))
            {
                return EEHxType.EEH210;
            }

            if (TryQueryHTE501() == EEHxType.HTE501)
                return EEHxType.HTE501;

            return EEHxType.INVALID;
        }

        private long GetHTE501Address()
        {
            if (IOW_Handle == IntPtr.Zero) return -1; // error

            byte[] buffer;
            uint size, write, read;
            if (IOW_Pid == 0x1504) // IOW28
            {
                buffer = new byte[64];
                size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                write = 2;        // ReportId and direction
            }
            else  // IOW40,24,56
            {
                buffer = new byte[8];
                size = 8;
                write = 1;
            }

            // 7-bit addresses 8..119 are probed with address * 2, the write form. The first
            // address without a NACK wins; 0 means none answered.
            for (int addr = 8; addr < 120; addr++)
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 2;          // Everything is done via IOs
                buffer[1] = 0x81;       // Write mask (I2C only read)
                buffer[2] = (byte)(addr * 2);   // Probed address
                // Write command
                read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                if (size == read)
                {
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if ((size == read) && ((buffer[1] & 0x80) != 0x80))   // Check NACK flag to see if something failed
                    {
                        return addr;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Tries to read the I2C type
        /// </summary>
        /// <returns></returns>
        private EEHxType TryQueryHTE501()
        {
            if (IOW_Handle == IntPtr.Zero) return EEHxType.INVALID;   // error

            byte[] buffer;
            uint size, write, read;
            if (IOW_Pid == 0x1504) // IOW28
            {
                buffer = new byte[64];
                size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                write = 2;        // ReportId and direction
            }
            else  // IOW40,24,56
            {
                buffer = new byte[8];
                size = 8;
                write = 1;
            }

            // This scan starts at 7 and also requires the reply's status byte to be 0 or 1, so not
            // every ACKing device counts as an HTE501.
            for (int addr = 7; addr < 120; addr++)
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 2;          // Everything is done via IOs
                buffer[1] = 0x81;       // Write mask (I2C read)
                buffer[2] = (byte)(addr * 2);       // Chip address HTE501 in write mode

                // Write command
                read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                if (size == read)
                {
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if ((size == read) && ((buffer[1] & 0x80) != 0x80))   // Check NACK flag to see if something failed
                    {
                        if ((buffer[1] == 0x01) || (buffer[1] == 0x00))
                        {
                            return EEHxType.HTE501;
                        }
                    }
                }
            }

            return EEHxType.INVALID;
        }

        /// <summary>
        /// Reads the serial number of an HTE501 device using the assigned I2C address
        /// </summary>
        /// <returns>The serial number of the HTE501 device</returns>
        private string GetIdentificationHTE501()
        {
            string identification = "???";
            byte[] buffer;
            uint size, write, read;
            if (IOW_Pid == 0x1504) // IOW28
            {
                buffer = new byte[64];
                size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                write = 2;        // ReportId and direction
            }
            else  // IOW40,24,56
            {
                buffer = new byte[8];
                size = 8;
                write = 1;
            }

            // addr stays 0 when the scan finds nothing, and the commands below then go to address
            // 0.
            int addr = 0;
            if (IOW_Handle == IntPtr.Zero)
                throw new Exception("Comm error");

            // Scan bus to find address

            for (int i = 8; i < 120; i++)
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 2;          // Everything is done via IOs
                buffer[1] = 0x81;       // Write mask (I2C only read)
                buffer[2] = (byte)(i * 2);       // Present address in write mode

                // Write command
                read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                if (size == read)
                {
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if ((size == read) && ((buffer[1] & 0x80) != 0x80))   // Check NACK flag to see if something failed
                    {
                        if ((buffer[1] == 0x00) || (buffer[1] == 0x01))
                        {
                            addr = i;
                            break;
                        }
                    }
                }
            }

            Array.Clear(buffer, 0, buffer.Length);
            buffer[0] = 2;          // Everything is done via IOs
            buffer[1] = 0x83;       // Write mask (I2C single byte write, no read-in this time)
            buffer[2] = (byte)(addr * 2);       // Chip address HTE501 in write mode
                                                    // Control status from host
            buffer[3] = 0x70;       // Write command
            buffer[4] = 0x29;       // Read SN first 64-Bit
            // Write command
            read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
            if (size != read)
                throw new Exception("Comm error");
            read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
            if (size != read)
                throw new Exception("Comm error");

            // A 64-byte report holds all 8 serial bytes at once; 8-byte reports need a second read
            // for the last two.
            if (IOW_Pid == 0x1504) // IOW28
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 3;          // Everything is done via IOs
                buffer[1] = 0x09;       // Read mask (I2C only read)
                buffer[2] = (byte)(addr * 2 + 1);   // Odd address means: read
                buffer[3] = 0x00;   // read 3 byte

                // Write command
                read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");

                byte[] rx = new byte[8];
                Array.Clear(buffer, 0, buffer.Length);
                read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");
                rx[0] = buffer[2];
                rx[1] = buffer[3];
                rx[2] = buffer[4];
                rx[3] = buffer[5];
                rx[4] = buffer[6];
                rx[5] = buffer[7];
                rx[6] = buffer[8];
                rx[7] = buffer[9];

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0:X2}", buffer[2]);
                sb.AppendFormat("{0:X2}", buffer[3]);
                sb.AppendFormat("{0:X2}", buffer[4]);
                sb.AppendFormat("{0:X2}", buffer[5]);
                sb.AppendFormat("{0:X2}", buffer[6]);
                sb.AppendFormat("{0:X2}", buffer[7]);
                sb.AppendFormat("{0:X2}", buffer[8]);
                sb.AppendFormat("{0:X2}", buffer[9]);
                // The CRC over rx is computed but not compared; identification is the 16 hex
                // digits of the 8 bytes as received.
                int crc = calcCRC8OneWireFF(rx, 0, rx.Length);
                identification = sb.ToString();
            }
            else // Non IOW28
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 3;          // Everything is done via IOs
                buffer[1] = 0x09;       // Read mask (I2C only read)
                buffer[2] = (byte)(addr * 2 + 1);   // Odd address means: read

                // Write command
                read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");

                byte[] rx = new byte[8];
                Array.Clear(buffer, 0, buffer.Length);
                read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");
                rx[0] = buffer[2];
                rx[1] = buffer[3];
                rx[2] = buffer[4];
                rx[3] = buffer[5];
                rx[4] = buffer[6];
                rx[5] = buffer[7];

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0:X2}", buffer[2]);
                sb.AppendFormat("{0:X2}", buffer[3]);
                sb.AppendFormat("{0:X2}", buffer[4]);
                sb.AppendFormat("{0:X2}", buffer[5]);
                sb.AppendFormat("{0:X2}", buffer[6]);
                sb.AppendFormat("{0:X2}", buffer[7]);

                Array.Clear(buffer, 0, buffer.Length);
                read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                if (size != read)
                    throw new Exception("Comm error");
                rx[6] = buffer[2];
                rx[7] = buffer[3];

                sb.AppendFormat("{0:X2}", buffer[2]);
                sb.AppendFormat("{0:X2}", buffer[3]);

                int crc = calcCRC8OneWireFF(rx, 0, rx.Length);
                identification = sb.ToString();
            }

            return identification;
        }

        private string ReadSerialNumber(EEHxType foundType)
        {
            // Returns null for EE895; Scan fills its serial number from Modbus registers 0..7
            // instead.
            if (foundType == EEHxType.EE895)
            {
                /// The EE895 device serial number can only be read via Modbus.
                return null;
            }

            StringBuilder sb = new StringBuilder();
            try
            {
                byte data;

                switch (foundType)
                {
                    case EEHxType.EEH110:
                        data = ReadByte(0xB3);
                        // The serial string is built as fields separated by '_'. Some fields are
                        // masked (0x0F, 0x1F) before printing, and two bytes are joined as one hex
                        // field.
                        sb.AppendFormat("{0:d}_", data & 0x0F);
                        data = ReadByte(0xAE);
                        sb.AppendFormat("{0:X2}", data);
                        data = ReadByte(0xAF);
                        sb.AppendFormat("{0:X2}_", data);
                        data = ReadByte(0xB2);
                        sb.AppendFormat("{0:d}_", data & 0x1F);
                        data = ReadByte(0xB0);
                        sb.AppendFormat("{0:d}_", data);
                        data = ReadByte(0xB1);
                        sb.AppendFormat("{0:d}", data);
                        break;

                    case EEHxType.EEH210:
                        data = ReadByte(0xA5);
                        sb.AppendFormat("{0:d}_", data & 0x0F);
                        data = ReadByte(0xA2);
                        sb.AppendFormat("{0:X2}", data);
                        data = ReadByte(0xA3);
                        sb.AppendFormat("{0:X2}_", data);
                        data = ReadByte(0xA4);
                        sb.AppendFormat("{0:d}_", data & 0x1F);
                        data = ReadByte(0xA6);
                        sb.AppendFormat("{0:d}_", data);
                        data = ReadByte(0xA7);
                        sb.AppendFormat("{0:d}", data);
                        break;

                    case EEHxType.HTE501:
                        sb.Append(GetIdentificationHTE501());
                        break;

                    default:
                        sb.Append("???");
                        break;
                }

                // Any I2C failure while reading the fields gives null, not a partial string.
                return sb.ToString();
            }
            catch
            {
            }
            return null;
        }

        public EE240BaseStation GetBaseStation(string IP = "http://192.168.0.64/")
        {
            try
            {
                return JsonConvert.DeserializeObject<EE240BaseStation>(DownloadJson(IP + "getsi.json"));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }

        public EE240Transmitters GetTransmitters(string IP = "http://192.168.0.64/")
        {
            try
            {
                string jsonString = DownloadJson(IP + "gettm.json");

                // On failure this returns an empty dictionary, while GetProbes returns null.
                // Callers must handle both.
                var ret = new EE240Transmitters();
                ret.transmitters = new Dictionary<string, EE240Transmitter>();

                foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, EE240Transmitter>>(jsonString))
                {
                    ret.transmitters.Add(kv.Key, kv.Value);
                }
                return ret;
            }
            catch (Exception ex)
            {
                var ret = new EE240Transmitters();
                ret.transmitters = new Dictionary<string, EE240Transmitter>();
                logger.Error(ex);
                return ret;
            }
        }

        public EE240Probes GetProbes(string IP = "http://192.168.0.64/")
        {
            try
            {
                string jsonString = DownloadJson(IP + "getpr.json");

                var ret = new EE240Probes();
                ret.probes = new Dictionary<string, EE240Probe>();

                foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, EE240Probe>>(jsonString))
                {
                    ret.probes.Add(kv.Key, kv.Value);
                }
                return ret;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }

        public double GetHumidity(EEHxDevice device)
        {
            // A null device gives NaN without touching IsAlive; a closed interface marks the
            // device not alive.
            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                return Double.NaN;
            }

            double ret;
            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId and direction
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }

                    if (device.Type == EEHxType.HTE501)
                    {
                        double humidity = 0.0;
                        // control status to host
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2;          // Everything is done via IOs
                        buffer[1] = 0x83;       // Write mask (I2C we write three-byte, no read)
                        buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                        // Control status from host
                        buffer[3] = 0xE0;       // Write command
                        buffer[4] = 0x00;       // Read humidity

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (read != size)
                            throw new Exception("Comm error");
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 3;          // Read data from EEx
                        if (IOW_Pid == 0x1504) // IOW28
                        {
                            buffer[1] = 0x07;       // 3 bytes back from Slave (to read all bits)
                        }
                        else
                        {
                            buffer[1] = 0x06;       // 2 bytes back from Slave
                        }
                        buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        Array.Clear(buffer, 0, buffer.Length);
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        // Humidity comes from bytes 5..6 of the read report, the second word of
                        // the response, with the two low bits masked. Without scaling it is
                        // hundredths of a percent: 0x1194 = 4500 gives 45.00 %.
                        humidity = ((buffer[5] << 8) + (buffer[6] & 0xFC)) / 100.0;
                        if (_getRawValueRH)
                        {
                            humidity = (buffer[5] * 256) + (buffer[6] & 0xFC);
                        }

                        /// Special EE895: EE895 typically use 2^16-1 while HTEX01 use 100%.
                        if (device.TypeForDisplay == "HTE301")
                        {
                            // HTE301 humidity is a full-scale count. The *100 restores the raw
                            // count, and raw / 65535 * 100 gives percent. Example: raw 32768 gives
                            // about 50.0 %.
                            humidity *= 100.0;
                            humidity = 100.0 * (humidity / (Math.Pow(2.0, 16.0) - 1.0));
                        }
                        ret = humidity;
                    }
                    else
                    {
                        // Control status from host
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2;          // Everything is done via IOs
                        buffer[1] = 0xC2;       // Write mask (I2C only read)
                        buffer[2] = 0x80;       // Chip address w
                        buffer[3] = 0xE5;       // Control status from host

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        // Control status from host
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 3;          // Read data from EEH2x
                        buffer[1] = 0x03;       // 2 bytes back from EEx
                        buffer[2] = 0x81;       // Read addr

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        // A NACK gives NaN without marking the device dead, unlike exceptions,
                        // which clear IsAlive.
                        if ((0x80 == (buffer[1] & 0x80)))   // Check NACK flag to see if something failed
                        {
                            return Double.NaN;
                        }

                        // The raw word keeps the top 14 bits, because & 0xFC drops the two low
                        // bits. It is scaled as -6 + 125 * raw / 65536, then rounded to two
                        // decimals through the (long) cast. Example: raw 0x6000 = 24576 gives
                        // 0.375, so -6 + 46.875 = 40.875; 4087.5 + 0.5 = 4088, which returns
                        // 40.88.
                        ret = (long)((-6 + 125 * ((buffer[2] * 256 + (buffer[3] & 0xFC)) / 65536.0)) * 100 + 0.5) / 100.0;

                        if (_getRawValueRH)
                        {
                            ret = (buffer[2] * 256) + (buffer[3] & 0xFC);
                        }
                    }
                    return ret;
                }
                else // modbus
                {
                    // Only EE895 sensors available
                    if (!device.RHAvailable)
                    {
                        return Double.NaN;
                    }

                    /// Read humidity
                    ushort[] results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1020, 2);

                    // Modbus returns the float as two registers with the low word first; each
                    // register is split low byte then high byte, so BitConverter sees four
                    // little-endian bytes. For example, registers {0x0000, 0x4220} give bytes 00
                    // 00 20 42, which is 40.0f.
                    return BitConverter.ToSingle(new byte[] { (byte)results[0], (byte)(results[0] >> 8), (byte)results[1], (byte)(results[1] >> 8) }, 0);
                }
            }
            catch
            {
                device.IsAlive = false;
            }
            return Double.NaN;
        }

        public double GetTemperature(EEHxDevice device, out double temperatureF, out double temperatureK)
        {
            temperatureF = Double.NaN;
            temperatureK = Double.NaN;

            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                return Double.NaN;
            }

            double ret;
            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }
                    if (device.Type == EEHxType.HTE501)
                    {
                        // control status to host
                        double temperature = 0.0;
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2;          // Everything is done via IOs
                        buffer[1] = 0x83;       // Write mask (I2C we write three-byte, no read)
                        buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                        // Control status from host
                        buffer[3] = 0xE0;       // Write command
                        buffer[4] = 0x00;       // Read humidity

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (read != size)
                            throw new Exception("Comm error");
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 3;          // Read data from EEx
                        if (IOW_Pid == 0x1504) // IOW28
                        {
                            buffer[1] = 0x07;       // 3 bytes back from Slave (to read all bits)
                        }
                        else
                        {
                            buffer[1] = 0x06;       // 3 bytes back from Slave
                        }
                        buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        Array.Clear(buffer, 0, buffer.Length);
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");
                        // A status byte of 0 is treated as a failed read.
                        if (buffer[1] == 0) // HTEx01
                        {
                            throw new Exception("Comm error");
                        }

                        int highbyte = buffer[2] << 8;
                        int lowbyte = buffer[3] & 0xFC;
                        // The 16-bit word is treated as signed hundredths of a degree. Above 32768
                        // it is negative: 0xFF9C = 65436 gives -(65536 - 65436) / 100 = -1.00.
                        // 0x0960 = 2400 gives 24.00. Exactly 32768 takes the positive branch and
                        // gives 327.68.
                        if (highbyte + lowbyte > 32768)
                        {
                            temperature = -(65536 - ((buffer[2] << 8) + (buffer[3] & 0xFC))) / 100.0;
                        }
                        else
                        {
                            temperature = ((buffer[2] << 8) + (buffer[3] & 0xFC)) / 100.0;
                        }

                        if (_getRawValueTemp)
                        {
                            temperature = (buffer[2] * 256) + (buffer[3] & 0xFC);
                        }

                        /// Special EE895: EE895 typically use 2^16-1 while HTEX01 use 100%.
                        if ((device.TypeForDisplay == "HTE301") || (device.TypeForDisplay == "TEE301"))
                        {
                            // For HTE301 and TEE301 the word is a full-scale count rather than
                            // hundredths. Multiplying by 100 undoes the /100 above and restores
                            // the raw count; the result is then -45 + 175 * raw / 65535. Example:
                            // raw 32768 gives about 42.50 °C. If the raw-value setting is on, the
                            // raw number is scaled here too.
                            temperature *= 100.0;
                            temperature = -45.0 + 175.0 * (temperature / (Math.Pow(2.0, 16.0) - 1.0));
                        }
                        ret = temperature;
                    }
                    else
                    {
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2;          // Everything is done via IOs
                        buffer[1] = 0xC2;       // Write mask (I2C only read)
                        buffer[2] = 0x80;       // Chip address w
                        buffer[3] = 0xE3;       // Control status from host

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        // Control status from host
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 3;          // Read data from EEH2x
                        buffer[1] = 0x03;       // 2 bytes back from EEx
                        buffer[2] = 0x81;       // Read addr

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        if ((0x80 == (buffer[1] & 0x80)))   // Check NACK flag to see if something failed
                        {
                            return Double.NaN;
                        }

                        // Same 14-bit raw word, scaled as -46.85 + 175.72 * raw / 65536 and
                        // rounded to three decimals. Example: raw 0x6000 gives 0.375 * 175.72 =
                        // 65.895, minus 46.85 = 19.045; 19045.5 truncates to 19045, which returns
                        // 19.045.
                        ret = (long)((-46.85 + 175.72 * ((buffer[2] * 256 + (buffer[3] & 0xFC)) / 65536.0)) * 1000 + 0.5) / 1000.0;
                        if (_getRawValueTemp)
                        {
                            ret = (buffer[2] * 256) + (buffer[3] & 0xFC);
                        }
                    }

                    // Fahrenheit and Kelvin are derived from the returned value, so with raw
                    // values enabled they are derived from the raw count too.
                    temperatureF = ret * 1.8 + 32.0;
                    temperatureK = ret + 273.15;
                    return ret;
                }
                else // modbus
                {
                    /// Read temperature
                    ushort[] results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1002, 2);
                    // Celsius, Fahrenheit and Kelvin come from separate register pairs (1002,
                    // 1004, 1008); the device does the conversions.
                    byte[] ret1 = new byte[] { (byte)(results[0] & 0xFF), (byte)((results[0] >> 8) & 0xFF),
                                               (byte)(results[1] & 0xFF), (byte)((results[1] >> 8) & 0xFF) };

                    /// Read F temperature
                    results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1004, 2);
                    byte[] retF = new byte[] { (byte)(results[0] & 0xFF), (byte)((results[0] >> 8) & 0xFF),
                                               (byte)(results[1] & 0xFF), (byte)((results[1] >> 8) & 0xFF) };
                    /// Read K temperature
                    results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1008, 2);
                    byte[] retK = new byte[] { (byte)(results[0] & 0xFF), (byte)((results[0] >> 8) & 0xFF),
                                               (byte)(results[1] & 0xFF), (byte)((results[1] >> 8) & 0xFF) };

                    ret = BitConverter.ToSingle(ret1, 0);
                    temperatureF = BitConverter.ToSingle(retF, 0);
                    temperatureK = BitConverter.ToSingle(retK, 0);
                    return ret;
                }
            }
            catch
            {
                device.IsAlive = false;
            }
            return Double.NaN;
        }

        public double GetDewPoint(EEHxDevice device, out double dewpointF, out double dewpointK)
        {
            dewpointF = Double.NaN;
            dewpointK = Double.NaN;

            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                return Double.NaN;
            }

            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    double dewpoint;
                    if (device.Type == EEHxType.HTE501)
                    {
                        // control status to host
                        dewpoint = 0.0;
                        byte[] buffer;
                        uint size, write, read;
                        if (IOW_Pid == 0x1504) // IOW28
                        {
                            buffer = new byte[64];
                            size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                            write = 2;        // ReportId and direction
                        }
                        else  // IOW40,24,56
                        {
                            buffer = new byte[8];
                            size = 8;
                            write = 1;
                        }

                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2;          // Everything is done via IOs
                        buffer[1] = 0x83;       // Write mask (I2C we write three-byte, no read)
                        buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                        // Control status from host
                        buffer[3] = 0xE0;       // Write command
                        buffer[4] = 0x16;       // Read DP

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (read != size)
                            throw new Exception("Comm error");
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 3;          // Read data from EEx
                        if (IOW_Pid == 0x1504) // IOW28
                        {
                            buffer[1] = 0x07;       // 3 bytes back from Slave (to read all bits)
                        }
                        else
                        {
                            buffer[1] = 0x06;       // 3 bytes back from Slave
                        }
                        buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        Array.Clear(buffer, 0, buffer.Length);
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        int highbyte = buffer[2] << 8;
                        int lowbyte = buffer[3] & 0xFC;
                        if (highbyte + lowbyte > 32768)
                        {
                            // The dew point uses the same signed hundredths encoding as
                            // temperature.
                            dewpoint = -(65536 - (highbyte + lowbyte)) / 100.0;
                        }
                        else
                        {
                            dewpoint = (highbyte + lowbyte) / 100.0;
                        }

                        if ((device.TypeForDisplay == "HTE301"))
                        {
                            // Same full-scale formula as temperature; here only for HTE301.
                            dewpoint *= 100.0;
                            dewpoint = -45.0 + 175.0 * (dewpoint / (Math.Pow(2.0, 16.0) - 1.0));
                        }
                    }
                    else
                    {
                        return Double.NaN;
                    }

                    dewpointF = dewpoint * 1.8 + 32.0;
                    dewpointK = dewpoint + 273.15;
                    return dewpoint;
                }
            }
            catch
            {
                device.IsAlive = false;
            }
            return Double.NaN;
        }

        public double GetCO2(EEHxDevice device, out double CO2raw)
        {
            CO2raw = Double.NaN;

            // Only EE895 sensors available
            if (!IsOpen || (device == null) || (device.Type != EEHxType.EE895))
            {
                if ((device != null) && (device.Type == EEHxType.EE895)) device.IsAlive = false;
                return Double.NaN;
            }

            try
            {
                /// Read CO2
                ushort[] results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1060, 2);
                byte[] buffer = new byte[] { (byte)(results[0] & 0xFF), (byte)((results[0] >> 8) & 0xFF),
                                             (byte)(results[1] & 0xFF), (byte)((results[1] >> 8) & 0xFF) };

                results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1062, 2);
                byte[] bufRaw = new byte[] { (byte)(results[0] & 0xFF), (byte)((results[0] >> 8) & 0xFF),
                                              (byte)(results[1] & 0xFF), (byte)((results[1] >> 8) & 0xFF) };
                CO2raw = BitConverter.ToSingle(bufRaw, 0);

                float ret = BitConverter.ToSingle(buffer, 0);
                return ret;
            }
            catch
            {
                device.IsAlive = false;
            }

            return Double.NaN;
        }

        public double GetPressureMbar(EEHxDevice device, out double pressurePSI)
        {
            pressurePSI = Double.NaN;

            // Only EE895 sensors available
            if (!IsOpen || (device == null) || (device.Type != EEHxType.EE895))
            {
                if ((device != null) && (device.Type == EEHxType.EE895)) device.IsAlive = false;
                return Double.NaN;
            }

            try
            {
                /// Read pressure
                ushort[] results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1200, 2);
                byte[] buffer = new byte[] { (byte)(results[0] & 0xFF), (byte)((results[0] >> 8) & 0xFF),
                                             (byte)(results[1] & 0xFF), (byte)((results[1] >> 8) & 0xFF) };

                /// Read pressure PSI
                results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 1202, 2);
                byte[] bufPSI = new byte[] { (byte)(results[0] & 0xFF), (byte)((results[0] >> 8) & 0xFF),
                                              (byte)(results[1] & 0xFF), (byte)((results[1] >> 8) & 0xFF) };
                pressurePSI = BitConverter.ToSingle(bufPSI, 0);

                float ret = BitConverter.ToSingle(buffer, 0);
                return ret;
            }
            catch
            {
                device.IsAlive = false;
            }

            return Double.NaN;
        }

        public bool HTE501SetMeasuringIntervall(EEHxDevice device, double samplingrate)
        {
            try
            {
                // Use IOW USB Interface if possible
                if (device.Type == EEHxType.HTE501)
                {
                    // The interval is stored in twentieths of a second. Example: 1.5 s gives 30,
                    // sent as low byte 0x1E then high byte 0x00. Values above 65535 / 20 s do not
                    // fit the two bytes that are sent.
                    long pVal = (int)(samplingrate * 20.0);
                    int cmdLenght = 0x10;

                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2; // Lenght
                        buffer[1] = 0xC8;      // write I2C with multiple byte. no read in this time
                        buffer[2] = (byte)(device.Address * 2);      // Chip address HTE501 in write mode
                        buffer[3] = 0x72;   // commando high byte
                        buffer[4] = 0xA7;   // commando low byte
                        buffer[5] = (byte)cmdLenght;   // 16 = write output length / measuring intervall

                        buffer[6] = (byte)pVal;              // updateinterval / measuring interval
                        buffer[7] = (byte)(pVal >> 8);       // updateinterval / measuring interval
                        // The CRC covers the register byte and both interval bytes, in the order
                        // they are sent.
                        buffer[8] = (byte)(calcCRC8OneWireFF(new byte[] { (byte)cmdLenght, buffer[6], buffer[7] }, 0, 3));             // checksum

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");
                    }
                    else
                    {
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2;
                        buffer[1] = 0x86;      // Write mask (I2C write)
                        buffer[2] = (byte)(device.Address * 2);      // Chip address HTE501 in write mode
                        buffer[3] = 0x72;   // commando high byte
                        buffer[4] = 0xA7;   // commando low byte
                        buffer[5] = (byte)cmdLenght;  // 16 = write output length / measuring intervall
                        buffer[6] = (byte)pVal;              // updateinterval / measuring interval
                        buffer[7] = (byte)(pVal >> 8);       // updateinterval / measuring interval

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");

                        // On the 8-byte report the payload and its CRC do not fit one report, so
                        // the CRC byte goes out in a second write.
                        Array.Clear(buffer, 0, buffer.Length);
                        buffer[0] = 2;
                        buffer[1] = 0x82;      // 2 bytes write I2C
                        buffer[2] = (byte)(calcCRC8OneWireFF(new byte[] { (byte)cmdLenght, (byte)pVal, (byte)(pVal >> 8) }, 0, 3));            // crc
                        buffer[3] = 0x80;      // no-read

                        // Write command
                        read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");
                        read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                        if (size != read)
                            throw new Exception("Comm error");
                    }

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;
                    buffer[1] = 0x84;      // Write mask (I2C write)
                    buffer[2] = (byte)(device.Address * 2);      // Chip address HTE501 in write mode
                    buffer[3] = 0x72;     // send commando 0x72A7 (measuring interval configuratin commando high byte)
                    buffer[4] = 0xA7;     // low byte
                    buffer[5] = (byte)cmdLenght;      // write 16 bytes

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // IOW read
                    buffer[1] = 0x02;       // 2 bytes read back from EEx
                    buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Data is written but we don't check the retval because Write commands may have missing ACK in some cases
                    return true;
                }
            }
            catch
            {
                device.IsAlive = false;
            }
            return false;
        }

        public bool HTE501StartPeriodicMeasurement(EEHxDevice device, int pVal)
        {
            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                return false;
            }

            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC3;       // Write mask (I2C read)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode

                    // pVal selects one of 16 fixed command byte pairs. Any other value leaves
                    // bytes 3..4 zero, but the write still goes out.
                    switch (pVal)
                    {
                        case 0: buffer[3] = 0x20; buffer[4] = 0x32; break;
                        case 1: buffer[3] = 0x20; buffer[4] = 0x24; break;
                        case 2: buffer[3] = 0x20; buffer[4] = 0x2F; break;
                        case 3: buffer[3] = 0x21; buffer[4] = 0x30; break;
                        case 4: buffer[3] = 0x21; buffer[4] = 0x26; break;
                        case 5: buffer[3] = 0x21; buffer[4] = 0x2D; break;
                        case 6: buffer[3] = 0x22; buffer[4] = 0x36; break;
                        case 7: buffer[3] = 0x22; buffer[4] = 0x20; break;
                        case 8: buffer[3] = 0x22; buffer[4] = 0x2B; break;
                        case 9: buffer[3] = 0x23; buffer[4] = 0x34; break;
                        case 10: buffer[3] = 0x23; buffer[4] = 0x22; break;
                        case 11: buffer[3] = 0x23; buffer[4] = 0x29; break;
                        case 12: buffer[3] = 0x27; buffer[4] = 0x37; break;
                        case 13: buffer[3] = 0x27; buffer[4] = 0x21; break;
                        case 14: buffer[3] = 0x27; buffer[4] = 0x2A; break;
                        case 15: buffer[3] = 0x20; buffer[4] = 0x1E; break;
                        default:
                            break;
                    }

                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Data is written but we don't check the retval because Write commands may have missing ACK in some cases
                    return true;
                }
                // Without an IOWarrior there is no transport for this command, so it returns
                // false.
                return false;
            }
            catch
            {
                device.IsAlive = false;
            }
            return false;
        }

        public double HTE501SingleShotMeasurement(EEHxDevice device, int MeasurementPeriod, out double temperatureDegC, out double temperatureF, out double temperatureK)
        {
            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                // retval
                temperatureDegC = Double.NaN;
                temperatureF = Double.NaN;
                temperatureK = Double.NaN;

                return Double.NaN;
            }

            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC3;       // Write mask (I2C read)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    // Period 0x10 selects one single-shot command and every other value selects
                    // the other. Only periods of 0x11 and above get the 200 ms wait before
                    // reading.
                    if (MeasurementPeriod == 0x10)
                    {
                        buffer[3] = 0x2C;
                        buffer[4] = 0x1B;

                    }
                    else
                    {
                        buffer[3] = 0x24;
                        buffer[4] = 0x1D;
                    }

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Without this wait, the read can come before the longer measurement is
                    // finished.
                    if (MeasurementPeriod >= 0x11)
                    {
                        Thread.Sleep(200);
                    }

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // IOW read
                    buffer[1] = 0x06;       // 2 bytes read back from EEx
                    buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Temperature comes from bytes 2..3 and humidity from bytes 5..6 of the same
                    // response. The signed/unsigned and HTE301 rules match GetTemperature and
                    // GetHumidity.
                    int highbyte = buffer[2] << 8;
                    int lowbyte = buffer[3] & 0xFC;
                    bool check = highbyte + lowbyte > 32768;

                    double ret = Double.NaN;
                    if (check)
                    {
                        ret = -(65536 - ((buffer[2] << 8) + (buffer[3] & 0xFC))) / 100.0;
                    }
                    else
                    {
                        ret = ((buffer[2] << 8) + (buffer[3] & 0xFC)) / 100.0;
                    }

                    if ((device.TypeForDisplay == "HTE301") || (device.TypeForDisplay == "TEE301"))
                    {
                        ret *= 100.0;
                        ret = -45.0 + 175.0 * (ret / (Math.Pow(2.0, 16.0) - 1.0));
                    }

                    temperatureF = ret * 1.8 + 32.0;
                    temperatureK = ret + 273.15;

                    temperatureDegC = ret;

                    double retH = ((buffer[5] << 8) + (buffer[6] & 0xFC)) / 100.0;
                    if (device.TypeForDisplay == "HTE301")
                    {
                        retH *= 100.0;
                        retH = 100.0 * (retH / (Math.Pow(2.0, 16.0) - 1.0));
                    }

                    if (_getRawValueRH)
                    {
                        retH = (buffer[5] * 256) + (buffer[6] & 0xFC);
                    }
                    return retH;
                }
            }
            catch
            {
                device.IsAlive = false;
            }

            temperatureDegC = Double.NaN;
            temperatureF = Double.NaN;
            temperatureK = Double.NaN;

            return Double.NaN;
        }

        public bool HTE501TurnHeaterOn(EEHxDevice device, int HeaterCurrentindex)
        {
            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                return false;
            }

            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0x84;       // Write mask (I2C write)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // Heater commando high byte
                    buffer[4] = 0xA7;       // Heater commando low byte
                    buffer[5] = 0x08;       // Write 2 bytes
                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // Everything is done via IOs
                    buffer[1] = 0x02;       // write 2 byte
                    buffer[2] = (byte)(device.Address * 2 + 1);     // chip address 

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC6;       // Write mask (I2C write)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // Heater commando high byte
                    buffer[4] = 0xA7;       // Heater commando low byte
                    buffer[5] = 0x08;       // Write 2 bytes
                    // Heater setting byte = index * 8 + 6. Example: index 2 gives 0x16. Indices
                    // above 31 overflow the byte.
                    buffer[6] = (byte)((HeaterCurrentindex << 3) + 6);
                    buffer[7] = (byte)(calcCRC8OneWireFF(new byte[] { 0x08,
                                                                      (byte)((HeaterCurrentindex << 3) + 6) },
                                                                      0, 2));
                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // A reply byte of 0x07 is reported as failure to switch the heater on.
                    // HTE501TurnHeaterOff treats the same value as success.
                    if (buffer[2] == 0x07)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch
            {
                device.IsAlive = false;
            }
            return false;
        }

        public bool HTE501TurnHeaterOff(EEHxDevice device)
        {
            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                return false;
            }

            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC6;       // Write mask (I2C write)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // Heater commando high byte
                    buffer[4] = 0xA7;       // Heater commando low byte
                    buffer[5] = 0x08;       // Write 1 bytes
                    buffer[6] = 0x07;       // Heater command off
                    buffer[7] = (byte)calcCRC8OneWireFF(new byte[] { 0x08, 0x07 }, 0, 2);

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0x84;       // Write mask (I2C write)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // Heater commando high byte
                    buffer[4] = 0xA7;       // Heater commando low byte
                    buffer[5] = 0x08;      // Write 1 bytes

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Control status from host
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // IOW write
                    buffer[1] = 0x01;       // 1 byte read back from EEx
                    buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Success requires the byte read back after the off write to equal 0x07, which
                    // is the value just written as the heater setting.
                    if (buffer[2] == 7) // off ready
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                device.IsAlive = false;
            }
            return false;
        }

        public byte HTE501GetHeaterStatus(EEHxDevice device)
        {
            if (!IsOpen || (device == null))
            {
                if (device != null) device.IsAlive = false;
                return 0;
            }

            try
            {
                // Use IOW USB Interface if possible
                if (IOW_Handle != IntPtr.Zero)
                {
                    byte[] buffer;
                    uint size, write, read;
                    if (IOW_Pid == 0x1504) // IOW28
                    {
                        buffer = new byte[64];
                        size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                        write = 2;        // ReportId
                    }
                    else  // IOW40,24,56
                    {
                        buffer = new byte[8];
                        size = 8;
                        write = 1;
                    }
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0x84;       // Write mask (I2C write)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // Heater commando high byte
                    buffer[4] = 0xA7;       // Heater commando low byte
                    buffer[5] = 0x08;       // Write 1 bytes
                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Control status from host
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // IOW write
                    buffer[1] = 0x01;       // 3 bytes read back from EEx
                    buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Returns the raw configuration byte; 0 is also the return value for every
                    // failure.
                    return buffer[2];
                }
            }
            catch
            {
                device.IsAlive = false;
            }
            return 0;
        }

        public byte GetSensorResolution(EEHxDevice device, string resolutiontype = "T")
        {
            // Only EE895 sensors available
            if (!IsOpen || (device == null) || (device.Type == EEHxType.EE895))
            {
                return 0xFF;
            }

            try
            {
                byte[] buffer;
                uint size, write, read;
                if (IOW_Pid == 0x1504) // IOW28
                {
                    buffer = new byte[64];
                    size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                    write = 2;        // ReportId
                }
                else  // IOW40,24,56
                {
                    buffer = new byte[8];
                    size = 8;
                    write = 1;
                }

                byte retVal;
                if (device.Type == EEHxType.HTE501)
                {
                    int cmdLenght = 0xF;
                    int mask;
                    if (resolutiontype == "T")
                    {
                        mask = 0x07;
                    }
                    else if (resolutiontype == "H")
                    {
                        mask = 0x38;
                    }
                    else throw new Exception("Comm error");     // wrong or unknonw type resolution 

                    /// Read
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0x84;       // Write mask (I2C we write 4 bytes)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // High byte commando PRODUCT_ID
                    buffer[4] = 0xA7;       // Low byte commando PRODUCT_ID
                    buffer[5] = (byte)cmdLenght;   // 15 (00x4f) MEAS CONF

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Control status from host
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // Read data from EEx
                    buffer[1] = 0x01;       // 1 bytes back from EEx
                    buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // For the HTE501, bits 0..2 of the measurement configuration byte hold
                    // temperature resolution and bits 3..5 hold humidity resolution. H is shifted
                    // down so both come back as 0..7.
                    retVal = (byte)(mask & buffer[2]);
                    if (resolutiontype == "H")
                    {
                        retVal = (byte)(retVal >> 3);
                    }
                }
                else
                {
                    /// Read
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC2;       // Write mask (I2C only read)
                    buffer[2] = 0x80;       // Chip address w
                    buffer[3] = 0xE7;       // Control status from host
                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Control status from host
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // Read data from EEx
                    buffer[1] = 0x01;       // 1 bytes back from EEx
                    buffer[2] = 0x81;       // Read addr
                    buffer[3] = 0x00;       // EEx break detection off

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // A NACK gives 0xFF without clearing IsAlive.
                    if ((0x80 == (buffer[1] & 0x80)))   // Check NACK flag to see if something failed
                    {
                        return 0xFF;
                    }

                    // This reverses the packing in SetSensorResolution: bit 7 moves to bit 1 and
                    // bit 0 stays. Example: register 0x80 gives 0x80 | 0x02 = 0x82, and & 0x03
                    // leaves 2.
                    retVal = buffer[2];
                    retVal = (byte)(retVal & 0x81);
                    retVal = (byte)((retVal >> 6) | retVal);
                    retVal = (byte)(retVal & 0x03);
                }
                return retVal;
            }
            catch
            {
                device.IsAlive = false;
            }

            return 0xFF;
        }

        public byte SetSensorResolution(EEHxDevice device, byte pVal, string resolutiontype = "T")
        {
            if (!IsOpen || (device == null) || (device.Type == EEHxType.EE895))
            {
                return 0xFF;
            }

            // The resolution code puts pVal bit 0 into bit 0 and pVal bit 1 into bit 7. pVal 1
            // gives 0x41 & 0x81 = 0x01; pVal 2 gives 0x82 & 0x81 = 0x80; pVal 3 gives 0xC3 & 0x81
            // = 0x81. Only values 0..3 map to distinct codes.
            byte ret = (byte)((pVal << 6) | pVal);
            ret = (byte)(ret & 0x81);
            try
            {
                byte[] buffer;
                uint size, write, read;
                if (IOW_Pid == 0x1504) // IOW28
                {
                    buffer = new byte[64];
                    size = 64;        // Packetsize (8 Byte x 8 Bytes + ReportId)
                    write = 2;        // ReportId
                }
                else  // IOW40,24,56
                {
                    buffer = new byte[8];
                    size = 8;
                    write = 1;
                }
                if (device.Type == EEHxType.HTE501)
                {
                    int mask;
                    // The mask keeps every bit outside the field being written: 0xC7 clears bits
                    // 3..5 for H, and 0xF8 clears bits 0..2 for T. The new value is ORed into the
                    // byte read back from the sensor, so the other field survives.
                    if (resolutiontype == "H")
                    {
                        mask = 0xC7;
                        ret = (byte)(pVal << 3);
                    }
                    else if (resolutiontype == "T")
                    {
                        mask = 0xF8;
                        ret = pVal;
                    }

                    else throw new Exception("Comm error");     // wrong or unknonw type resolution 


                    /// Read high byte (if ver.2 works, if v.1 may return non-zero!)

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0x84;       // Write mask (I2C we write four bytes)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // High byte commando PRODUCT_ID
                    buffer[4] = 0xA7;       // Low byte commando PRODUCT_ID
                    buffer[5] = 0x0F;   // MEAS CONF (15)

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // IOW write
                    buffer[1] = 0x01;       // 1 byte read back from EEx
                    buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    // Read-modify-write: the current configuration byte must be read before the
                    // write below, or the other resolution field would be overwritten.
                    mask = mask & buffer[2];

                    ret = (byte)(mask | ret);

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC6;       // Write mask (I2C read)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // High byte commando PRODUCT_ID
                    buffer[4] = 0xA7;       // Low byte commando PRODUCT_ID
                    buffer[5] = 0x0F;       // MEAS CONF (15)
                    buffer[6] = ret;
                    // Every data write to the HTE501 carries a CRC over the length/register byte
                    // and the data byte(s), computed with calcCRC8OneWireFF. A changed payload
                    // needs a recomputed CRC.
                    buffer[7] = (byte)(calcCRC8OneWireFF(new byte[] { 0x0F, ret }, 0, 2));

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0x84;       // Write mask (I2C read)
                    buffer[2] = (byte)(device.Address * 2);       // Chip address HTE501 in write mode
                    buffer[3] = 0x72;       // High byte commando PRODUCT_ID
                    buffer[4] = 0xA7;       // Low byte commando PRODUCT_ID
                    buffer[5] = 0x0F;       // MEAS CONF (15)

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // IOW write
                    buffer[1] = 0x01;       // 1 byte read back from EEx
                    buffer[2] = (byte)(device.Address * 2 + 1);   // Odd address means: read

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                }
                else
                {
                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC2;       // Write mask (I2C only read)
                    buffer[2] = 0x80;       // Chip address w
                    buffer[3] = 0xE7;       // Control status from host

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 3;          // Read data from EEx
                    buffer[1] = 0x01;       // 1 bytes back from EEx
                    buffer[2] = 0x81;       // Read addr
                    buffer[3] = 0x00;       // EEx break detection off

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");

                    if ((0x80 == (buffer[1] & 0x80)))   // Check NACK flag to see if something failed
                    {
                        return 0xFF;
                    }

                    byte RHResolution = buffer[2];  // get humidity resolution
                    // Bits 1..6 of the user register are kept (mask 0x7E), so only the two
                    // resolution bits 0 and 7 are replaced by ret.
                    RHResolution = (byte)(RHResolution & 0x7E);
                    RHResolution = (byte)(RHResolution | ret);

                    Array.Clear(buffer, 0, buffer.Length);
                    buffer[0] = 2;          // Everything is done via IOs
                    buffer[1] = 0xC3;       // Write mask (I2C read)
                    buffer[2] = 0x80;       // Chip address w
                    buffer[3] = 0xE6;       // Control status from host
                    buffer[4] = RHResolution;

                    // Write command
                    read = IowKitFunctions.IowKitWrite(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                    read = IowKitFunctions.IowKitRead(IOW_Handle, write, buffer, size);
                    if (size != read)
                        throw new Exception("Comm error");
                }

                // Returns the requested pVal, not a value read back. The read that follows the
                // write is not compared.
                return pVal;
            }
            catch
            {
                device.IsAlive = false;
            }

            return 0xFF;
        }

        public int GetSensorSamplingRate(EEHxDevice device)
        {
            // Only EE895 sensors available
            if (!IsOpen || (device == null) || (device.Type != EEHxType.EE895))
            {
                if ((device != null) && (device.Type == EEHxType.EE895)) device.IsAlive = false;
                return 0;
            }

            try
            {
                ushort[] results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 5200, 1);
                // Register 5200 is in tenths of a second; integer truncation drops fractions (155
                // gives 15).
                return (int)(results[0] / 10.0f);
            }
            catch
            {
                device.IsAlive = false;
            }

            return 0;
        }

        public bool SetSensorSamplingRate(EEHxDevice device, int samplingRateSec)
        {
            // Only EE895 sensors available
            if (!IsOpen || (device == null) || (device.Type != EEHxType.EE895))
            {
                if ((device != null) && (device.Type == EEHxType.EE895)) device.IsAlive = false;
                return false;
            }

            try
            {
                // Seconds are stored as tenths. Example: 15 s is written as 150. Values above 6553
                // s wrap in the ushort cast.
                ushort regSampl = (ushort)(samplingRateSec * 10);
                _modbusSerial.WriteSingleRegister(_EE895ModbusAddr, 5200, regSampl);

                return true;
            }
            catch
            {
                device.IsAlive = false;
            }

            return false;
        }

        public int GetSensorFilterCoeff(EEHxDevice device)
        {
            // Only EE895 sensors available
            if (!IsOpen || (device == null) || (device.Type != EEHxType.EE895))
            {
                if ((device != null) && (device.Type == EEHxType.EE895)) device.IsAlive = false;
                return 0;
            }

            try
            {
                ushort[] results = _modbusSerial.ReadHoldingRegisters(_EE895ModbusAddr, 5201, 1);
                return results[0];
            }
            catch
            {
                device.IsAlive = false;
            }

            return 0;
        }

        public bool SetSensorFilterCoeff(EEHxDevice device, int filterCoeff)
        {
            // Only EE895 sensors available
            if (!IsOpen || (device == null) || (device.Type != EEHxType.EE895))
            {
                if ((device != null) && (device.Type == EEHxType.EE895)) device.IsAlive = false;
                return false;
            }

            try
            {
                // The value is cast to ushort unchanged, so out-of-range values wrap.
                _modbusSerial.WriteSingleRegister(_EE895ModbusAddr, 5201, (ushort)filterCoeff);

                return true;
            }
            catch
            {
                device.IsAlive = false;
            }

            return false;
        }

        /// <summary>
        /// Activates the I2C communication mode
        /// </summary>
        private void ActivateI2CMode(bool disablePullUps = false)
        {
            // Mode switching always starts from a deactivated state, so repeated calls do not
            // stack.
            DeactivateI2CMode();

            try
            {
                byte[] buffer = new byte[64];
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 1;
                buffer[1] = 0x01;
                if (disablePullUps)
                {
                    buffer[2] = 0x80;
                }
                else
                {
                    buffer[2] = 0x00;
                }
                buffer[3] = 0x00;

                // On the 28 variant byte 2 is forced to 0, so the pull-up argument has no effect
                // there.
                if (IOW_Pid == 0x1504) // IOW28
                {
                    buffer[2] = 0x00;
                    IowKitFunctions.IowKitWrite(IOW_Handle, 2, buffer, 64);
                }
                else
                {
                    IowKitFunctions.IowKitWrite(IOW_Handle, 1, buffer, 8);
                }
            }
            catch
            {
                /// Device was unplugged?
            }

            // Set even when the write threw, so DeactivateI2CMode still runs later.
            IOW_I2C_Enabled = true;
        }

        /// <summary>
        /// Deactivates the I2C communication mode
        /// </summary>
        private void DeactivateI2CMode()
        {
            if (!IOW_I2C_Enabled)
            {
                return;
            }
            try
            {
                byte[] buffer = new byte[64];
                Array.Clear(buffer, 0, buffer.Length);
                buffer[0] = 1;
                buffer[1] = 0x00;
                // The disable report goes the way ActivateI2CMode sent the enable report.
                if (IOW_Pid == 0x1504) // IOW28
                {
                    IowKitFunctions.IowKitWrite(IOW_Handle, 2, buffer, 64);
                }
                else
                {
                    IowKitFunctions.IowKitWrite(IOW_Handle, 1, buffer, 8);
                }
            }
            catch
            {
            }
            IOW_I2C_Enabled = false;
        }

        /// <summary>
        /// Toggle interface between UART and I2C if possible
        /// </summary>
        public void ToggleEE895Interface(out bool isI2c)
        {
            isI2c = false;
            try
            {
                // Measurement mode is set before the switch and is set again by the Open that
                // follows.
                MCP2221Helper.SetMeasMode(true, _modbusSerial);
                if ((MCP2221Helper.GetMode(_EE895I2cHandle)) == ISELMode.UART)
                {
                    // Toggle to I2C

                    logger.Trace("Current mode is UART, switching to I2C");

                    // The port name and parity are saved before ClosePort drops _serialPort, so
                    // the Open after the switch can reuse them.
                    _lastUsedPort = _serialPort?.PortName;
                    _lastUsedParity = _serialPort?.Parity ?? Parity.Even;

                    ClosePort();

                    MCP2221Helper.SwitchMode(_EE895I2cHandle, ISELMode.I2C);

                    Open(_lastUsedPort, out var portInUse, out isI2c);
                }
                else
                {
                    // Toggle to UART

                    logger.Trace("Current mode is I2C, switching to UART");

                    /// Required to close _modbusSerial as well!
                    if (_modbusSerial != null)
                    {
                        _modbusSerial.Dispose();
                        _modbusSerial = null;
                    }
                    // The handle is cleared before SwitchMode, so the switch to UART is made with
                    // IntPtr.Zero.
                    _EE895I2cHandle = IntPtr.Zero;

                    MCP2221Helper.SwitchMode(_EE895I2cHandle, ISELMode.UART);

                    /// Re-open and switch back to Modbus needs several seconds
                    int retry = 0;
                    // The do/while runs Open up to 4 times (retry 0..3) with 500 ms pauses. It
                    // stops as soon as a serial port is open; otherwise it simply ends.
                    do
                    {
                        Open(_lastUsedPort, out bool portInUse, out isI2c);
                        if ((_serialPort != null) && (_serialPort.IsOpen))
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    } while (retry++ < 3);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception during interface toggle: " + ex.Message);
                if (_modbusSerial != null)
                {
                    _modbusSerial.Dispose();
                    _modbusSerial = null;
                    _EE895I2cHandle = IntPtr.Zero;
                }
            }
        }
        #region Static functions

        /// <summary>
        /// Calculates checksum for 8-bit OneWire-like checksum for FF
        /// </summary>
        /// <param name="buffer">Data buffer</param>
        /// <param name="from">Start index</param>
        /// <param name="to">End index</param>
        /// <returns>Resulting checksum</returns>
        public static int calcCRC8OneWireFF(byte[] buffer, int from = 0, int to = 0)
        {
            // CRC-8 with polynomial 0x31, start value 0xFF, MSB first, no final XOR. 'to' is an
            // exclusive end index, so the default to = 0 processes nothing and returns 0xFF;
            // callers must pass the length.
            int crc = 0xFF;
            for (int i = from; i < to; i++)
            {
                int b = buffer[i];
                for (byte j = 0; j < 8; j++)
                {
                    if ((((crc ^ b) & 0x80)) != 0)
                        crc = (((crc << 1) ^ 0x31) & 0xFF);
                    else
                        crc = (((crc << 1) & 0xFF));

                    // Shifting b left brings the next data bit into bit 7 for the XOR test above.
                    // Bits moved past bit 7 do not matter, because only bit 7 is tested.
                    b <<= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Generic function to download data from internet
        /// </summary>
        /// <param name="address">The website URL</param>
        /// <returns>Result as string</returns>
        public static string DownloadJson(string address)
        {
            using (var client = new TimedWebClient())
            {
                // The timeout is short, so a base station that does not answer makes the callers
                // return null (or an empty result) quickly.
                client.Timeout = 500;
                return client.DownloadString(address);
            }
        }
        #endregion
    }
}
