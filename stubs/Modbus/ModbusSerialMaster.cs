/*
 * Stand-in for the outside Modbus library: a Modbus RTU master for functions 3 (read holding
 * registers) and 6 (write single register).
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Modbus.IO;

namespace Modbus.Device
{
    public interface IModbusSerialMaster : IDisposable
    {
        ModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    /// <summary>
    /// Thrown when the slave answers with an exception response.
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte code)
            : base(string.Format("Slave exception: function {0}, code {1}", function, code)) { }
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private readonly IStreamResource _stream;

        private ModbusSerialMaster(IStreamResource stream)
        {
            _stream = stream;
            Transport = new ModbusTransport(stream);
        }

        public ModbusTransport Transport { get; private set; }

        public static IModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new SerialPortAdapter(serialPort));
        }

        public static IModbusSerialMaster CreateRtu(IStreamResource streamResource)
        {
            return new ModbusSerialMaster(streamResource);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] data = Execute(slaveAddress, 3, startAddress, numberOfPoints);
            // data[0] is the byte count, followed by the registers high byte first.
            if (data[0] != 2 * numberOfPoints) throw new IOException("Unexpected byte count in response");
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++) registers[i] = (ushort)(data[1 + 2 * i] << 8 | data[2 + 2 * i]);
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            byte[] data = Execute(slaveAddress, 6, registerAddress, value);
            if ((data[0] << 8 | data[1]) != registerAddress || (data[2] << 8 | data[3]) != value)
                throw new IOException("Response does not echo the written register");
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// Sends the request and returns the response's bytes between function code and CRC,
        /// repeating the exchange up to Retries times when it fails for other reasons than an
        /// exception response.
        /// </summary>
        private byte[] Execute(byte slave, byte function, ushort first, ushort second)
        {
            byte[] request = AppendCrc(new byte[] { slave, function, (byte)(first >> 8), (byte)first, (byte)(second >> 8), (byte)second });
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    _stream.DiscardInBuffer();
                    _stream.Write(request, 0, request.Length);
                    return ReadResponse(slave, function);
                }
                catch (Exception ex) when (!(ex is SlaveException) && attempt < Transport.Retries)
                {
                }
            }
        }

        private byte[] ReadResponse(byte slave, byte function)
        {
            // Slave, function and two more bytes tell how long the rest of the frame is.
            byte[] start = ReadExactly(4);
            if (start[0] != slave) throw new IOException("Response from another slave");
            int rest;
            if (start[1] == (function | 0x80)) rest = 1;
            else if (start[1] != function) throw new IOException("Response to another function");
            else if (function == 3) rest = start[2] + 1;
            else rest = 4;
            byte[] frame = start.Concat(ReadExactly(rest)).ToArray();
            byte[] body = frame.Take(frame.Length - 2).ToArray();
            if (!AppendCrc(body).SequenceEqual(frame)) throw new IOException("CRC mismatch in response");
            if (start[1] != function) throw new SlaveException(function, start[2]);
            return body.Skip(2).ToArray();
        }

        /// <summary>
        /// Each part is read into a fresh buffer, starting at offset 0.
        /// </summary>
        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("No response");
                read += n;
            }
            return buffer;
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
