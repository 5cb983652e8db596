/*
 * Stand-in for the MCP2221 USB bridge's driver assembly (a device). No bridge is plugged in:
 * opening one gives an invalid handle and every other call reports an error.
 */
using System;

namespace mcp2221_dll_m
{
    public static class MCP2221
    {
        /// <summary>
        /// Error code for a call on a handle that names no open device.
        /// </summary>
        private const int InvalidHandleError = -3;

        public static IntPtr M_Mcp2221_OpenByIndex(uint vid, uint pid, uint index)
        {
            return new IntPtr(-1);
        }

        public static int M_Mcp2221_Close(IntPtr handle) { return InvalidHandleError; }

        public static int M_Mcp2221_GetGpioSettings(IntPtr handle, byte whichToGet, byte[] pinDirections, byte[] outputValues, byte[] pinFunctions) { return InvalidHandleError; }

        public static int M_Mcp2221_SetGpioSettings(IntPtr handle, byte whichToSet, byte[] pinDirections, byte[] outputValues, byte[] pinFunctions) { return InvalidHandleError; }

        public static int M_Mcp2221_SetSpeed(IntPtr handle, uint speed) { return InvalidHandleError; }

        public static int M_Mcp2221_SetAdvancedCommParams(IntPtr handle, byte timeout, byte maxRetries) { return InvalidHandleError; }

        public static int M_Mcp2221_I2cWrite(IntPtr handle, uint bytesToWrite, byte slaveAddress, byte use7bitAddress, byte[] data) { return InvalidHandleError; }

        public static int M_Mcp2221_I2cReadRestart(IntPtr handle, uint bytesToRead, byte slaveAddress, byte use7bitAddress, byte[] data) { return InvalidHandleError; }
    }
}
