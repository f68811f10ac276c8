// Example: drives the DeltaBoard (or its stand-in, stubs/DeltaBoard) through brBase and brPerf.
// Argument: the io_interface, an IP address (LAN), "usb" or a COM port name; default 127.0.0.1.
using System;
using brPerfDLL;
using sysaLia;

namespace example
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument the example talks to the loopback address, 127.0.0.1.
            string io_interface = (args.Length > 0) ? args[0] : "127.0.0.1";
            bool info = true;

            brBase.ctrl_heartbeat(io_interface, "ctrl", info);
            brPerf.ctrl_setTestGenSpeed(io_interface, 3, info);

            byte[] data;
            // On success the 16 bytes print as dash-separated hex pairs, such as 00-1A-FF; on
            // failure only the FAILED line prints.
            if (brBase.stream_readData_array(io_interface, 16, out data, info))
                Console.WriteLine(DateTime.Now.ToLongTimeString() + " Stream - read " + BitConverter.ToString(data));
            else
                Console.WriteLine(DateTime.Now.ToLongTimeString() + " Stream - read FAILED");

            brPerf.ctrl_resetUploadValues(io_interface, info);

            // The cast to byte keeps only the low eight bits, so index 256 stores 0 and the 4096
            // bytes hold the run 0 to 255 sixteen times.
            byte[] counter = new byte[4096];
            for (int i = 0; i < counter.Length; i++)
                counter[i] = (byte)i;
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " Stream - write " + brBase.stream_writeData_array(io_interface, (uint)counter.Length, counter, info));

            bool counterFound;
            uint bytes, errors;
            // When this call fails, nothing is printed.
            if (brPerf.ctrl_readUploadValues(io_interface, out counterFound, out bytes, out errors, info))
                Console.WriteLine(DateTime.Now.ToLongTimeString() + " Upload - " + bytes + " bytes, " + errors + " errors, counter found " + counterFound);
        }
    }
}
