/*
 * Talks to a device over TCP. Short command/response exchanges use one port, and bulk data
 * streaming uses a second port. ctrl_setProtocolCommand opens a fresh connection for each call,
 * sends the request in chunks, then reads a framed reply whose length sits in its 11-byte header.
 * The public stream_* methods store the transfer mode, a byte count or time limit, and a target
 * array or file in instance fields, then call XferThread. XferThread loops until
 * checkStopCondition fires, using handleRxData to store received packets or generateTxData to
 * build packets to send. Because that state lives in fields, an instance can run only one transfer
 * at a time.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Windows;
using CyUSB;

namespace sysaLia
{
    /// <summary>
    /// LAN implementation of IO_Interface. The USB-style members are stubs that report success or
    /// failure without doing anything.
    /// </summary>
    class IO_Interface_LAN : IO_Interface
    {
        //variables
        private const int tcp_port_para = 24943;
        /// <summary>
        /// XferThread connects to this stream port; ctrl_setProtocolCommand uses the parameter
        /// port.
        /// </summary>
        private const int tcp_port_stream = 24942;
        /// <summary>
        /// Upper bound for each socket write, each read buffer and each generated transmit packet.
        /// </summary>
        private const int tcp_packetsize = 1460; 

        private string _io_interface;
        private bool info;

        private TcpClient tcpclient_para;
        private NetworkStream tcp_para;

        private TcpClient tcpclient_stream;
        private NetworkStream tcp_stream;
        
        private FileStream filestream;
        private BinaryWriter filewriter;
        private BinaryReader filereader;

        //communication variables
        private uint IO_milliseconds;
        private uint IO_bytes;
        private byte[] Read_Array;
        private byte[] Write_Array;

        /// <summary>
        /// Access_ms selects a time limit (IO_milliseconds) instead of a byte limit (IO_bytes).
        /// Access2File selects the file reader/writer instead of Read_Array/Write_Array.
        /// </summary>
        private bool Access_ms;
        private bool Access2File;

        /// <summary>
        /// Counts bytes moved in the current transfer, including the whole last packet even when it
        /// overshoots IO_bytes. Because it is a double, IO_bytes - XferBytes is computed in
        /// floating point and cannot wrap below zero the way uint subtraction would.
        /// </summary>
        private double XferBytes;
        private DateTime t0;

        public IO_Interface_LAN(string io_interface, bool info)
        {
            _io_interface = io_interface;
            this.info = info;
        }

        public string io_interface
        {
            get { return _io_interface; }
            set { _io_interface = value; }
        }

        /// <summary>
        /// No connection is held between calls, since each command and each transfer opens and
        /// closes its own socket. Opening and closing therefore just report success.
        /// </summary>
        public bool OpenInterface()
        {            
            return true;
        }

        public bool OpenGeneralInterface()
        {
            return false;
        }

        public bool CloseInterface()
        {
            return true;
        }

        public bool FlashFirmware(string filepath, string target)
        {
            return false;
        }

        public bool getInterfaceParameter(out string[] parameter)
        {
            parameter = null;
            return false;
        }

        public bool VendorRequest(byte command, byte direction, UInt16 i2c_slave_address, UInt16 i2c_memory_address, int len, byte[] data)
        {
            return false;
        }

        /// <summary>
        /// Sends requestbuffer to the parameter port and returns the device's whole reply, header
        /// included, in receivebuffer. It returns false on connect timeout, socket error, early end
        /// of stream or a bad frame. The request must be at least 6 bytes long, because bytes 1, 2
        /// and 5 are inspected after each send.
        /// </summary>
        public bool ctrl_setProtocolCommand(byte[] requestbuffer, out byte[] receivebuffer)
        {
            int packetsize = tcp_packetsize;
            int receivepacketsize = tcp_packetsize;
            int received_length;
            byte[] sendbyte = new byte[packetsize];
            byte[] readbyte = new byte[receivepacketsize];
            // Starts at twice the packet size so the header loop, which may pull in more than 11
            // bytes, has room before the buffer is resized to the real frame length.
            receivebuffer = new byte[2*receivepacketsize];

            try
            {
                tcpclient_para = new TcpClient();
                // IPAddress.Parse requires io_interface to be a literal IP address; a host name
                // throws here and lands in the catch.
                IAsyncResult ar = tcpclient_para.BeginConnect(IPAddress.Parse(io_interface), tcp_port_para, null, null);
                ar.AsyncWaitHandle.WaitOne(500);
                // WaitOne gives the connect 500 ms. If the connect finished but was refused,
                // IsCompleted is true and GetStream throws, which the catch below turns into
                // false.
                if (!ar.IsCompleted)
                {
                    if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not connect to device");

                    if (tcp_para != null) tcp_para.Close();
                    if (tcpclient_para != null) tcpclient_para.Close();
                    return false;
                }
                else tcp_para = tcpclient_para.GetStream();
            }
            catch (Exception)
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not connect to device");

                if (tcp_para != null) tcp_para.Close();
                if (tcpclient_para != null) tcpclient_para.Close();
                return false;
            }

            System.Threading.Thread.Sleep(5);

            //send command
            int bytecount = 0;
            try
            {
                // Splits the request into chunks of at most tcp_packetsize bytes; a 3000-byte
                // request goes out as 1460, 1460 and 80.
                while (bytecount < requestbuffer.Length)
                {
                    if ((requestbuffer.Length - bytecount) > tcp_packetsize) packetsize = tcp_packetsize;
                    else packetsize = requestbuffer.Length - bytecount;

                    Array.Copy(requestbuffer, bytecount, sendbyte, 0, packetsize);
                    tcp_para.Write(sendbyte, 0, packetsize);

                    bytecount += packetsize;

                    // Prints a progress dot per chunk only for this combination of target ids and
                    // the flash/reconfigure commands.
                    if (requestbuffer[1] == Protocol_Constants.id_deltaboard && requestbuffer[2] == Protocol_Constants.id_steuereinheit && (requestbuffer[5] == Protocol_Constants.cmd_writeflash || requestbuffer[5] == Protocol_Constants.cmd_ctrl_rekonf_direct || requestbuffer[5] == Protocol_Constants.cmd_readflash))
                    {
                        if (info) Console.Write(".");
                    }
                }

                //read response header
                bytecount = 0;
                // Keeps reading until at least the 11 header bytes are in. A single read may
                // already contain part or all of the payload, which stays in receivebuffer and is
                // counted in bytecount.
                while (bytecount < 11)
                {
                    received_length = tcp_para.Read(readbyte, 0, receivepacketsize);
                    if (received_length == 0) throw new EndOfStreamException();
                    Array.Copy(readbyte, 0, receivebuffer, bytecount, received_length);
                    bytecount += received_length;

                    if (requestbuffer[1] == Protocol_Constants.id_deltaboard && requestbuffer[2] == Protocol_Constants.id_steuereinheit && (requestbuffer[5] == Protocol_Constants.cmd_writeflash || requestbuffer[5] == Protocol_Constants.cmd_ctrl_rekonf_direct || requestbuffer[5] == Protocol_Constants.cmd_readflash))
                    {
                        if (info) Console.Write(".");
                    }
                    
                    System.Threading.Thread.Sleep(10);
                }
                // A valid reply starts with 0xAB and has 0xBA at index 10; anything else closes
                // the socket and fails.
                if (receivebuffer[0] != 0xAB || receivebuffer[10] != 0xBA)
                {
                    if (requestbuffer[1] == Protocol_Constants.id_deltaboard && requestbuffer[2] == Protocol_Constants.id_steuereinheit && (requestbuffer[5] == Protocol_Constants.cmd_writeflash || requestbuffer[5] == Protocol_Constants.cmd_ctrl_rekonf_direct || requestbuffer[5] == Protocol_Constants.cmd_readflash))
                    {
                        if (info) Console.WriteLine(".");
                    }
                    if (tcp_para != null) tcp_para.Close();
                    if (tcpclient_para != null) tcpclient_para.Close();
                    return false;
                }

                //read payload
                uint length = (((uint)receivebuffer[9]) << 24) | (((uint)receivebuffer[8]) << 16) | (((uint)receivebuffer[7]) << 8) | (uint)receivebuffer[6];
                // Bytes 6 to 9 hold the payload length, least significant first. For example 10 00
                // 00 00 gives 16, so the buffer becomes 27 bytes and reading continues until 27
                // bytes have arrived. Array.Resize keeps the bytes already received.
                Array.Resize(ref receivebuffer, (int)(11 + length));
                while (bytecount < (length + 11))
                {
                    received_length = tcp_para.Read(readbyte, 0, receivepacketsize);
                    if (received_length == 0) throw new EndOfStreamException();
                    Array.Copy(readbyte, 0, receivebuffer, bytecount, received_length);
                    bytecount += received_length;

                    if (requestbuffer[1] == Protocol_Constants.id_deltaboard && requestbuffer[2] == Protocol_Constants.id_steuereinheit && (requestbuffer[5] == Protocol_Constants.cmd_writeflash || requestbuffer[5] == Protocol_Constants.cmd_ctrl_rekonf_direct || requestbuffer[5] == Protocol_Constants.cmd_readflash))
                    {
                        if (info) Console.Write(".");
                    }
                    
                    System.Threading.Thread.Sleep(10);
                }
                if (requestbuffer[1] == Protocol_Constants.id_deltaboard && requestbuffer[2] == Protocol_Constants.id_steuereinheit && (requestbuffer[5] == Protocol_Constants.cmd_writeflash || requestbuffer[5] == Protocol_Constants.cmd_ctrl_rekonf_direct || requestbuffer[5] == Protocol_Constants.cmd_readflash))
                {
                    if (info) Console.WriteLine(".");
                }
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (tcp_para != null) tcp_para.Close();
                if (tcpclient_para != null) tcpclient_para.Close();
                return false;
            }            

            // A close failure after a good reply still makes the method return false.
            try
            {
                if (tcp_para != null) tcp_para.Close();
                if (tcpclient_para != null) tcpclient_para.Close();
            }
            catch (Exception)
            {
                if (requestbuffer[1] == Protocol_Constants.id_deltaboard && requestbuffer[2] == Protocol_Constants.id_steuereinheit && (requestbuffer[5] == Protocol_Constants.cmd_writeflash || requestbuffer[5] == Protocol_Constants.cmd_ctrl_rekonf_direct || requestbuffer[5] == Protocol_Constants.cmd_readflash))
                {
                    if (info) Console.WriteLine(".");
                }
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not close connection");
                return false;
            }

            return true;
        }

        public bool ctrl_setInterfaceCommand(byte command)
        {
            return false;
        }

        /// <summary>
        /// Receives exactly numberOfBytes from the stream port into Read_Array, then copies them
        /// out. Exceptions thrown inside XferThread's loop are not caught here.
        /// </summary>
        public bool stream_getData_array(UInt32 numberOfBytes, out byte[] byte_array)
        {
            Access_ms = false;
            Access2File = false;
            IO_bytes = numberOfBytes;
            Read_Array = new byte[numberOfBytes];
            byte_array = new byte[numberOfBytes];

            if (!XferThread(true)) return false;

            try { Array.Copy(Read_Array, byte_array, numberOfBytes); }
            catch (Exception) 
            { 
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Receives numberOfBytes and writes them to filepath. The transfer stops once the byte
        /// count is reached, and any excess in the last packet is trimmed.
        /// </summary>
        public bool stream_getData_size(UInt32 numberOfBytes, string filepath)
        {
            Access_ms = false;
            Access2File = true;
            IO_bytes = numberOfBytes;

            return saveData2File(filepath);
        }

        /// <summary>
        /// Receives for the given number of milliseconds and writes everything that arrives to
        /// filepath.
        /// </summary>
        public bool stream_getData_ms(UInt32 milliseconds, string filepath)
        {
            Access_ms = true;
            Access2File = true;
            IO_milliseconds = milliseconds;

            return saveData2File(filepath);
        }

        /// <summary>
        /// Copies numberOfBytes from byte_array into Write_Array and sends them. If byte_array is
        /// shorter than numberOfBytes, Array.Copy throws and the method returns false before
        /// connecting.
        /// </summary>
        public bool stream_setData_array(UInt32 numberOfBytes, byte[] byte_array)
        {
            Access_ms = false;
            Access2File = false;
            IO_bytes = numberOfBytes;
            Write_Array = new byte[numberOfBytes];

            try { Array.Copy(byte_array, Write_Array, numberOfBytes); }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }

            if (!XferThread(false)) return false;

            return true;
        }

        public bool stream_setData_size(UInt32 numberOfBytes, string filepath)
        {
            Access_ms = false;
            Access2File = true;
            IO_bytes = numberOfBytes;

            return readFile2Data(filepath);
        }

        public bool stream_setData_ms(UInt32 milliseconds, string filepath)
        {
            Access_ms = true;
            Access2File = true;
            IO_milliseconds = milliseconds;

            return readFile2Data(filepath);
        }

        /// <summary>
        /// Recreates the target file, then runs a receive transfer. The writer must exist before
        /// XferThread starts, because handleRxData writes through it. Any exception from the
        /// transfer is caught here and closes the file.
        /// </summary>
        private bool saveData2File(string filepath)
        {
            try
            {
                if (File.Exists(filepath)) File.Delete(filepath);
                filestream = new FileStream(filepath, FileMode.Create, FileAccess.Write);
                filewriter = new BinaryWriter(filestream);

                bool received = XferThread(true);

                filewriter.Close();
                filestream.Close();

                return received;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (filewriter != null) filewriter.Close();
                if (filestream != null) filestream.Close();
                return false;
            }
        }

        /// <summary>
        /// XferThread has already added packetlength to XferBytes, so the packet belongs at offset
        /// XferBytes - packetlength. When XferBytes passes IO_bytes, only the part up to IO_bytes
        /// is kept. Example: IO_bytes 3000, two full packets bring XferBytes to 2920, and a third
        /// 1460-byte read makes it 4380, so 1460 + 3000 - 4380 = 80 bytes go to offset 2920. In
        /// time mode every received byte goes to the file.
        /// </summary>
        private void handleRxData(ref byte[] packet, int packetlength)
        {
            try
            {
                if (Access_ms)
                {
                    if (Access2File) filewriter.Write(packet, 0, packetlength);
                }
                else
                {
                    if (Access2File) filewriter.Write(packet, 0, (IO_bytes >= XferBytes) ? packetlength : (int)(packetlength + IO_bytes - XferBytes));
                    else Array.Copy(packet, 0, Read_Array, (int)XferBytes - packetlength, (IO_bytes >= XferBytes) ? packetlength : (int)(packetlength + IO_bytes - XferBytes));
                }
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                throw;
            }
        }

        /// <summary>
        /// Opens an existing file for a send transfer and returns false if it is missing. The
        /// reader must be open before XferThread runs, because generateTxData reads from it.
        /// </summary>
        private bool readFile2Data(string filepath)
        {
            try
            {
                if (!File.Exists(filepath)) return false;
                filestream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
                filereader = new BinaryReader(filestream);

                bool sent = XferThread(false);

                filereader.Close();
                filestream.Close();

                return sent;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (filereader != null) filereader.Close();
                if (filestream != null) filestream.Close();
                return false;
            }
        }

        /// <summary>
        /// Builds the next outgoing packet. In byte mode the packet is the smaller of
        /// tcp_packetsize and the bytes still owed. In time mode it is a full-size read from the
        /// file. On an exception the packet stays null with length 0.
        /// </summary>
        private void generateTxData(out byte[] packet, out int packetlength)
        {
            packet = null;
            packetlength = 0;

            try
            {
                int packetsize;

                if (Access_ms)
                {
                    if (Access2File)
                    {
                        packetsize = tcp_packetsize;
                        packet = new byte[packetsize];
                        packetlength = filereader.Read(packet, 0, packetsize);
                    }
                    else
                    {
                        packet = null;
                        packetlength = 0;
                    }
                }
                else
                {
                    if ((IO_bytes - XferBytes) >= tcp_packetsize) packetsize = tcp_packetsize;
                    else packetsize = (int)(IO_bytes - XferBytes);

                    packet = new byte[packetsize];
                    if (Access2File)
                    {
                        packetlength = filereader.Read(packet, 0, packetsize);
                        // An empty read means the file ended before IO_bytes were sent. Setting
                        // IO_bytes to 0 makes checkStopCondition true on the next check, so the
                        // loop ends.
                        if (packetlength == 0)
                        {
                            if (info) Console.WriteLine("... end of source file ...");
                            IO_bytes = 0;
                        }
                    }
                    else
                    {
                        packetlength = packetsize;
                        Array.Copy(Write_Array, (int)XferBytes, packet, 0, packetlength);
                    }
                }
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
            }            
        }

        /// <summary>
        /// Time mode compares elapsed time since t0 with IO_milliseconds; byte mode stops once
        /// XferBytes reaches IO_bytes. With IO_bytes 0 the loop never runs.
        /// </summary>
        private bool checkStopCondition()
        {
            if (Access_ms)
            {
                TimeSpan elapsedtime = DateTime.Now - t0;
                if (elapsedtime.TotalMilliseconds >= IO_milliseconds) return true;
            }
            else
            {
                if (XferBytes >= IO_bytes) return true;
            }
            return false;
        }

        /// <summary>
        /// Opens the stream port with the same 500 ms connect limit, then receives (RxNTx true) or
        /// sends (false) packets until the stop condition holds. It returns false on connect
        /// failure or when the peer closes during a receive. Exceptions inside the loop are not
        /// caught; the finally block closes the socket, and the exception propagates to the caller.
        /// </summary>
        public bool XferThread(bool RxNTx)
        {
            byte[] buffer = new byte[tcp_packetsize];

            XferBytes = 0;

            try
            {
                tcpclient_stream = new TcpClient();
                IAsyncResult ar = tcpclient_stream.BeginConnect(IPAddress.Parse(io_interface), tcp_port_stream, null, null);
                ar.AsyncWaitHandle.WaitOne(500);
                if (!ar.IsCompleted)
                {
                    if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not connect to stream device");

                    if (tcpclient_stream != null) tcpclient_stream.Close();
                    return false;
                }
                tcp_stream = tcpclient_stream.GetStream();
            }
            catch (Exception)
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not connect to stream device");

                if (tcp_stream != null) tcp_stream.Close();
                if (tcpclient_stream != null) tcpclient_stream.Close();
                return false;
            }

            System.Threading.Thread.Sleep(5);

            //send/receive packet
            int bytes;

            // The time limit is measured from here, after the connect and the short pause.
            t0 = DateTime.Now;

            try
            {
                while (!checkStopCondition())
                {
                    if (RxNTx)
                    {
                        bytes = tcp_stream.Read(buffer, 0, buffer.Length);
                        // A zero-length read means the device closed the connection; the finally
                        // block still closes the local side.
                        if (bytes == 0) return false;
                        XferBytes += bytes;

                        handleRxData(ref buffer, bytes);
                    }
                    else
                    {
                        generateTxData(out buffer, out bytes);
                        tcp_stream.Write(buffer, 0, bytes);
                        XferBytes += bytes;
                    }

                }
            }
            finally
            {
                // Runs on every exit from the loop, whether it returned, completed or threw. A
                // failure while closing is only logged, so a transfer that completed still returns
                // true.
                System.Threading.Thread.Sleep(1);

                try
                {
                    if (tcp_stream != null) tcp_stream.Close();
                    if (tcpclient_stream != null) tcpclient_stream.Close();
                }
                catch (Exception)
                {
                    if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not close stream connection");
                }
            }

            return true;
        }
    }
}
