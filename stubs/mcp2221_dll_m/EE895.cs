/*
 * Part of the stand-in for the MCP2221 evaluation kit (a device): the EE895 sensor behind the
 * bridge. Over the UART it answers the DIAS request and, once switched to Modbus, Modbus RTU
 * functions 3 and 6 at slave 95; over I2C at 0x5F it answers the same Modbus frames without their
 * address byte. Which of the two it listens on is read from the bridge's GPIO 1 when it powers up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace mcp2221_dll_m
{
    internal static class EE895
    {
        private const byte ModbusAddress = 95;
        private const byte I2cAddress = 0x5F;
        private const byte ModbusProtocol = 0xB5;
        private const byte PowerUpProtocol = 0xB1;
        /// <summary>
        /// A DIAS request with this protocol byte asks for the status and changes nothing.
        /// </summary>
        private const byte QueryProtocol = 0xAF;
        private const int DiasRequestLength = 17;
        private const int DiasReplyLength = 20;
        private const int ModbusRequestLength = 8;

        private static readonly object _lock = new object();
        private static FileStream _uart;
        private static bool _powered = true;
        private static bool _i2cSelected;
        private static byte _protocol = PowerUpProtocol;
        private static byte[] _i2cReply = new byte[0];
        private static readonly ushort[] _writable = { 5200, 5201, 0x1F8 };
        private static readonly Dictionary<ushort, ushort> _registers = CreateRegisters();

        private static Dictionary<ushort, ushort> CreateRegisters()
        {
            var registers = new Dictionary<ushort, ushort>();
            PutText(registers, 0, "2150000123");        // serial number, registers 0..7
            registers[8] = 0x0105;                        // firmware V1.05
            PutText(registers, 9, "EE895");               // model, registers 9..16
            const float celsius = 23.45f, mbar = 1013.25f;
            PutFloat(registers, 1002, celsius);
            PutFloat(registers, 1004, celsius * 1.8f + 32f);
            PutFloat(registers, 1008, celsius + 273.15f);
            PutFloat(registers, 1060, 612f);               // CO2 mean
            PutFloat(registers, 1062, 618f);               // CO2 raw
            PutFloat(registers, 1200, mbar);
            PutFloat(registers, 1202, mbar * 0.0145038f);  // psi
            registers[5200] = 150;                         // measuring interval, tenths of a second
            registers[5201] = 4;                           // filter coefficient
            registers[0x1F8] = 0;                          // measurement mode, bit 0 single shot
            registers[0x1F9] = 0x03;                       // measurement ready bits
            return registers;
        }

        /// <summary>
        /// Eight registers of text, two characters each with the first in the high byte, padded with NUL.
        /// </summary>
        private static void PutText(Dictionary<ushort, ushort> registers, ushort first, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text.PadRight(16, '\0'));
            for (int i = 0; i < 8; i++) registers[(ushort)(first + i)] = (ushort)(bytes[2 * i] << 8 | bytes[2 * i + 1]);
        }

        /// <summary>
        /// A float in two registers, the low half first.
        /// </summary>
        private static void PutFloat(Dictionary<ushort, ushort> registers, ushort first, float value)
        {
            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            registers[first] = (ushort)bits;
            registers[(ushort)(first + 1)] = (ushort)(bits >> 16);
        }

        /// <summary>
        /// True while MCP2221_KIT_UART names the kit's pty; the first call connects the UART to it.
        /// </summary>
        public static bool PluggedIn()
        {
            string path = Environment.GetEnvironmentVariable("MCP2221_KIT_UART");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            lock (_lock)
            {
                if (_uart == null)
                {
                    _uart = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                    new Thread(ServeUart) { IsBackground = true, Name = "EE895 UART" }.Start();
                }
            }
            return true;
        }

        /// <summary>
        /// Switching the power on restarts the sensor on the interface that ISEL selects, in its
        /// power-up protocol.
        /// </summary>
        public static void Supply(bool powered, bool i2cSelected)
        {
            lock (_lock)
            {
                if (powered && !_powered)
                {
                    _i2cSelected = i2cSelected;
                    _protocol = PowerUpProtocol;
                }
                _powered = powered;
            }
        }

        public static bool I2cWrite(byte address, byte[] data)
        {
            lock (_lock)
            {
                if (!_powered || !_i2cSelected || address != I2cAddress) return false;
                byte[] reply = Modbus(new[] { ModbusAddress }.Concat(data).ToArray());
                _i2cReply = reply == null ? new byte[0] : reply.Skip(1).ToArray();
                return true;
            }
        }

        /// <summary>
        /// Gives the reply to the last request without its address byte; bytes past it read 0xFF.
        /// </summary>
        public static bool I2cRead(byte address, byte[] data, int count)
        {
            lock (_lock)
            {
                if (!_powered || !_i2cSelected || address != I2cAddress) return false;
                for (int i = 0; i < count; i++) data[i] = i < _i2cReply.Length ? _i2cReply[i] : (byte)0xFF;
                return true;
            }
        }

        private static void ServeUart()
        {
            var pending = new List<byte>();
            byte[] buffer = new byte[64];
            while (true)
            {
                int n;
                try
                {
                    n = _uart.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    // The pty pair is gone: the kit is unplugged until PluggedIn connects again.
                    lock (_lock)
                    {
                        _uart.Dispose();
                        _uart = null;
                    }
                    return;
                }
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                lock (_lock)
                {
                    if (!_powered || _i2cSelected) continue;
                    pending.AddRange(buffer.Take(n));
                    while (pending.Count > 0)
                    {
                        int length = pending[0] == 0x00 ? DiasRequestLength : pending[0] == ModbusAddress ? ModbusRequestLength : 1;
                        if (pending.Count < length) break;
                        byte[] request = pending.Take(length).ToArray();
                        pending.RemoveRange(0, length);
                        byte[] reply = length == DiasRequestLength ? Dias(request)
                                     : length == ModbusRequestLength && _protocol == ModbusProtocol ? Modbus(request)
                                     : null;
                        if (reply != null)
                        {
                            _uart.Write(reply, 0, reply.Length);
                            _uart.Flush();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Answers a DIAS request with the model and the protocol now active; byte 11 of the
        /// request names the protocol to switch to.
        /// </summary>
        private static byte[] Dias(byte[] request)
        {
            if (request[1] != 0x00 || request[2] != 0x52) return null;
            if (request[11] != QueryProtocol) _protocol = request[11];
            byte[] reply = new byte[DiasReplyLength];
            reply[2] = 0x52;
            reply[4] = 0x06;
            Encoding.ASCII.GetBytes("EE895").CopyTo(reply, 5);
            reply[15] = _protocol;
            return reply;
        }

        /// <summary>
        /// Answers a Modbus RTU request (address, function, two words, CRC); null for a frame
        /// that is not for this sensor or fails its CRC.
        /// </summary>
        private static byte[] Modbus(byte[] frame)
        {
            if (frame.Length != ModbusRequestLength || frame[0] != ModbusAddress) return null;
            if (!AppendCrc(frame.Take(6).ToArray()).SequenceEqual(frame)) return null;
            byte function = frame[1];
            ushort first = (ushort)(frame[2] << 8 | frame[3]);
            ushort second = (ushort)(frame[4] << 8 | frame[5]);
            if (function == 3)
            {
                var addresses = Enumerable.Range(first, second).Select(a => (ushort)a).ToArray();
                if (second == 0 || second > 125 || !addresses.All(_registers.ContainsKey)) return Exception(function, 2);
                var reply = new List<byte> { ModbusAddress, function, (byte)(2 * second) };
                foreach (ushort a in addresses) reply.AddRange(new[] { (byte)(_registers[a] >> 8), (byte)_registers[a] });
                return AppendCrc(reply.ToArray());
            }
            if (function == 6)
            {
                if (!_writable.Contains(first)) return Exception(function, 2);
                _registers[first] = second;
                return frame;
            }
            return Exception(function, 1);
        }

        private static byte[] Exception(byte function, byte code)
        {
            return AppendCrc(new[] { ModbusAddress, (byte)(function | 0x80), code });
        }

        /// <summary>
        /// Appends the Modbus CRC-16 (polynomial 0xA001, start 0xFFFF), low byte first.
        /// </summary>
        private static byte[] AppendCrc(byte[] frame)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in frame)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }
    }
}
