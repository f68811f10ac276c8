/*
 * Implements IO_Interface over a USB device through the CyUSB library, with a control path for
 * request/response commands and firmware download and a streaming path over bulk data endpoints.
 * OpenInterface takes the first device that matches the IDs and name strings and exposes all four
 * endpoints. OpenGeneralInterface accepts any device with the IDs, which is enough for the members
 * that use only the device object. The stream_* methods set shared fields for the limit and the
 * target, then asyn_FX3 sizes a queue and LockNLoad pins buffers and queues transfers. XferData
 * cycles through them, passing received packets to handleRxData or refilling send packets from
 * generateTxData until checkStopCondition or an error ends it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CyUSB;

namespace sysaLia
{
    // USB-Interface-Klasse
    //
    class IO_Interface_USB : IO_Interface
    {
        /// <summary>
        /// Stored and exposed through io_interface; device selection in the open methods does not
        /// use it.
        /// </summary>
        private string _io_interface;
        /// <summary>
        /// When true, progress dots and error messages go to the console.
        /// </summary>
        private bool info;

        /// <summary>
        /// Opened device, set by either open method and cleared by CloseInterface; the other
        /// members need it set.
        /// </summary>
        private CyUSBDevice usb;
        /// <summary>
        /// Control endpoints for ctrl_setProtocolCommand, set only by OpenInterface, with 5000 ms
        /// timeouts.
        /// </summary>
        private CyUSBEndPoint CtrlEP_Out, CtrlEP_In;
        /// <summary>
        /// Streaming endpoints; asyn_FX3 picks one of them for each transfer run.
        /// </summary>
        private CyUSBEndPoint DataEP_Out, DataEP_In;

        // Streaming-Parameter
        private int BufSize;
        /// <summary>
        /// Number of overlapped transfers kept in flight and packets per transfer, both chosen in
        /// asyn_FX3 from the endpoint's maximum packet size.
        /// </summary>
        private int QueueSize;
        private int PPX;
        /// <summary>
        /// Running byte count of the current run: received bytes in receive mode, bytes handed to
        /// BeginDataXfer in send mode.
        /// </summary>
        private double XferBytes;
        /// <summary>
        /// Set by XferData or handleRxData to end the loop and read by the receive methods
        /// afterwards.
        /// </summary>
        private bool XferError;
        private bool RxNTx;
        private CyUSBEndPoint DataEP;
        /// <summary>
        /// File objects are only open during fx3_saveData2File or fx3_readFile2Data.
        /// </summary>
        private FileStream filestream;
        private BinaryWriter filewriter;
        private BinaryReader filereader;
        /// <summary>
        /// Limits for the current run; which one applies depends on FX3_Access_ms.
        /// </summary>
        private uint FX3_IO_milliseconds;
        private uint FX3_IO_bytes;
        /// <summary>
        /// Array source or target when FX3_Access2File is false.
        /// </summary>
        private byte[] FX3_Read_Array;
        private byte[] FX3_Write_Array;
        /// <summary>
        /// Selects the stop rule: elapsed time against FX3_IO_milliseconds, or XferBytes against
        /// FX3_IO_bytes.
        /// </summary>
        private bool FX3_Access_ms;
        private bool FX3_Access2File;
        /// <summary>
        /// Start time of the transfer loop, used by checkStopCondition in millisecond mode.
        /// </summary>
        private DateTime t0;

        public IO_Interface_USB(string io_interface, bool info)
        {
            _io_interface = io_interface;
            this.info = info;
        }

        public string io_interface
        {
            get { return _io_interface; }
            set { _io_interface = value; }
        }

        // Interface-Treiber auf gewünschten USB-Device öffnen
        //
        public bool OpenInterface( )
        {
            try
            {
                // A device must match vendor and product ID, the exact manufacturer string and a
                // product name prefix.
                USBDeviceList usbDeviceList = new USBDeviceList(CyConst.DEVICES_CYUSB);
                for(int i=0; i<usbDeviceList.Count; i++)
                {
                    if( (Protocol_Constants.cyboot_VID == usbDeviceList[i].VendorID) && (Protocol_Constants.cyboot_PID == usbDeviceList[i].ProductID) &&
                        usbDeviceList[i].Manufacturer.Equals("TorroVia") && usbDeviceList[i].Product.StartsWith("DeltaBoard") )
                    {
                        // Interface öffnen
                        usb = usbDeviceList[i] as CyUSBDevice;

                        // Device Endpoints auslesen
                        CtrlEP_Out = usb.EndPointOf(Protocol_Constants.CtrlEP_Out_Nr);
                        CtrlEP_In  = usb.EndPointOf(Protocol_Constants.CtrlEP_In_Nr);
                        DataEP_Out = usb.EndPointOf(Protocol_Constants.DataEP_Out_Nr);
                        DataEP_In  = usb.EndPointOf(Protocol_Constants.DataEP_In_Nr);
                        // If any endpoint is missing the scan goes on, with usb still pointing at
                        // this device; false comes only when no later device qualifies.
                        if(null != CtrlEP_Out && null != CtrlEP_In && null != DataEP_Out && null != DataEP_In )
                        {
                            // Control endpoints wait up to 5000 ms per transfer, data endpoints
                            // 500 ms.
                            CtrlEP_Out.TimeOut = 5000;
                            CtrlEP_In.TimeOut  = 5000;
                            DataEP_Out.TimeOut = 500;
                            DataEP_In.TimeOut  = 500;

                            return true;
                        }
                        else
                        {
                            // FX3-Programmer-Device ist nicht konfiguriert
                            if(info)
                                Console.WriteLine("... Fehler bei der Endpoint-Konfiguration ...");
                        }
                    }
                }

                return false;
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                return false;
            }
        }

        // allgemeiner Interface-Treiber auf gewünschten USB-Device öffnen
        //
        public bool OpenGeneralInterface( )
        {
            // Matches on vendor and product ID alone and looks up no endpoints, so afterwards only
            // members that use usb directly work: firmware download, vendor requests and
            // getInterfaceParameter. Exceptions from the scan are not caught here.
            USBDeviceList usbDeviceList = new USBDeviceList(CyConst.DEVICES_CYUSB);
            for(int i=0; i<usbDeviceList.Count; i++)
            {
                if((Protocol_Constants.cyboot_VID == usbDeviceList[i].VendorID) && (Protocol_Constants.cyboot_PID == usbDeviceList[i].ProductID))
                {
                    // Interface öffnen
                    usb = usbDeviceList[i] as CyUSBDevice;
                    return true;
                }
            }

            return false;
        }

        // Schließen des Interface-Treibers
        //
        public bool CloseInterface( )
        {
            if(usb != null)
            {
                // Calling this again does nothing once usb is null, and the result is always true.
                usb.Dispose();
                usb = null;
            }

    	    return true;
        }

        // Flashen der Firmware
        // erlaubte Parameter für target "EEPROM" / "RAM"
        //
        public bool FlashFirmware(String filepath, String target )
        {
            // ".img" Datei flashen, nur im RAM möglich
            if(target.Equals("RAM"))
            {
                // The explicit cast throws when the opened device is not a CyFX3Device; the RAM
                // download itself is done by the library.
                FX3_FWDWNLOAD_ERROR_CODE status = ((CyFX3Device) usb).DownloadFw(filepath, FX3_FWDWNLOAD_MEDIA_TYPE.RAM);
                if(status != FX3_FWDWNLOAD_ERROR_CODE.SUCCESS)
                {
                    if(info)
                        Console.WriteLine("  -> Error Code: " + status.ToString());
                    return false;
                }
            }

            // ".iic" Datei flashen, nur im EEPROM möglich
            if(target.Equals("EEPROM"))
            {
                // Daten vorbereiten
                using FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
                // The file goes out in 1024-byte vendor requests, and addr is both the file offset
                // and the EEPROM address.
                int filelength = (int) fileStream.Length;
                int addr = 0, addr_stream, writelength;

                // Daten in 1kB großen Paketen über Control-Endpoint 0 schreiben
                byte[] buffer = new byte[1024];
                // From 64 kB on, 0x04 is passed as the request value and the address is cut to 16
                // bits: the chunk at 64512 goes out with value 0 and index 64512, the next at
                // 65536 with value 4 and index 0.
                do
                {
                    // Dateien lesen
                    writelength = fileStream.Read(buffer, 0, (filelength-addr<1024?filelength-addr:1024));

                    // Endadresse prüfen und gegebenenfalls verändern
                    if(addr>=0xFFFF)
                        addr_stream = 0x04;
                    else
                        addr_stream = 0x00;

                    // Info
                    if(info)
                        Console.Write(".");

                    // Daten senden
                    if(!VendorRequest(Protocol_Constants.WRITE_I2C_EEPROM, 0x00, (ushort) addr_stream, (ushort) addr, writelength, buffer))
                    {
                        // A failed request ends the download with false, and earlier chunks remain
                        // written.
                        fileStream.Close();
                        return false;
                    }
                    addr += writelength;
                }
                while (addr < filelength);
                
                // Info
                if(info)
                    Console.WriteLine(".");
                
                // Datei schließen
                fileStream.Close();
            }

            // Any target other than "RAM" or "EEPROM" does nothing and still yields true.
            return true;
        }
        // Interface-Parameter auslesen
        //
        public bool getInterfaceParameter(out string[] parameter)
        {
            // Needs usb from an open call and returns the device's manufacturer and product
            // strings.
            parameter = new string[2];
            parameter[0] = usb.Manufacturer;
            parameter[1] = usb.Product;

            return true;
        }

        // Vendor-Request Interface (nur für erfahrene User)
        //
        public bool VendorRequest(byte command, byte direction, ushort i2c_slave_address, ushort i2c_memory_address, int len, byte[] data)
        {
            // Control-Endpoint
            CyControlEndPoint ctrlEP = usb.ControlEndPt;

            // Interface-Parameter setzen
            ctrlEP.Target  = CyConst.TGT_DEVICE;
            // The request goes to the device on control endpoint 0, with the slave address in the
            // setup Value field and the memory address in Index; FlashFirmware passes direction
            // 0x00 for its writes.
            ctrlEP.ReqType = CyConst.REQ_VENDOR;
            ctrlEP.Value   = i2c_slave_address;
            ctrlEP.Index   = i2c_memory_address;
            ctrlEP.Direction = direction;
            ctrlEP.ReqCode = command;

            // Daten transferieren
            return ctrlEP.XferData(ref data, ref len);
        }

        // Daten über den Control-Endpoint zum FX3 Deltaboard senden
        //
        public bool ctrl_setProtocolCommand(byte[] requestbuffer, out byte[] receivebuffer)
        {
            // variable declaration
            int bufferlength = Protocol_Constants.tx_ctrl_packetsize;
            int tx_length;
            bool new_length = false;
            byte[] buffer = new byte[Protocol_Constants.tx_ctrl_packetsize];
            byte[] tempbuffer = new byte[CtrlEP_In.MaxPktSize];
            // receivebuffer starts at twice the IN endpoint's maximum packet size to hold the
            // reads made while collecting the header, and it is resized once the length is known.
            receivebuffer = new byte[2*CtrlEP_In.MaxPktSize];
            try
            {
                // Daten-Kommando senden
                uint addr = 0;
                // The request goes out in pieces of at most 1024 bytes, and a failed piece returns
                // false at once.
                while (addr < requestbuffer.Length)
                {
                    // load data
                    if((requestbuffer.Length-addr) > Protocol_Constants.tx_ctrl_packetsize)
                        tx_length = Protocol_Constants.tx_ctrl_packetsize;
                    else
                        tx_length = requestbuffer.Length-(int) addr;
                    Array.Copy(requestbuffer, addr, buffer, 0, tx_length);

                    // send data
                    // send write request
                    if (!CtrlEP_Out.XferData(ref buffer, ref tx_length))
                    {   
                        if( (requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                            if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                                if(info)
                                    Console.WriteLine(".");

                        return false;
                    }
                    addr += (uint) tx_length;
                    if ((requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.Write(".");
                }

                // Daten-Kommando empfangen
                // Header empfangen
                addr = 0;
                // Reads IN transfers until at least 11 bytes are collected. A transfer may already
                // carry payload past the header, which stays in place and counts toward addr.
                // XferData overwrites bufferlength with the received count, which becomes the
                // request size of the next read.
                while (addr < 11)
                {
                    if(!CtrlEP_In.XferData(ref tempbuffer, ref bufferlength))
                    {
                        if( (requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                            if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                                if(info)
                                    Console.WriteLine(".");

                        return false;
                    }
                    Array.Copy(tempbuffer, 0, receivebuffer, addr, bufferlength);
                    addr += (uint) bufferlength;
                    if ((requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.Write(".");
                    Thread.Sleep(10);
                }

                // Header prüfen 
                if ((receivebuffer[0]!=0xAB) || (receivebuffer[10]!=0xBA))
                {
                    if( (requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.WriteLine(".");

                    return false;
                }

                // Datenlänge
                uint tx_size = (((uint) receivebuffer[ 9]<<24)&0xFF000000 |
                                ((uint) receivebuffer[ 8]<<16)&0x00FF0000 |
                                ((uint) receivebuffer[ 7]<<8 )&0x0000FF00 |
                                ((uint) receivebuffer[ 6]    )&0x000000FF);
                // The payload length comes from bytes 6 to 9, least significant first, as an
                // unsigned value; the bound keeps 11 + tx_size within int for the resize.
                if (tx_size > (uint)(int.MaxValue - 11))
                {
                    if( (requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.WriteLine(".");

                    return false;
                }
                // Array.Resize keeps the bytes already collected, and reading continues at addr.
                Array.Resize<byte>(ref receivebuffer, 11+ (int) tx_size);
                
                // restliche Daten empfangen
                while (addr < tx_size+11)
                {
                    // special case: last data paket
                    if(tx_size+11-addr > Protocol_Constants.tx_ctrl_packetsize)
                        bufferlength = Protocol_Constants.tx_ctrl_packetsize;
                    else
                    {
                        // For the final piece the request is rounded up to a multiple of 4, so 13
                        // outstanding bytes are requested as 16.
                        bufferlength = (int) (tx_size+11-addr);
                        if((bufferlength%4)!=0)
                            bufferlength = ((bufferlength/4)+1)*4;
                        // new_length marks that the rounded request may return more bytes than
                        // belong to the reply; after the read the count is trimmed back, so in the
                        // example only 13 are copied.
                        new_length = true;
                    }
                    
                    //  empfangen
                    if (!CtrlEP_In.XferData(ref tempbuffer, ref bufferlength))
                    {
                        if( (requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                            if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                                if(info)
                                    Console.WriteLine(".");

                        return false;
                    }

                    // special case: last data paket
                    if((new_length==true) && (bufferlength >= (tx_size+11-addr)))
                        bufferlength = (int)(tx_size+11-addr);

                    // copy in buffer
                    Array.Copy(tempbuffer, 0, receivebuffer, addr, bufferlength);
                    addr += (uint) bufferlength;
                    if ((requestbuffer[1]==Protocol_Constants.id_deltaboard) && (requestbuffer[2]==Protocol_Constants.id_steuereinheit))
                        if( (requestbuffer[5]==Protocol_Constants.cmd_writeflash) || (requestbuffer[5]==Protocol_Constants.cmd_ctrl_rekonf_direct) || (requestbuffer[5]==Protocol_Constants.cmd_readflash))
                            if(info)
                                Console.Write(".");
                    // Each read is followed by a 10 ms pause, as in the header loop.
                    Thread.Sleep(10);
                }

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

        // Daten vom Data-Endpoint in ein Array lesen
        //
        public bool stream_getData_array(uint numberOfBytes, out byte[] byte_array)
        {
            // The fields are set before asyn_FX3 because the transfer loop reads them.
            // handleRxData fills FX3_Read_Array, which is then copied to the caller.
            FX3_Access_ms = false;
            FX3_Access2File = false;
            FX3_IO_bytes = numberOfBytes;
            FX3_Read_Array = new byte[numberOfBytes];
            byte_array = new byte[numberOfBytes];

            asyn_FX3(true);
            // XferError comes from a failed receive in byte mode or from handleRxData, and no
            // partial data is returned then.
            if (XferError)
                return false;

            try
            {
                Array.Copy(FX3_Read_Array, byte_array, numberOfBytes);
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                return false;
            }

            return true;
        }

        // Daten vom Data-Endpoint in eine Datei schreiben (Anzahl Bytes)
        //
        public bool stream_getData_size(uint numberOfBytes, string filepath)
        {
            // File target with a byte limit; fx3_saveData2File creates and fills the file.
            FX3_Access_ms = false;
            FX3_Access2File = true;
            FX3_IO_bytes = numberOfBytes;

            return fx3_saveData2File(filepath);
        }

        // Daten vom Data-Endpoint in eine Datei schreiben (Dauer in ms)
        //
        public bool stream_getData_ms(uint milliseconds, string filepath)
        {
            // Time limit: receiving runs until the given milliseconds have passed, writing whole
            // packets to the file.
            FX3_Access_ms = true;
            FX3_Access2File = true;
            FX3_IO_milliseconds = milliseconds;

            return fx3_saveData2File(filepath);
        }

        // Daten aus einem Array zum Data-Endpoint senden
        //
        public bool stream_setData_array(uint numberOfBytes, byte[] byte_array)
        {
            FX3_Access_ms = false;
            FX3_Access2File = false;
            FX3_IO_bytes = numberOfBytes;
            // The caller's data is copied first and generateTxData slices it into transfers; a
            // byte_array shorter than numberOfBytes makes the copy throw, which returns false
            // before any transfer starts.
            FX3_Write_Array = new byte[numberOfBytes];

            try
            {
                Array.Copy(byte_array, FX3_Write_Array, numberOfBytes);
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                return false;
            }

            asyn_FX3(false);
            return true;
        }

        // Daten aus einer Datei zum Data-Endpoint senden (Anzahl Bytes)
        //
        public bool stream_setData_size(uint numberOfBytes, string filepath)
        {
            // File source with a byte limit; stops early when the file ends first.
            FX3_Access_ms = false;
            FX3_Access2File = true;
            FX3_IO_bytes = numberOfBytes;

            return fx3_readFile2Data(filepath);
        }

        // Daten aus einer Datei zum Data-Endpoint senden (Dauer in ms)
        //
        public bool stream_setData_ms(uint milliseconds, string filepath)
        {
            // Sends file contents until the time has passed or the file ends, in which case
            // generateTxData sets FX3_IO_milliseconds to 0.
            FX3_Access_ms = true;
            FX3_Access2File = true;
            FX3_IO_milliseconds = milliseconds;

            return fx3_readFile2Data(filepath);
        }

        // Zieldatei anlegen und Empfang starten
        //
        private bool fx3_saveData2File(string filepath)
        {
            try
            {
                // An existing file is deleted and recreated, so each call starts from an empty
                // file.
                if (File.Exists(filepath))
                    File.Delete(filepath);

                filestream = new FileStream(filepath, FileMode.Create, FileAccess.Write);
                filewriter = new BinaryWriter(filestream);

                // The whole receive runs synchronously, so on return the file holds everything
                // handleRxData wrote.
                asyn_FX3(true);

                filewriter.Close();
                filestream.Close();
                // The result reflects the transfer outcome as well as the file handling.
                return !XferError;
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                if (filewriter != null)
                    filewriter.Close();
                if (filestream != null)
                    filestream.Close();
                return false;
            }
        }

        // empfangenes Datenpaket weiterverarbeiten
        //
        private void handleRxData(ref byte[] packet, int packetlength)
        {
            try
            {
                // beim letzten Paket nur die angeforderten Bytes übernehmen
                int validlength = (FX3_IO_bytes >= XferBytes) ? packetlength : (int)(packetlength + FX3_IO_bytes - XferBytes);

                // In millisecond mode whole packets are written because there is no byte limit,
                // and the array target is not served.
                if (FX3_Access_ms)
                {
                    if (FX3_Access2File)
                        filewriter.Write(packet, 0, packetlength);
                }
                else if (FX3_Access2File)
                {
                    filewriter.Write(packet, 0, validlength);
                }
                else
                {
                    // XferBytes - packetlength is where this packet starts; in the example that is
                    // 98304, and 98304 + 1696 ends exactly at 100000.
                    Array.Copy(packet, 0, FX3_Read_Array, (int)XferBytes - packetlength, validlength);
                }
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                // A failure here ends the transfer loop through XferError.
                XferError = true;
            }
        }

        // Quelldatei öffnen und Senden starten
        //
        private bool fx3_readFile2Data(string filepath)
        {
            try
            {
                // A missing source file returns false without touching the device.
                if (!File.Exists(filepath))
                    return false;

                filestream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
                filereader = new BinaryReader(filestream);

                asyn_FX3(false);

                filereader.Close();
                filestream.Close();
                // True once the loop has ended; XferError does not enter this result.
                return true;
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
                if (filereader != null)
                    filereader.Close();
                if (filestream != null)
                    filestream.Close();
                return false;
            }
        }

        // nächstes zu sendendes Datenpaket erzeugen
        //
        private void generateTxData(int length, out byte[] packet, out int packetlength)
        {
            // Returns null and 0 when nothing is left to send or reading fails.
            packet = null;
            packetlength = 0;
            try
            {
                if (FX3_Access_ms)
                {
                    if (FX3_Access2File)
                    {
                        // In millisecond mode each packet is read at full length, and a short read
                        // at the file end sends only the bytes read.
                        packet = new byte[length];
                        packetlength = filereader.Read(packet, 0, packet.Length);
                        if (packetlength == 0)
                        {
                            if (info)
                                Console.WriteLine("... end of source file ...");
                            // A limit of 0 makes checkStopCondition end the loop at its next
                            // check.
                            FX3_IO_milliseconds = 0;
                        }
                    }
                }
                else if (XferBytes < FX3_IO_bytes)
                {
                    int nextlength;
                    // In byte mode the packet is the smaller of length and the bytes still owed,
                    // so 100000 bytes with 32768-byte transfers give three full packets and then
                    // 1696.
                    if (FX3_IO_bytes - XferBytes >= length)
                        nextlength = length;
                    else
                        nextlength = (int)(FX3_IO_bytes - XferBytes);

                    packet = new byte[nextlength];
                    if (FX3_Access2File)
                    {
                        packetlength = filereader.Read(packet, 0, packet.Length);
                        if (packetlength == 0)
                        {
                            if (info)
                                Console.WriteLine("... end of source file ...");
                            // Zeroing the byte limit likewise stops the loop when the file is
                            // shorter than numberOfBytes.
                            FX3_IO_bytes = 0;
                        }
                    }
                    else
                    {
                        packetlength = nextlength;
                        // XferBytes is the offset of the next unsent byte in FX3_Write_Array,
                        // because XferData adds each queued length.
                        Array.Copy(FX3_Write_Array, (int)XferBytes, packet, 0, packet.Length);
                    }
                }
            }
            catch (Exception)
            {
                if (info)
                    Console.WriteLine("... command exception ...");
            }
        }

        // Abbruchbedingung des Transfers prüfen
        //
        private bool checkStopCondition()
        {
            // The time limit is measured from t0, which XferData sets when the loop starts.
            if (FX3_Access_ms)
            {
                if ((DateTime.Now - t0).TotalMilliseconds >= FX3_IO_milliseconds)
                    return true;
            }
            else if (XferBytes >= FX3_IO_bytes)
            {
                return true;
            }

            return false;
        }

        // asynchronen Transfer über den Data-Endpoint durchführen
        // RxNTx = true: empfangen, false: senden
        //
        public void asyn_FX3(bool RxNTx)
        {
            // The direction is kept in a field because LockNLoad and XferData branch on it.
            this.RxNTx = RxNTx;
            if (RxNTx)
                DataEP = DataEP_In;
            else
                DataEP = DataEP_Out;

            // An endpoint with 16384-byte packets gets 2 packets per transfer and 32 queued
            // transfers. Any other size gets 16 packets and 4 transfers, so 1024-byte packets give
            // 16384-byte transfers.
            if (DataEP.MaxPktSize == 16384)
            {
                PPX = 2;
                QueueSize = 32;
            }
            else
            {
                PPX = 16;
                QueueSize = 4;
            }

            BufSize = DataEP.MaxPktSize * PPX;
            // Each queued transfer is BufSize bytes.
            DataEP.XferSize = BufSize;

            // One command buffer, data buffer, overlapped area and packet-info array per queue
            // slot; LockNLoad allocates the rows.
            byte[][] cmdBufs = new byte[QueueSize][];
            byte[][] xferBufs = new byte[QueueSize][];
            byte[][] ovLaps = new byte[QueueSize][];
            ISO_PKT_INFO[][] pktsInfo = new ISO_PKT_INFO[QueueSize][];

            GCHandle cmdHandle = GCHandle.Alloc(cmdBufs[0], GCHandleType.Pinned);
            GCHandle xferHandle = GCHandle.Alloc(xferBufs[0], GCHandleType.Pinned);
            GCHandle ovHandle = GCHandle.Alloc(ovLaps[0], GCHandleType.Pinned);
            GCHandle pktHandle = GCHandle.Alloc(pktsInfo[0], GCHandleType.Pinned);

            try
            {
                // A NullReferenceException from the run is caught and ignored here, while other
                // exceptions propagate to the stream_* caller.
                LockNLoad(cmdBufs, xferBufs, ovLaps, pktsInfo);
            }
            catch (NullReferenceException e)
            {
                e.GetBaseException();
            }

            cmdHandle.Free();
            xferHandle.Free();
            ovHandle.Free();
            pktHandle.Free();
        }

        // Puffer anlegen, fixieren und die ersten Transfers in die Warteschlange stellen
        //
        public unsafe void LockNLoad(byte[][] cBufs, byte[][] xBufs, byte[][] oLaps, ISO_PKT_INFO[][] pktsInfo)
        {
            int len;
            GCHandle[] cmdHandles = new GCHandle[QueueSize];
            GCHandle[] xferHandles = new GCHandle[QueueSize];
            GCHandle[] pktHandles = new GCHandle[QueueSize];
            GCHandle[] ovHandles = new GCHandle[QueueSize];

            for (int i = 0; i < QueueSize; i++)
            {
                // Command buffers are 38 bytes, plus BufSize when the endpoint runs in buffered
                // mode; the overlapped area is at least the size of an OVERLAPPED structure.
                cBufs[i] = new byte[38 + ((DataEP.XferMode == XMODE.BUFFERED) ? BufSize : 0)];
                xBufs[i] = new byte[BufSize];
                oLaps[i] = new byte[Math.Max(CyConst.OverlapSignalAllocSize, sizeof(OVERLAPPED))];
                pktsInfo[i] = new ISO_PKT_INFO[PPX];

                // Every buffer is pinned because the driver uses it asynchronously until its
                // transfer completes, and the pins last until XferData returns.
                cmdHandles[i] = GCHandle.Alloc(cBufs[i], GCHandleType.Pinned);
                xferHandles[i] = GCHandle.Alloc(xBufs[i], GCHandleType.Pinned);
                pktHandles[i] = GCHandle.Alloc(pktsInfo[i], GCHandleType.Pinned);
                ovHandles[i] = GCHandle.Alloc(oLaps[i], GCHandleType.Pinned);

                // Event für die Overlapped-Struktur anlegen
                OVERLAPPED ovLap = (OVERLAPPED)Marshal.PtrToStructure(ovHandles[i].AddrOfPinnedObject(), typeof(OVERLAPPED));
                // Each slot gets its own event, written back into the pinned overlapped area, and
                // XferData waits on it.
                ovLap.hEvent = PInvoke.CreateEvent(0, 0, 0, 0);
                Marshal.StructureToPtr(ovLap, ovHandles[i].AddrOfPinnedObject(), true);

                // Receive transfers are queued at full size. Send transfers are queued empty, so
                // the first pass over the queue carries no payload and data starts as
                // generateTxData refills the slots.
                if (RxNTx)
                    len = BufSize;
                else
                    len = 0;
                DataEP.BeginDataXfer(ref cBufs[i], ref xBufs[i], ref len, ref oLaps[i]);
            }

            // Events and pins are released only after XferData has returned and aborted the
            // endpoint.
            XferData(cBufs, xBufs, oLaps, pktsInfo, ovHandles);

            // Events schließen und Puffer freigeben
            for (int i = 0; i < QueueSize; i++)
            {
                OVERLAPPED ovLap = (OVERLAPPED)Marshal.PtrToStructure(ovHandles[i].AddrOfPinnedObject(), typeof(OVERLAPPED));
                PInvoke.CloseHandle(ovLap.hEvent);

                cmdHandles[i].Free();
                xferHandles[i].Free();
                pktHandles[i].Free();
                ovHandles[i].Free();

                cBufs[i] = null;
                xBufs[i] = null;
                oLaps[i] = null;
            }

            GC.Collect();
        }

        // Transferschleife bis zur Abbruchbedingung
        //
        public void XferData(byte[][] cBufs, byte[][] xBufs, byte[][] oLaps, ISO_PKT_INFO[][] pktsInfo, GCHandle[] handleOverlap)
        {
            // Index of the slot being serviced, cycling through the queue in the order the
            // transfers were started.
            int k = 0;
            int len = 0;
            XferBytes = 0;
            XferError = false;
            OVERLAPPED ovLap;

            uint timeout;
            // A receive slot waits at most 500 ms and a send slot 100000 ms before the endpoint is
            // aborted.
            if (RxNTx)
                timeout = 500;
            else
                timeout = 100000;

            t0 = DateTime.Now;
            while (!XferError && !checkStopCondition())
            {
                ovLap = (OVERLAPPED)Marshal.PtrToStructure(handleOverlap[k].AddrOfPinnedObject(), typeof(OVERLAPPED));
                // On timeout the endpoint is aborted and the event is awaited once more, so the
                // slot's transfer is wound up before its buffers are reused.
                if (!DataEP.WaitForXfer(ovLap.hEvent, timeout))
                {
                    DataEP.Abort();
                    PInvoke.WaitForSingleObject(ovLap.hEvent, timeout);
                }

                // len receives the count the driver reports for this slot, and only receive mode
                // counts and forwards it. A failed receive ends the loop in byte mode, while in
                // millisecond mode it is skipped.
                if (DataEP.FinishDataXfer(ref cBufs[k], ref xBufs[k], ref len, ref oLaps[k]) && RxNTx)
                {
                    XferBytes += len;
                    handleRxData(ref xBufs[k], len);
                }
                // beim Empfang nach Anzahl Bytes beendet ein fehlgeschlagener Transfer den Empfang
                else if (RxNTx && !FX3_Access_ms)
                    XferError = true;

                // nächsten Transfer vorbereiten
                if (RxNTx)
                    len = BufSize;
                else
                    generateTxData(BufSize, out xBufs[k], out len);

                // The slot is queued again at once, so QueueSize transfers stay outstanding; in
                // send mode the queued length counts immediately, and checkStopCondition compares
                // that count with FX3_IO_bytes.
                DataEP.BeginDataXfer(ref cBufs[k], ref xBufs[k], ref len, ref oLaps[k]);
                if (!RxNTx)
                    XferBytes += len;

                // Wraps to slot 0 after the last slot.
                k++;
                if (k == QueueSize)
                    k = 0;

                Thread.Sleep(0);
            }

            // After the loop a 100 ms pause follows, then Abort cancels the transfers still
            // queued.
            Thread.Sleep(100);
            DataEP.Abort();
        }
    }
}
