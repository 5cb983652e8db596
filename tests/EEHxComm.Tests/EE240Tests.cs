using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace EEHxComm.Tests
{
    /// <summary>
    /// Serves the base station stand-in's JSON files from stubs/EE240 on 127.0.0.1.
    /// </summary>
    public sealed class EE240Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Address { get; }

        public EE240Server()
        {
            Address = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            string folder = Path.Combine(RepoRoot(), "stubs", "EE240");
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        string file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                        context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                        if (File.Exists(file)) context.Response.OutputStream.Write(File.ReadAllBytes(file));
                        context.Response.Close();
                    }
                    // A client that gave up, or the listener closing, ends only this request.
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            // The library's web requests block a thread-pool thread while others finish them;
            // with the device tests running beside these, a pool that grows one thread at a time
            // would let them pass the library's 500 ms timeout.
            ThreadPool.GetMinThreads(out int workers, out int completionPorts);
            ThreadPool.SetMinThreads(Math.Max(workers, 16), Math.Max(completionPorts, 16));
            // The first web request of a .NET 10 process takes longer than the library's 500 ms
            // timeout, so requests are made until one succeeds before the tests run.
            for (int i = 0; i < 10; i++)
            {
                try { EEHxComm.DownloadJson(Address + "getsi.json"); break; } catch (WebException) { }
            }
        }

        public static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class EE240Tests : IClassFixture<EE240Server>
    {
        private readonly EE240Server _server;

        public EE240Tests(EE240Server server)
        {
            _server = server;
        }

        [Fact]
        public void ScanFindsBaseStationAndReadsItsData()
        {
            var comm = new EEHxComm();
            EEHxDevice device = comm.Scan(_server.Address);

            Assert.Equal(EEHxType.EE240, device.Type);
            Assert.Equal("21020001", device.SerialNumber);
            Assert.Equal(_server.Address, device.IP_Address);
            Assert.Equal("EE240", device.TypeForDisplay);

            Assert.Equal(2, comm.GetBaseStation(_server.Address).numberTM);
            var transmitters = comm.GetTransmitters(_server.Address).transmitters;
            Assert.Equal(new[] { "21030011", "21030012" }, transmitters.Keys);
            Assert.Equal(new[] { "21040022", "21040023" }, transmitters["21030012"].probes);
            var probes = comm.GetProbes(_server.Address).probes;
            Assert.Equal(45.2, probes["21040021"].MeasVals[((int)MeasurandCodes.RelativeHumidity).ToString()].Value);
            Assert.Equal("21030012", probes["21040023"].SerNrTransmitter);
        }

        [Fact]
        public void NothingListeningGivesNoDevice()
        {
            string address = "http://127.0.0.1:" + EE240Server.FreePort() + "/";
            var comm = new EEHxComm();

            Assert.Null(comm.Scan(address));
            Assert.Empty(comm.GetTransmitters(address).transmitters);
            Assert.Null(comm.GetProbes(address));
        }
    }
}
