using System;
using System.IO;
using brPerfDLL;
using sysaLia;
using Xunit;

namespace tests
{
    // every public call over LAN, against the board stand-in
    [Collection("board")]
    public class LanTests
    {
        private const string Lan = "127.0.0.1";

        /// <summary>
        /// The cast wraps, so the bytes run 0 to 255 and start again: index 256 gives 0, and index
        /// 300 gives 44.
        /// </summary>
        internal static byte[] Counter(int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)i;
            return data;
        }

        /// <summary>
        /// counterFound is expected true because at least one uploaded byte must follow its
        /// predecessor by one.
        /// </summary>
        internal static void AssertUpload(string io, uint expectedBytes, uint expectedErrors)
        {
            bool counterFound;
            uint bytes, errors;
            Assert.True(brPerf.ctrl_readUploadValues(io, out counterFound, out bytes, out errors, false));
            Assert.Equal(expectedBytes, bytes);
            Assert.Equal(expectedErrors, errors);
            Assert.True(counterFound);
        }

        // a Xilinx-style .bit header: three length-led fields, three key-led fields, the key 'e' and the length, then the bitstream
        internal static void WriteBitfile(string path, byte[] bitstream)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The first field's bytes are written as they stand; Latin1 turns each char into
                // exactly one byte, so lengths count chars.
                string[] fields = { "\x0f\xf0\x0f\xf0\x0f\xf0\x0f\xf0\x00", "a", "design.ncd", "b7a100t", "c2026/12/11", "d12:00:00" };
                for (int i = 0; i < fields.Length; i++)
                {
                    byte[] field = System.Text.Encoding.Latin1.GetBytes(fields[i]);
                    // Fields after the first three start with their key byte, which is written
                    // before the length and left out of it.
                    if (i > 2)
                    {
                        w.Write(field[0]);
                        field = field[1..];
                    }
                    // Each length is two bytes, high byte first.
                    w.Write((byte)(field.Length >> 8));
                    w.Write((byte)field.Length);
                    w.Write(field);
                }
                w.Write((byte)'e');
                // Only the low 16 bits of the length are filled, so the bitstream must stay under
                // 65536 bytes; for Counter(3000) these bytes are 0, 0, 11, 184.
                w.Write(new byte[] { 0, 0, (byte)(bitstream.Length >> 8), (byte)bitstream.Length });
                w.Write(bitstream);
            }
        }

        [Fact]
        public void Heartbeat()
        {
            Assert.True(brBase.ctrl_heartbeat(Lan, "ctrl", false));
            Assert.False(brBase.ctrl_heartbeat(Lan, "board", false));
        }

        [Fact]
        public void SetDebugIOs()
        {
            Assert.True(brBase.ctrl_setDebugIOs(Lan, 0x15, false));
            Assert.False(brBase.ctrl_setDebugIOs(Lan, 0x55, false));
            Assert.False(brBase.ctrl_setDebugIOs(Lan, 0x81, false));
        }

        [Fact]
        public void RouteUART()
        {
            Assert.True(brBase.ctrl_route_UART(Lan, "user", false));
        }

        [Fact]
        public void EthernetParameterRoundTrip()
        {
            Assert.True(brBase.ctrl_saveEthernetParameter(Lan, "02:1a:3b:4c:5d:6e", "192.0.2.7", "255.255.255.0", "192.0.2.1", false));
            string mac, ip, subnet, gateway;
            Assert.True(brBase.ctrl_loadEthernetParameter(Lan, out mac, out ip, out subnet, out gateway, false));
            Assert.Equal(new[] { "02:1a:3b:4c:5d:6e", "192.0.2.7", "255.255.255.0", "192.0.2.1" }, new[] { mac, ip, subnet, gateway });

            // The same parameters with a dash-separated MAC are expected to be refused.
            Assert.False(brBase.ctrl_saveEthernetParameter(Lan, "02-1a-3b-4c-5d-6e", "192.0.2.7", "255.255.255.0", "192.0.2.1", false));
        }

        [Fact]
        public void SaveAndReloadBitfile()
        {
            WriteBitfile("user.bit", Counter(3000));
            Assert.True(brBase.ctrl_saveBitfile(Lan, "user", "user.bit", false));
            Assert.True(brBase.ctrl_reloadBitfile(Lan, "user", false));
            Assert.False(brBase.ctrl_reloadBitfile(Lan, "conn", false));
        }

        [Fact]
        public void ProgBitfile()
        {
            WriteBitfile("prog.bit", Counter(3000));
            Assert.True(brBase.ctrl_progBitfile(Lan, "user", "prog.bit", false));
            Assert.False(brBase.ctrl_progBitfile(Lan, "data_io", "prog.bit", false));
        }

        [Fact]
        public void SendCommand()
        {
            byte[] feedback = null;
            Assert.True(brBase.ctrl_sendCommand(Lan, "user", 0x42, new byte[] { 1, 2, 3 }, ref feedback, false));
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, feedback);
        }

        [Fact]
        public void ReadStream()
        {
            byte[] data;
            Assert.True(brBase.stream_readData_array(Lan, 5000, out data, false));
            Assert.Equal(Counter(5000), data);

            Assert.True(brBase.stream_readData_size(Lan, 5000, "read_size.bin", false));
            Assert.Equal(Counter(5000), File.ReadAllBytes("read_size.bin"));

            // How much arrives in 100 ms depends on timing, so only a non-empty file is checked.
            Assert.True(brBase.stream_readData_ms(Lan, 100, "read_ms.bin", false));
            Assert.NotEmpty(File.ReadAllBytes("read_ms.bin"));
        }

        [Fact]
        public void WriteStream()
        {
            // The file holds 10000 bytes, more than the sized write takes, and its end ends the
            // timed write.
            File.WriteAllBytes("write.bin", Counter(10000));

            Assert.True(brPerf.ctrl_resetUploadValues(Lan, false));
            Assert.True(brBase.stream_writeData_array(Lan, 6000, Counter(6000), false));
            AssertUpload(Lan, 6000, 0);

            Assert.True(brPerf.ctrl_resetUploadValues(Lan, false));
            // Only the first 7000 of the file's 10000 bytes are expected to be sent.
            Assert.True(brBase.stream_writeData_size(Lan, 7000, "write.bin", false));
            AssertUpload(Lan, 7000, 0);

            Assert.True(brPerf.ctrl_resetUploadValues(Lan, false));
            // 300 ms is expected to be enough to send the whole file, so the count is its full
            // 10000 bytes.
            Assert.True(brBase.stream_writeData_ms(Lan, 300, "write.bin", false));
            AssertUpload(Lan, 10000, 0);
        }

        [Fact]
        public void SetTestGenSpeed()
        {
            Assert.True(brPerf.ctrl_setTestGenSpeed(Lan, 5, false));
            Assert.False(brPerf.ctrl_setTestGenSpeed(Lan, 16, false));
        }

        [Fact]
        public void UploadWithOneWrongByte()
        {
            byte[] data = Counter(4000);
            data[1234] ^= 0xFF;
            Assert.True(brPerf.ctrl_resetUploadValues(Lan, false));
            Assert.True(brBase.stream_writeData_array(Lan, 4000, data, false));
            AssertUpload(Lan, 4000, 1);
        }

        [Fact]
        public void ResetUploadValues()
        {
            Assert.True(brBase.stream_writeData_array(Lan, 1000, Counter(1000), false));
            // The upload before the reset leaves non-zero counts, so this checks that the reset
            // clears them rather than finding them already zero.
            Assert.True(brPerf.ctrl_resetUploadValues(Lan, false));

            bool counterFound;
            uint bytes, errors;
            Assert.True(brPerf.ctrl_readUploadValues(Lan, out counterFound, out bytes, out errors, false));
            Assert.Equal(0u, bytes);
            Assert.Equal(0u, errors);
            // The reset also clears counterFound, which AssertUpload expects true after an upload.
            Assert.False(counterFound);
        }
    }
}
