/*
 * Lets a Modbus serial master exchange frames with a device at I2C address 0x5F through an MCP2221
 * bridge, by implementing the Modbus library's IStreamResource over the bridge's I2C calls. Write
 * drops the frame's first byte, the slave address, and sends the rest as one I2C write; it keeps
 * bytes 4 and 5 as a register-count hint. The next Read issues a single I2C read sized from that
 * hint. It puts the address back in front, returns part of the reply and queues the rest for the
 * Reads that follow, while DiscardInBuffer resets both the queue and the hint so the next Read
 * goes to the bus again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modbus.IO;

namespace EEHxComm
{
    internal class EE895_I2cStream : IStreamResource
    {
        private const byte _i2cAddress = 0x5F;
        private int _NrOfRegHint = 0;
        IntPtr _deviceHandle = IntPtr.Zero;
        Queue<byte> _i2cRxQueue = new Queue<byte>();
        public int ReadTimeout { get; set; } = System.Threading.Timeout.Infinite;
        public int WriteTimeout { get; set; } = System.Threading.Timeout.Infinite;
        public EE895_I2cStream(IntPtr deviceHandle)
        {
            if (deviceHandle == IntPtr.Zero) throw new Exception("Invalid MCP2221 device handle");
            _deviceHandle = deviceHandle;
        }
        public int InfiniteTimeout { get { return System.Threading.Timeout.Infinite; } }
        public void DiscardInBuffer()
        {
            _i2cRxQueue.Clear();
            _NrOfRegHint = 0;
        }
        public int Read(byte[] buffer, int offset, int count)
        {
            if (_i2cRxQueue.Count == 0)
            {
                // Four bytes cover the function code, byte count and two CRC bytes of a read
                // reply. For example, a hint of 3 registers with count 3 gives 4 + max(3, 6) = 10
                // bytes, the whole reply less the address.
                byte[] rx = new byte[4 + Math.Max(count, 2 * _NrOfRegHint)];
                int status = mcp2221_dll_m.MCP2221.M_Mcp2221_I2cReadRestart(_deviceHandle, (uint)rx.Length, (byte)(_i2cAddress << 1), 0x00, rx);
                // A failed read is raised as an IOException, as a serial port's read error would be.
                if (status != 0) throw new System.IO.IOException(string.Format("M_Mcp2221_I2cReadRestart failed with error code {0}", status));
                buffer[0] = _i2cAddress;
                Array.Copy(rx, 0, buffer, 1 + offset, count - 1);

                for (int i = (count - 1); i < rx.Length; i++) _i2cRxQueue.Enqueue(rx[i]);
                return count;
            }

            for (int i = 0; i < count; i++)
            {
                if (_i2cRxQueue.Count == 0) break;
                buffer[i] = _i2cRxQueue.Dequeue();
            }
            return count;
        }
        public void Write(byte[] buffer, int offset, int count)
        {
            byte[] tx = new byte[buffer.Length - 1];
            Array.Copy(buffer, 1, tx, 0, tx.Length);
            int status = mcp2221_dll_m.MCP2221.M_Mcp2221_I2cWrite(_deviceHandle, (uint)tx.Length, (byte)(_i2cAddress << 1), 0x00, tx);
            if (status != 0) throw new System.IO.IOException(string.Format("M_Mcp2221_I2cWrite failed with error code {0}", status));

            _NrOfRegHint = buffer[4] << 8 | buffer[5];
        }
        public void Dispose()
        {
            if (_deviceHandle != IntPtr.Zero) mcp2221_dll_m.MCP2221.M_Mcp2221_Close(_deviceHandle);
            // Zeroing the handle makes a second Dispose close nothing.
            _deviceHandle = IntPtr.Zero;
        }
    }
}
