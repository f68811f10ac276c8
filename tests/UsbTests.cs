/*
 * Runs the brBase and brPerf control and stream calls over the "usb" transport and requires each
 * call to return true. Ethernet settings are saved and then loaded back for comparison, and
 * 70000-byte streams are checked against the LanTests counter pattern. Sharing the "board"
 * collection keeps xUnit from running these tests in parallel with other tests in that collection.
 */
using brPerfDLL;
using sysaLia;
using Xunit;

namespace tests
{
    // the "usb" transport: IO_Interface_USB through the CyUSB stand-in to the board stand-in
    [Collection("board")]
    public class UsbTests
    {
        private const string Usb = "usb";

        [Fact]
        public void Heartbeat()
        {
            Assert.True(brBase.ctrl_heartbeat(Usb, "ctrl", false));
        }

        [Fact]
        public void EthernetParameterRoundTrip()
        {
            Assert.True(brBase.ctrl_saveEthernetParameter(Usb, "02:1a:3b:4c:5d:6e", "192.0.2.7", "255.255.255.0", "192.0.2.1", false));
            string mac, ip, subnet, gateway;
            Assert.True(brBase.ctrl_loadEthernetParameter(Usb, out mac, out ip, out subnet, out gateway, false));
            Assert.Equal(new[] { "02:1a:3b:4c:5d:6e", "192.0.2.7", "255.255.255.0", "192.0.2.1" }, new[] { mac, ip, subnet, gateway });
        }

        [Fact]
        public void ReadStreamOfSeveralBuffers()
        {
            byte[] data;
            Assert.True(brBase.stream_readData_array(Usb, 70000, out data, false));
            Assert.Equal(LanTests.Counter(70000), data);
        }

        [Fact]
        public void WriteStreamOfSeveralBuffers()
        {
            // The upload values are reset first, so the later AssertUpload check measures only
            // this write.
            Assert.True(brPerf.ctrl_resetUploadValues(Usb, false));
            Assert.True(brBase.stream_writeData_array(Usb, 70000, LanTests.Counter(70000), false));
            LanTests.AssertUpload(Usb, 70000, 0);
        }
    }
}
