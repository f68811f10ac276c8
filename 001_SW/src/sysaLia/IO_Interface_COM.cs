/*
 * Implements IO_Interface over a serial port, where only opening, closing and the request/response
 * command exchange do real work and the remaining methods return false. ctrl_setProtocolCommand
 * writes the request in pieces of at most tx_ctrl_packetsize bytes. It then polls while the
 * DataReceived callback COMReceive appends incoming bytes to rxdatabuffer under rxlock. A reply is
 * an 11-byte header, with 0xAB at index 0, 0xBA at index 10 and the payload length in bytes 6 to
 * 9, followed by the payload, and the caller receives header plus payload. OpenInterface must run
 * before any command, because it creates the port and attaches the callback.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace sysaLia
{
    // COM-Interface-Klasse
    //
    class IO_Interface_COM : IO_Interface
    {
        /// <summary>
        /// Port name passed to the SerialPort constructor in OpenInterface; a new value only takes
        /// effect on the next open.
        /// </summary>
        private string _io_interface;
        /// <summary>
        /// Created anew by each OpenInterface call and null until then, so the command and close
        /// methods need a prior open.
        /// </summary>
        private SerialPort COM;
        /// <summary>
        /// Receive buffer shared between ctrl_setProtocolCommand, which allocates and resizes it,
        /// and COMReceive on the serial event thread, which fills it.
        /// </summary>
        private byte[] rxdatabuffer;
        /// <summary>
        /// Count of valid bytes in rxdatabuffer and the next write offset for COMReceive; reset to
        /// 0 before each command is sent.
        /// </summary>
        private int buffercount;
        /// <summary>
        /// Held by COMReceive while it reads into rxdatabuffer and by the resize after the header,
        /// so the callback never writes into an array that is being replaced.
        /// </summary>
        private readonly object rxlock = new object();
        /// <summary>
        /// When true, progress dots and error messages go to the console; nothing else depends on
        /// it.
        /// </summary>
        private bool info;

        // class constructor
        //
        public IO_Interface_COM(string io_interface, bool info)
        {
            _io_interface = io_interface;
            this.info = info;
        }

        public string io_interface
        {
            get { return _io_interface; }
            set { _io_interface = value; }
        }

        // Interface-Treiber auf gewünschtem COM-Port öffnen
        //
        public bool OpenInterface( )
        {
            try
            {
                // Settings are 500000 baud, 8 data bits, no parity, one stop bit, RTS/CTS flow
                // control and 5000 ms read and write timeouts; ReadTimeout also serves as the
                // reply wait limit in ctrl_setProtocolCommand.
                COM = new SerialPort(io_interface);
                COM.BaudRate = 500000;
                COM.Parity = Parity.None;
                COM.DataBits = 8;
                COM.StopBits = StopBits.One;
                COM.Handshake = Handshake.RequestToSend;
                COM.ReadTimeout = 5000;
                COM.WriteTimeout = 5000;
                // The handler is attached before Open so the callback is in place as soon as the
                // port delivers data.
                COM.DataReceived += COMReceive;
                try
                {
                    // A failure of Open itself is reported with the port name, separately from
                    // errors in the settings above, and yields false.
                    COM.Open();
                }
                catch
                {
                    if(info)
                        Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not open " + io_interface);
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                return false;
            }
        }

        // allgemeiner Interface-Treiber auf gewünschten USB-Device öffnen
        // ist beim COM-Interface nicht möglich
        // 
        public bool OpenGeneralInterface( )
        {
            // A serial port has no general device mode, so this returns false.
            return false;
        }

        // Schließen des Interface-Treibers
        //
        public bool CloseInterface( )
        {
            try
            {
                // Interface schließen
                COM.DiscardOutBuffer();
                // Both driver buffers are emptied so pending bytes are dropped and not delivered
                // to a later session.
                COM.DiscardInBuffer();
                COM.Dispose();
                COM.Close();
            }
            catch
            {
                if(info)
                    Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not close " + io_interface);
                // Also reached when OpenInterface never ran, because COM is then null.
                return false;
            }

            return true;
        }

        // Flashen der Firmware
        // ist für das COM-Interface nicht möglich
        //
        public bool FlashFirmware(String filepath, String target )
        {
            // Firmware download is not available over the serial port.
            return false;
        }

        // Interface-Parameter auslesen
        // nur für USB-Interface
        //
        public bool getInterfaceParameter(out string[] parameter)
        {
            // The output is set to null because no device parameters exist for this interface.
            parameter = null;
            return false;
        }

        // Vendor-Request Interface (nur für erfahrene User)
        // nicht möglich für COM-Interface
        //
        public bool VendorRequest(byte command, byte direction, ushort i2c_slave_address, ushort i2c_memory_address, int len, byte[] data)
        {
            // Vendor requests belong to the USB control endpoint and have no serial counterpart.
            return false;
        }

        // Daten über die serielle Schnittstelle zum Deltaboard senden
        public bool ctrl_setProtocolCommand(byte[] requestbuffer, out byte[] receivebuffer)
        {
            // The request is written in pieces of at most tx_ctrl_packetsize (1024) bytes; a
            // 2500-byte request goes out as 1024, 1024 and 452 bytes.
            int bufferlength = Protocol_Constants.tx_ctrl_packetsize;
            byte[] buffer = new byte[Protocol_Constants.tx_ctrl_packetsize];
            // A fresh receive buffer of twice the driver read-buffer size is set up before
            // anything is sent, so COMReceive has room for the header and the start of the payload
            // from the first event on.
            rxdatabuffer = new byte[2*COM.ReadBufferSize];
            receivebuffer = new byte[0];
            try
            {
                // Daten-Kommando senden
                buffercount = 0;
                int sendcount = 0;
                while (sendcount < requestbuffer.Length)
                {
                    // Datenpakete vorbereiten
                    if((requestbuffer.Length-sendcount) > Protocol_Constants.tx_ctrl_packetsize)
                        bufferlength = Protocol_Constants.tx_ctrl_packetsize;
                    else
                        bufferlength = requestbuffer.Length-sendcount;
                    Array.Copy(requestbuffer, sendcount, buffer, 0, bufferlength);

                    // Datenpakete senden
                    COM.Write(buffer, 0, bufferlength);

                    // Datenzähler
                    sendcount += bufferlength;
                    // Progress dots appear only when request bytes 1 and 2 equal id_deltaboard and
                    // id_steuereinheit and byte 5 is cmd_writeflash, cmd_ctrl_rekonf_direct or
                    // cmd_readflash; the same test before each return ends the dot line.
                    if( (requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.Write(".");
                }

                // Daten-Kommando empfangen
                // Header empfangen, höchstens ReadTimeout ms lang
                DateTime t0 = DateTime.Now;
                // Polls every 10 ms until COMReceive has delivered the 11 header bytes or
                // ReadTimeout (5000 ms) has passed since sending finished.
                while ((buffercount < 11) && ((DateTime.Now - t0).TotalMilliseconds < COM.ReadTimeout))
                {
                    Thread.Sleep(10);
                }

                // check header 
                if ((rxdatabuffer[0] != 0xAB) || (rxdatabuffer[10] != 0xBA))
                {
                    if ( (requestbuffer[1] == Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.WriteLine(".");

                    return false;
                }

                // Datenlänge
                int tx_size = (int)((rxdatabuffer[ 9]<<24)&0xFF000000 |
                               (rxdatabuffer[ 8]<<16)&0x00FF0000 |
                               (rxdatabuffer[ 7]<< 8)&0x0000FF00 |
                               (rxdatabuffer[ 6]    )&0x000000FF);
                // The payload length is bytes 6 to 9, least significant first: bytes 10 00 00 00
                // give 16, so 27 bytes are expected in total. A set top bit in byte 9 makes the
                // int negative, and the upper bound keeps 11 + tx_size from overflowing.
                if ((tx_size < 0) || (tx_size > int.MaxValue - 11))
                {
                    if ( (requestbuffer[1] == Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.WriteLine(".");

                    return false;
                }
                // Array.Resize keeps the bytes already received and sizes the buffer to exactly
                // header plus payload, which also caps how much COMReceive will accept.
                lock (rxlock)
                    Array.Resize<byte>(ref rxdatabuffer, 11+ tx_size);
                
                // restliche Daten empfangen, höchstens ReadTimeout ms ohne neue Daten
                int info_count = 0;
                // Unlike the header wait, this is an inactivity limit: t0 is reset whenever
                // buffercount has grown since the last check, so a long reply may take any time as
                // long as bytes keep arriving within 5000 ms of each other.
                while ((buffercount < tx_size+11) && ((DateTime.Now - t0).TotalMilliseconds < COM.ReadTimeout))
                {
                    if(buffercount > info_count)
                        {
                        info_count = buffercount;
                        t0 = DateTime.Now;
                        if ((requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                            if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                                if(info)
                                    Console.Write(".");
                     }
                    Thread.Sleep(10);
                }
                // Still short after the loop means the inactivity limit expired.
                if (buffercount < tx_size+11)
                {
                    if ((requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.WriteLine(".");

                    return false;
                }
                
                // Daten weiterreichen
                Array.Resize<byte>(ref receivebuffer, 11+ tx_size);
                // Only header and payload are handed out, as a new array apart from rxdatabuffer.
                Array.Copy(rxdatabuffer, receivebuffer, receivebuffer.Length);
                if((requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                    if((requestbuffer[5]==Protocol_Constants.cmd_writeflash)|| (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                        if(info)
                            Console.WriteLine(".");

                return true;
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                return false;
            }
        }

        // Callback-Funktion für einen Datenempfang
        // für interne Benutzung
        //
        private void COMReceive(object sender, SerialDataReceivedEventArgs e)
        {
            int readlength = 0;
	        try 
            {
                SerialPort sc = (SerialPort) sender;
                lock (rxlock)
                {
                    // Reads no more than the driver holds and no more than fits behind
                    // buffercount; when the buffer is already full the bytes stay in the driver
                    // buffer.
                    readlength = Math.Min(sc.BytesToRead, rxdatabuffer.Length - buffercount);
                    if (readlength <= 0)
                        return;
                    // Read may return fewer bytes than requested, so buffercount advances by the
                    // returned count.
                    readlength = sc.Read(rxdatabuffer, buffercount, readlength);
                    buffercount += readlength;
                }
            }
            catch (Exception)
            {
                // Errors on the event thread are only reported; the waiting command then sees no
                // progress and runs into its timeout.
                if (info)
                    Console.WriteLine("... command exception ...");
            }
        }

        /// <summary>
        /// The remaining members are unsupported on the serial port and return false without
        /// touching it; stream_getData_array sets its output to null.
        /// </summary>
        public bool ctrl_setInterfaceCommand(byte command)
        {
            return false;
        }
        public bool stream_getData_array(uint numberOfBytes, out byte[] byte_array)
        {
            byte_array = null;
            return false;
        }
        public bool stream_getData_size(uint numberOfBytes, string filepath)
        {
            return false;
        }
        public bool stream_getData_ms(uint milliseconds, string filepath)
        {
            return false;
        }
        public bool stream_setData_array(uint numberOfBytes, byte[] byte_array)
        {
            return false;        
        }
        public bool stream_setData_size(uint numberOfBytes, string filepath)
        {
            return false;
        }
        public bool stream_setData_ms(uint milliseconds, string filepath)
        {
            return false;
        }
    }
}
