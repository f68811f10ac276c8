using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using sysaLia;
using Xunit;

namespace tests
{
    // socat links a pseudo-terminal named COM7 (or another name) in the working folder and carries it to the board stand-in (or another port)
    public class SerialBridge : IDisposable
    {
        public const string Com = "COM7";
        private readonly Process socat;

        public SerialBridge() : this(Com, 24943)
        {
        }

        internal SerialBridge(string com, int port)
        {
            // Removes a link left from an earlier run, so the wait below only sees the one this
            // socat creates.
            File.Delete(com);
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + com + " tcp:127.0.0.1:" + port);
            // Waits at most 100 × 50 ms = 5 s for the link, then goes on whether or not it exists.
            for (int i = 0; i < 100 && !File.Exists(com); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            socat.Kill();
            // Waits for socat to exit so that its TCP connection is gone before the next bridge
            // starts.
            socat.WaitForExit();
        }
    }

    // the COM transport: IO_Interface_COM through the serial bridge to the board stand-in
    [Collection("board")]
    public class ComTests : IClassFixture<SerialBridge>
    {
        private const string Com = SerialBridge.Com;

        [Fact]
        public void HeartbeatTwiceOnOneBridge()
        {
            Assert.True(brBase.ctrl_heartbeat(Com, "ctrl", false));
            Assert.True(brBase.ctrl_heartbeat(Com, "ctrl", false));
        }

        [Fact]
        public void ProgBitfileOfDataIO()
        {
            LanTests.WriteBitfile("data_io.bit", LanTests.Counter(3000));
            Assert.True(brBase.ctrl_progBitfile(Com, "data_io", "data_io.bit", false));
        }

        [Fact]
        public void NoStream()
        {
            byte[] data;
            // The bridge carries only the request port, so a stream read over COM is expected to
            // fail.
            Assert.False(brBase.stream_readData_array(Com, 16, out data, false));
        }
    }
}
