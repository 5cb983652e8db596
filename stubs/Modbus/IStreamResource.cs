/*
 * Stand-in for the outside Modbus library: the byte stream a Modbus master talks through, and its
 * adapter for a serial port.
 */
using System;
using System.IO.Ports;

namespace Modbus.IO
{
    public interface IStreamResource : IDisposable
    {
        int InfiniteTimeout { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    internal class SerialPortAdapter : IStreamResource
    {
        private readonly SerialPort _port;

        public SerialPortAdapter(SerialPort port)
        {
            _port = port;
        }

        public int InfiniteTimeout { get { return SerialPort.InfiniteTimeout; } }
        public int ReadTimeout { get { return _port.ReadTimeout; } set { _port.ReadTimeout = value; } }
        public int WriteTimeout { get { return _port.WriteTimeout; } set { _port.WriteTimeout = value; } }
        public void DiscardInBuffer() { _port.DiscardInBuffer(); }
        public int Read(byte[] buffer, int offset, int count) { return _port.Read(buffer, offset, count); }
        public void Write(byte[] buffer, int offset, int count) { _port.Write(buffer, offset, count); }
        public void Dispose() { _port.Dispose(); }
    }

    /// <summary>
    /// The master's link settings: timeouts go to the stream, Retries counts the repeats of a
    /// request after a failed exchange.
    /// </summary>
    public class ModbusTransport
    {
        private readonly IStreamResource _stream;

        internal ModbusTransport(IStreamResource stream)
        {
            _stream = stream;
        }

        public int ReadTimeout { get { return _stream.ReadTimeout; } set { _stream.ReadTimeout = value; } }
        public int WriteTimeout { get { return _stream.WriteTimeout; } set { _stream.WriteTimeout = value; } }
        public int Retries { get; set; } = 3;
    }
}
