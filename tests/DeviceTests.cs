using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using sysaLia;
using Xunit;

namespace tests
{
    // a device on 127.0.0.1 that plays each connection as the test says; the board stand-in is not running
    public class Device : IDisposable
    {
        private readonly TcpListener listener;
        /// <summary>
        /// Accepted connections are kept so that Dispose can close them, which makes a play blocked
        /// on its stream throw and end.
        /// </summary>
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// Port 0 lets the system pick a free port, read back through Port, as ComReplyCutShort
        /// does.
        /// </summary>
        public Device(int port, Action<NetworkStream> play)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (clients)
                            clients.Add(client);
                        // Each connection gets its own thread, so a play that never returns does
                        // not stop later accepts; its exceptions, such as those after Dispose
                        // closes the client, are swallowed.
                        new Thread(() =>
                        {
                            try { play(client.GetStream()); }
                            catch (Exception) { }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        // reads one request frame
        public static void Request(NetworkStream ns)
        {
            byte[] header = new byte[11];
            ns.ReadExactly(header);
            // The payload length is the 32-bit integer at header offset 6, read here in the
            // machine's byte order; ReadExactly throws if the peer closes first.
            ns.ReadExactly(new byte[BitConverter.ToInt32(header, 6)]);
        }

        // a reply header that announces 4 payload bytes, and 1 of them
        public static readonly byte[] ShortReply = { 0xAB, 0x01, 0x02, 0x02, 0x01, 0x42, 4, 0, 0, 0, 0xBA, 7 };

        /// <summary>
        /// Stopping the listener makes AcceptTcpClient throw, which ends the accept loop and frees
        /// the port for the next Device in the same test.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                clients.ForEach(c => c.Close());
        }
    }

    // the transports against a device that answers short, closes early or is not there
    [Collection("device")]
    public class DeviceTests
    {
        public DeviceTests()
        {
            // as in BoardFixture: a LAN connect in brBase completes on a pool thread within 500 ms
            ThreadPool.SetMinThreads(16, 16);
        }

        // a call that hangs fails the test instead of holding up the run
        internal static bool Within(int seconds, Func<bool> call)
        {
            // A hung call keeps its pool task running after the assert fails; Within only stops
            // waiting for it.
            Task<bool> task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(seconds)), "the call hung");
            return task.Result;
        }

        [Fact]
        public void LanCommandReplyCutShort()
        {
            // The device reads the request and closes without replying, so heartbeat sees the
            // connection end before any reply header arrives.
            using (new Device(24943, ns => { Device.Request(ns); ns.Close(); }))
                Assert.False(Within(10, () => brBase.ctrl_heartbeat("127.0.0.1", "ctrl", false)));

            byte[] feedback = null;
            // ShortReply's header announces 4 payload bytes, but only 1 follows before the close.
            using (new Device(24943, ns => { Device.Request(ns); ns.Write(Device.ShortReply); ns.Close(); }))
                Assert.False(Within(10, () => brBase.ctrl_sendCommand("127.0.0.1", "user", 0x42, null, ref feedback, false)));
        }

        [Fact]
        public void LanStreamEndsEarly()
        {
            byte[] data;
            // The device sends 100 bytes and closes, while 5000 are asked for.
            using (new Device(24942, ns => { ns.Write(new byte[100]); ns.Close(); }))
                Assert.False(Within(10, () => brBase.stream_readData_array("127.0.0.1", 5000, out data, false)));
        }

        [Fact]
        public void LanUploadOfShortFile()
        {
            // The file holds 5000 bytes, fewer than the 7000 asked for below.
            File.WriteAllBytes("short.bin", new byte[5000]);
            long received = -1;
            using (ManualResetEvent done = new ManualResetEvent(false))
            using (new Device(24942, ns => { MemoryStream m = new MemoryStream(); ns.CopyTo(m); received = m.Length; done.Set(); }))
            {
                // the end of the source file ends the transfer
                Assert.True(Within(10, () => brBase.stream_writeData_size("127.0.0.1", 7000, "short.bin", false)));
                // received is set on the play thread before done, so waiting on done makes sure
                // the device has read up to the close before received is checked.
                Assert.True(done.WaitOne(5000));
            }
            Assert.Equal(5000, received);
        }

        [Fact]
        public void LanNoStreamDevice()
        {
            byte[] data;
            // Nothing listens on 24942 in this test, so both the read and the write are expected
            // to fail.
            Assert.False(brBase.stream_readData_array("127.0.0.1", 16, out data, false));
            Assert.False(brBase.stream_writeData_array("127.0.0.1", 16, new byte[16], false));
        }

        [Fact]
        public void ComReplyCutShort()
        {
            // Only the single play thread touches requests: requests++ > 0 is false for the first
            // request, which gets no answer, and true for every later one, which gets ShortReply.
            int requests = 0;
            // the first request gets no answer, the second a short one; socat keeps one connection
            using (Device device = new Device(0, ns => { while (true) { Device.Request(ns); if (requests++ > 0) ns.Write(Device.ShortReply); } }))
            using (new SerialBridge("COM8", device.Port))
            {
                // The first call gets no reply at all, so it must give up on its own timeout
                // within the 20 s.
                Assert.False(Within(20, () => brBase.ctrl_heartbeat("COM8", "ctrl", false)));
                byte[] feedback = null;
                Assert.False(Within(20, () => brBase.ctrl_sendCommand("COM8", "user", 0x42, null, ref feedback, false)));
            }
        }

        [Fact]
        public void UsbStreamEndsEarly()
        {
            byte[] data;
            using (new Device(24942, ns => { ns.Write(new byte[100]); ns.Close(); }))
                Assert.False(Within(10, () => brBase.stream_readData_array("usb", 5000, out data, false)));
        }
    }
}
