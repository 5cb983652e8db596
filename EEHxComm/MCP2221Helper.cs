/*
 * Controls an MCP2221 bridge and the sensor behind it. GetMode reads the function setting of GPIO
 * entry 1 and casts it to ISELMode, and SwitchMode rewrites that setting through a timed sequence
 * of three writes on entries 1 and 2. Both use a valid handle from the caller and leave it open;
 * otherwise they open device index 0 by vendor ID 0x4D8 and product ID 0xDD and close it in
 * finally. SetMeasMode works over an existing Modbus master on registers 0x1F8 and 0x1F9 of slave
 * 0x5F.
 */
using System;
using System.Linq;
using IOWarrior;

namespace EEHxComm
{
    internal static class MCP2221Helper
    {
        private const byte _modbusAddr = 0x5F;
        public static bool InvalidHandle(IntPtr handle)
        {
            // A negative value from the open call is treated as an error result, not as a handle.
            return handle == IntPtr.Zero || handle.ToInt32() < 0;
        }
        public static ISELMode GetMode(IntPtr openHandle)
        {
            IntPtr handle = openHandle;
            try
            {
                if (InvalidHandle(openHandle)) handle = mcp2221_dll_m.MCP2221.M_Mcp2221_OpenByIndex(0x4D8, 0xDD, 0);
                // With no device reachable, the method reports UART instead of throwing.
                if (InvalidHandle(handle)) return ISELMode.UART;

                byte[] gpioDir = Enumerable.Repeat((byte)0xff, 4).ToArray();
                byte[] gpioValue = Enumerable.Repeat((byte)0xff, 4).ToArray();
                byte[] gpioFunc = Enumerable.Repeat((byte)0xff, 4).ToArray();

                // UART is also returned when the settings cannot be read.
                if (mcp2221_dll_m.MCP2221.M_Mcp2221_GetGpioSettings(handle, 0x01, gpioDir, gpioValue, gpioFunc) != 0) return ISELMode.UART;
                return (ISELMode)gpioFunc[1];
            }
            finally
            {
                if (InvalidHandle(openHandle)) mcp2221_dll_m.MCP2221.M_Mcp2221_Close(handle);
            }
        }

        public static void SwitchMode(IntPtr openHandle, ISELMode mode)
        {
            IntPtr handle = openHandle;
            try
            {
                if (InvalidHandle(openHandle)) handle = mcp2221_dll_m.MCP2221.M_Mcp2221_OpenByIndex(0x4D8, 0xDD, 0);

                byte[] gpioDir = new byte[4];
                byte[] gpioValue = new byte[4];
                byte[] gpioFunc = new byte[4];
                mcp2221_dll_m.MCP2221.M_Mcp2221_GetGpioSettings(handle, 0x01, gpioDir, gpioValue, gpioFunc);

                // Writes happen only when entry 1 differs from the requested mode, and each write
                // changes exactly one entry away from 0xff. First entry 2 is set to 0; after 100
                // ms entry 1 gets the mode; after another 100 ms entry 2 is set to 1, followed by
                // a 1 s pause before returning.
                if (gpioFunc[1] != (byte)mode)
                {
                    gpioDir = Enumerable.Repeat((byte)0xff, 4).ToArray();
                    gpioValue = Enumerable.Repeat((byte)0xff, 4).ToArray();
                    gpioFunc = Enumerable.Repeat((byte)0xff, 4).ToArray();

                    gpioFunc[2] = 0x00;
                    mcp2221_dll_m.MCP2221.M_Mcp2221_SetGpioSettings(handle, 0x01, gpioDir, gpioValue, gpioFunc);
                    
                    gpioFunc[2] = 0xff;
                    System.Threading.Thread.Sleep(100);
                    gpioFunc[1] = (byte)mode;
                    mcp2221_dll_m.MCP2221.M_Mcp2221_SetGpioSettings(handle, 0x01, gpioDir, gpioValue, gpioFunc);

                    gpioFunc[1] = 0xff;
                    System.Threading.Thread.Sleep(100);
                    gpioFunc[2] = 0x01;
                    mcp2221_dll_m.MCP2221.M_Mcp2221_SetGpioSettings(handle, 0x01, gpioDir, gpioValue, gpioFunc);
                    System.Threading.Thread.Sleep(1000);
                }

            }
            finally
            {
                if (InvalidHandle(openHandle)) mcp2221_dll_m.MCP2221.M_Mcp2221_Close(handle);
            }
        }

        public static void SetMeasMode(bool singleShot, Modbus.Device.IModbusSerialMaster modbus)
        {
            // Bit 0 of register 0x1F8 is read as the current mode, with a set bit meaning single
            // shot.
            ushort[] tx = modbus.ReadHoldingRegisters(_modbusAddr, 0x1F8, 1);

            if ((byte)(tx[0] & 0x01) == 0x00 && singleShot)
            {
                modbus.WriteSingleRegister(_modbusAddr, 0x1F8, 0x01);
                // Polls register 0x1F9 every 500 ms until both low bits are set; for example, 0x02
                // & 0x03 = 0x02 keeps polling, while 0x07 & 0x03 = 0x03 stops.
                do
                {
                    tx = modbus.ReadHoldingRegisters(_modbusAddr, 0x1F9, 1);
                    System.Threading.Thread.Sleep(500);
                } while ((byte)(tx[0] & 0x03) != 0x03);
            }
            else if ((byte)(tx[0] & 0x01) == 0x01 && !singleShot)
            {
                // This runs only when bit 0 is set and continuous mode is requested; when the
                // register already matches the request, nothing is written.
                modbus.WriteSingleRegister(_modbusAddr, 0x1F8, 0x00);
            }
        }
    }
}
