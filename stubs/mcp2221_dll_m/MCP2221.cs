/*
 * Stand-in for the MCP2221 USB bridge's driver assembly (a device): the EE895 evaluation kit, an
 * MCP2221 bridge with one EE895 behind its I2C and its UART. The kit is plugged in while the
 * environment variable MCP2221_KIT_UART names the kit's end of a pty pair (made with socat); the
 * program uses the pair's other end as its serial port. Without it, no bridge is plugged in:
 * opening one gives an invalid handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace mcp2221_dll_m
{
    public static class MCP2221
    {
        private const int NoError = 0;
        private const int InvalidHandleError = -3;
        private const int I2cNackError = -4;
        private const ushort KitVid = 0x4D8;
        private const ushort KitPid = 0xDD;

        private static readonly object _lock = new object();
        private static readonly HashSet<long> _openHandles = new HashSet<long>();
        private static long _nextHandle = 1;

        /// <summary>
        /// GPIO 0..3. GPIO 1's function selects the sensor's interface (0 UART, 1 I2C), GPIO 2's
        /// switches its power (0 off, 1 on); they power up as UART, on.
        /// </summary>
        private static readonly byte[] _pinDirections = new byte[4];
        private static readonly byte[] _outputValues = new byte[4];
        private static readonly byte[] _pinFunctions = { 0x00, 0x00, 0x01, 0x00 };

        public static IntPtr M_Mcp2221_OpenByIndex(uint vid, uint pid, uint index)
        {
            lock (_lock)
            {
                if (vid != KitVid || pid != KitPid || index != 0 || !EE895.PluggedIn()) return new IntPtr(-1);
                _openHandles.Add(_nextHandle);
                return new IntPtr(_nextHandle++);
            }
        }

        public static int M_Mcp2221_Close(IntPtr handle)
        {
            lock (_lock)
            {
                return _openHandles.Remove(handle.ToInt64()) ? NoError : InvalidHandleError;
            }
        }

        /// <summary>
        /// Copies the direction, output value and function of each GPIO.
        /// </summary>
        public static int M_Mcp2221_GetGpioSettings(IntPtr handle, byte whichToGet, byte[] pinDirections, byte[] outputValues, byte[] pinFunctions)
        {
            lock (_lock)
            {
                if (!IsOpen(handle)) return InvalidHandleError;
                Array.Copy(_pinDirections, pinDirections, 4);
                Array.Copy(_outputValues, outputValues, 4);
                Array.Copy(_pinFunctions, pinFunctions, 4);
                return NoError;
            }
        }

        /// <summary>
        /// Sets each GPIO's direction, output value and function; 0xff leaves an entry unchanged.
        /// </summary>
        public static int M_Mcp2221_SetGpioSettings(IntPtr handle, byte whichToSet, byte[] pinDirections, byte[] outputValues, byte[] pinFunctions)
        {
            lock (_lock)
            {
                if (!IsOpen(handle)) return InvalidHandleError;
                for (int i = 0; i < 4; i++)
                {
                    if (pinDirections[i] != 0xff) _pinDirections[i] = pinDirections[i];
                    if (outputValues[i] != 0xff) _outputValues[i] = outputValues[i];
                    if (pinFunctions[i] != 0xff) _pinFunctions[i] = pinFunctions[i];
                }
                EE895.Supply(_pinFunctions[2] != 0x00, _pinFunctions[1] == 0x01);
                return NoError;
            }
        }

        public static int M_Mcp2221_SetSpeed(IntPtr handle, uint speed)
        {
            lock (_lock) return IsOpen(handle) ? NoError : InvalidHandleError;
        }

        public static int M_Mcp2221_SetAdvancedCommParams(IntPtr handle, byte timeout, byte maxRetries)
        {
            lock (_lock) return IsOpen(handle) ? NoError : InvalidHandleError;
        }

        public static int M_Mcp2221_I2cWrite(IntPtr handle, uint bytesToWrite, byte slaveAddress, byte use7bitAddress, byte[] data)
        {
            lock (_lock)
            {
                if (!IsOpen(handle)) return InvalidHandleError;
                return EE895.I2cWrite(SevenBit(slaveAddress, use7bitAddress), data.Take((int)bytesToWrite).ToArray()) ? NoError : I2cNackError;
            }
        }

        public static int M_Mcp2221_I2cReadRestart(IntPtr handle, uint bytesToRead, byte slaveAddress, byte use7bitAddress, byte[] data)
        {
            lock (_lock)
            {
                if (!IsOpen(handle)) return InvalidHandleError;
                return EE895.I2cRead(SevenBit(slaveAddress, use7bitAddress), data, (int)bytesToRead) ? NoError : I2cNackError;
            }
        }

        private static bool IsOpen(IntPtr handle)
        {
            return _openHandles.Contains(handle.ToInt64());
        }

        /// <summary>
        /// With use7bitAddress 0 the address is given in its 8-bit form, shifted left by one.
        /// </summary>
        private static byte SevenBit(byte slaveAddress, byte use7bitAddress)
        {
            return use7bitAddress != 0 ? slaveAddress : (byte)(slaveAddress >> 1);
        }
    }
}
