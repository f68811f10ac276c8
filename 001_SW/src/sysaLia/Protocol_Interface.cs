/*
 * Builds, sends and checks frames of a request/response protocol over a transport picked from the
 * connection text at construction. Each framed command fills an 11-byte header, then the payload:
 * start marker 0xAB, destination board, target, source pc, interface id, command, a 32-bit
 * little-endian payload length and end marker 0xBA. The transport's ctrl_setProtocolCommand
 * returns the reply, which is accepted only if its header mirrors the request with the two address
 * pairs swapped and its length field matches the bytes after the header. Failures and exceptions
 * end as false, logged when info is set; firmware calls go straight to the transport.
 */
using System;
using System.IO;

namespace sysaLia
{
    /// <summary>
    /// One instance holds one transport and the logging flag; every method builds its own frame, so
    /// no frame state carries over between calls.
    /// </summary>
    internal class Protocol_Interface
    {

        /// <summary>
        /// Public so callers can open, close or stream on the same transport the command methods
        /// use; the constructor assigns it from the connection text.
        /// </summary>
        public IO_Interface io_if;
        /// <summary>
        /// When true, methods print timestamped command and feedback lines to the console; results
        /// are the same either way.
        /// </summary>
        private bool info;


        //#########################################
        //#  Constructor / Destructor
        //#########################################

        public Protocol_Interface(string io, bool info)
        {
            // A null argument becomes the empty string so the StartsWith and Equals tests below
            // cannot throw; it then falls through to the LAN transport.
            if (io == null)
                io = "";

            // Prefix match: "COM3" or "COM12" selects the serial transport.
            if (io.StartsWith("COM"))
            {
                io_if = new IO_Interface_COM(io, info);
            }
            else if (io.Equals("usb"))
            {
                // Only the exact lowercase text usb selects USB; "USB" or "usb0" falls through to
                // LAN.
                io_if = new IO_Interface_USB(io, info);
            }
            else
            {
                // Any other text is taken as a LAN target and passed on unchanged, along with the
                // info flag.
                io_if = new IO_Interface_LAN(io, info);
            }

            // Kept for this class's own logging; the transport already received the same flag
            // above.
            this.info = info;
        }


        //#####################################
        //#   TEMPLATE FUNCTION
        //#####################################

        public bool protocol_template(byte target, byte command, byte[] attachment, out byte[] feedback)
        {
            // Preset so the out parameter is assigned on every path; after a failure the caller
            // gets these 1024 zero bytes, not an empty array.
            feedback = new byte[1024];
            // A null attachment throws on its Length below and ends in the catch, returning false.
            try
            {
                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[11 + attachment.Length];
                // Start marker; the reply must repeat it in byte 0, and the end marker 0xBA in
                // byte 10.
                request_byte[0] = 0xAB;
                // Bytes 1 and 2 are the destination pair (board, target), bytes 3 and 4 the source
                // pair (pc, interface); the reply must carry them swapped, source pair first.
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = target;
                request_byte[3] = Protocol_Constants.id_pc;
                // The interface byte is chosen from the transport's io_interface text with the
                // same prefix and equality tests the constructor uses.
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = command;

                // Payload length, little-endian: 300 bytes gives 0x2C, 0x01, 0x00, 0x00.
                request_byte[6] = (byte)(attachment.Length);
                request_byte[7] = (byte)(attachment.Length >> 8);
                request_byte[8] = (byte)(attachment.Length >> 16);
                request_byte[9] = (byte)(attachment.Length >> 24);

                request_byte[10] = 0xBA;

                // The payload follows the header unchanged from byte 11.
                Array.Copy(attachment, 0, request_byte, 11, attachment.Length);

                /** SEND - RECEIVE **/
                byte[] receive_byte;
                // If the transport reports failure, the reply is not inspected and the method
                // returns false.
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] && receive_byte[10] == request_byte[10])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        // The little-endian length field must equal the bytes after the header: a
                        // 16-byte reply needs 5. A reply under 11 bytes either fails a header
                        // comparison above or throws on an index, which the catch turns into
                        // false.
                        if ((receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            Array.Resize(ref feedback, (receive_byte.Length - 11));
                            Array.Copy(receive_byte, 11, feedback, 0, (receive_byte.Length - 11));

                            return true;
                        }
                    }
                }
                // Reached on transport failure or on a header or length mismatch, with feedback
                // still the preset buffer.
                return false;
            }
            catch (Exception)
            {
                // Exceptions from framing or the transport are swallowed; the caller sees only
                // false.
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        //#####################################
        //#   FUNCTIONS
        //#####################################

        public bool sendHeartbeat(byte target)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Heartbeat");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[11];
                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = target;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_heartbeat;

                // No payload: the length field is zero and the frame is only the 11-byte header.
                request_byte[6] = 0x00;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                // Accepted only as an exact 11-byte echo with addresses swapped and a zero length
                // field, so a reply carrying any payload fails. Checking Length first keeps a
                // short reply from throwing.
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte.Length == 11 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] && receive_byte[6] == request_byte[6] && receive_byte[7] == request_byte[7] && receive_byte[8] == request_byte[8] && receive_byte[9] == request_byte[9] && receive_byte[10] == request_byte[10])
                    {
                        if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Heartbeat ok");
                        return true;
                    }
                }

                // Transport failure and any mismatch both land here.
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Heartbeat FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Heartbeat FAILED");
                return false;
            }
        }


        /// <summary>
        /// Fetches a variable-length block from target; the reply's last byte must be 0 and is
        /// stripped before the rest is returned.
        /// </summary>
        public bool readDebugValues(byte target, out byte[] value_array)
        {
            // Empty, not null, so callers get a usable array on every failure path.
            value_array = new byte[0];
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Read Debug Values");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[11];
                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = target;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_debuginfo;

                request_byte[6] = 0x00;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                // Header checked as in protocol_template; unlike the heartbeat, the reply size is
                // free and set by its length field.
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] && receive_byte[10] == request_byte[10])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        // The payload must end in a zero byte that is counted in the length field.
                        // A header-only reply fails here because its last byte is the 0xBA marker,
                        // so num is at least 1 below and num - 1 cannot go negative.
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            value_array = new byte[num - 1];
                            Array.Copy(receive_byte, 11, value_array, 0, num - 1);

                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Read Debug Values ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Read Debug Values FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Read Debug Values FAILED");
                return false;
            }
        }



        /// <summary>
        /// Payload-free command; success needs a one-byte zero payload in the reply.
        /// </summary>
        public bool resetDebugValues(byte target)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reset Debug Values");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[11];
                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = target;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_debugreset;

                request_byte[6] = 0x00;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                // The reply must be exactly 12 bytes with length field 1, so it carries one
                // payload byte.
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte.Length == 12 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] && receive_byte[6] == 0x01 && receive_byte[7] == 0x00 && receive_byte[8] == 0x00 && receive_byte[9] == 0x00 && receive_byte[10] == request_byte[10])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        // With size and length already fixed, this test reduces to that single
                        // payload byte being 0; any other value counts as failure.
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reset Debug Values ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reset Debug Values FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reset Debug Values FAILED");
                return false;
            }
        }



        /// <summary>
        /// Asks target for bytenumber bytes at offset of memory id and writes the reply payload,
        /// minus its trailing zero, to file.
        /// </summary>
        public bool readFlashMemory(byte target, byte id, int offset, int bytenumber, string file)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Read Flash");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[20];
                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = target;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_readflash;

                // Payload length 9: one id byte, a 32-bit offset and a 32-bit byte count.
                request_byte[6] = 0x09;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;

                // Payload: id at 11, then offset and bytenumber little-endian; offset 0x1000 is
                // sent as 00 10 00 00.
                request_byte[11] = id;
                request_byte[12] = (byte)offset;
                request_byte[13] = (byte)(offset >> 8);
                request_byte[14] = (byte)(offset >> 16);
                request_byte[15] = (byte)(offset >> 24);
                request_byte[16] = (byte)bytenumber;
                request_byte[17] = (byte)(bytenumber >> 8);
                request_byte[18] = (byte)(bytenumber >> 16);
                request_byte[19] = (byte)(bytenumber >> 24);


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                // The reply size is not fixed; acceptance rests on the mirrored header, a length
                // field matching the bytes after the header and a final zero byte.
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] && receive_byte[10] == request_byte[10])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            using (BinaryWriter bw = new BinaryWriter(File.Open(file, FileMode.Create)))
                            {
                                // Writes num - 1 bytes from index 11, dropping the trailing zero;
                                // the count is not compared with bytenumber.
                                bw.Write(receive_byte, 11, (int)num - 1);
                                bw.Close();
                            }

                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Read Flash ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Read Flash FAILED");
                return false;
            }
            catch (Exception)
            {
                // This catch prints only the exception line, without the FAILED feedback line.
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }



        /// <summary>
        /// Sends file, stripped of its header when id is nonzero, to memory id at offset on target;
        /// for a nonzero id the bytes collected from the header are appended.
        /// </summary>
        public bool writeFlashMemory(byte target, byte id, int offset, string file)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Write Flash");

                /** SKIP HEADER OF RBF FILE **/
                FileInfo f = new FileInfo(file);
                // hlength counts file bytes skipped before the data sent; it stays 0 when id is 0,
                // so the whole file is sent.
                int hlength = 0;
                int vlength = 0;
                // Holds up to 18 bytes taken from header sections 4 and 5; slots not filled stay
                // zero and are still sent.
                byte[] pll_array = new byte[18];
                int pll_array_index = 0;

                // Only a nonzero id walks the header and appends pll_array; id 0 sends the file as
                // is.
                if (id != 0x00)
                {
                    using (BinaryReader b = new BinaryReader(File.Open(file, FileMode.Open)))
                    {
                        // Six sections, each a big-endian 16-bit length then that many bytes;
                        // sections 3 to 5 are each preceded by one more skipped byte.
                        for (int i = 0; i < 6; i++)
                        {
                            if (i > 2)
                            {
                                b.ReadByte();
                                hlength = hlength + 1;
                            }
                            // Big-endian: bytes 0x01 0x2C give 300. C# evaluates the two ReadByte
                            // calls left to right, so the first byte read is the high one.
                            vlength = (((b.ReadByte() << 8) | b.ReadByte()));
                            // Adds the section body plus its two length bytes.
                            hlength = hlength + vlength + 2;
                            for (int ii = 0; ii < vlength; ii++)
                            {
                                // Section 4 fills pll_array up to index 10, section 5 continues up
                                // to 18; if section 4 is shorter than 10, section 5 supplies the
                                // rest.
                                if ((i == 4 && pll_array_index < 10) || (i == 5 && pll_array_index < 18))
                                {
                                    pll_array[pll_array_index] = b.ReadByte();
                                    pll_array_index++;
                                }
                                else
                                {
                                    b.ReadByte();
                                }
                            }
                        }
                        // Five more bytes after the sections are counted but not read, since the
                        // file is read again from the start below. Example: section lengths 4, 4,
                        // 4, 10, 10, 8 give 18 + 13 + 13 + 11 + 5 = 60.
                        hlength = hlength + 5;
                        b.Close();
                    }
                }

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                int plus_pll = (int)f.Length - hlength + 16;
                // plus_pll is the total frame size: 16 bytes of header, id and offset, plus the
                // data, plus 18 for pll_array when id is nonzero.
                if (id != 0x00)
                {
                    plus_pll = plus_pll + 18;
                }
                // Allocated zeroed, so any byte the copies below do not fill stays 0.
                byte[] request_byte = new byte[plus_pll];

                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = target;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_writeflash;

                // The length field counts everything after the 11-byte header: a 1000-byte file
                // with hlength 60 and nonzero id gives a 974-byte frame and length 963, sent as
                // 0xC3 0x03 0x00 0x00.
                request_byte[6] = (byte)(plus_pll - 11);
                request_byte[7] = (byte)((plus_pll - 11) >> 8);
                request_byte[8] = (byte)((plus_pll - 11) >> 16);
                request_byte[9] = (byte)((plus_pll - 11) >> 24);

                request_byte[10] = 0xBA;

                // Payload prefix: id byte, then the 32-bit offset little-endian.
                request_byte[11] = id;
                request_byte[12] = (byte)offset;
                request_byte[13] = (byte)(offset >> 8);
                request_byte[14] = (byte)(offset >> 16);
                request_byte[15] = (byte)(offset >> 24);

                // A second reader from offset 0; the first one was closed after the header walk.
                using (BinaryReader b = new BinaryReader(File.Open(file, FileMode.Open)))
                {
                    // Reads the whole file again and copies everything from hlength on to index
                    // 16. A header larger than the file makes the sizes negative, which throws and
                    // ends as false.
                    Array.Copy(b.ReadBytes((int)f.Length), hlength, request_byte, 16, (int)(f.Length - hlength));
                    b.Close();
                }
                if (id != 0x00)
                {
                    for (int i = 0; i < 18; i++)
                    {
                        // pll_array goes after the data, at 16 plus the data length, as the
                        // frame's last 18 bytes.
                        request_byte[16 + f.Length - hlength + i] = pll_array[i];
                    }
                }

                /** SEND - RECEIVE **/
                byte[] receive_byte;
                // Accepted only as a 12-byte reply with length 1 whose single payload byte is 0.
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte.Length == 12 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] && receive_byte[6] == 0x01 && receive_byte[7] == 0x00 && receive_byte[8] == 0x00 && receive_byte[9] == 0x00 && receive_byte[10] == request_byte[10])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        // With size and length already pinned, only the single payload byte being
                        // 0 is left to decide.
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Write Flash ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Write Flash FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }



        /// <summary>
        /// Sends a one-byte id payload to the fixed unit id_steuereinheit rather than a
        /// caller-given target.
        /// </summary>
        public bool ReKonf_Flash(byte id)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reconfigure FPGA (Flashfile)");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[12];

                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = Protocol_Constants.id_steuereinheit;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_ctrl_rekonf_flash;

                // Length 1: the payload is only the id byte at index 11.
                request_byte[6] = 0x01;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;

                request_byte[11] = id;


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                // The reply must be 13 bytes with length 2: byte 11 must echo the id and byte 12,
                // checked below, must be 0.
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte.Length == 13 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] &&
                        receive_byte[6] == 0x02 && receive_byte[7] == 0x00 && receive_byte[8] == 0x00 && receive_byte[9] == 0x00 && receive_byte[10] == request_byte[10] && receive_byte[11] == request_byte[11])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        // This leaves only byte 12 to check: it must be 0.
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reconfigure FPGA ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reconfigure FPGA FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reconfigure FPGA FAILED");
                return false;
            }
        }

        /// <summary>
        /// Sends file data, minus its header, to id_steuereinheit with the id byte in front.
        /// </summary>
        public bool ReKonf_File(byte id, string file)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reconfigure FPGA (direct)");

                /** SKIP HEADER OF RBF FILE **/
                FileInfo f = new FileInfo(file);
                int hlength = 0;
                int vlength = 0;
                byte[] pll_array = new byte[18];
                int pll_array_index = 0;

                // Unlike writeFlashMemory, the header walk always runs, and the same reader stays
                // open to read the data from where the walk stops.
                using (BinaryReader b = new BinaryReader(File.Open(file, FileMode.Open)))
                {
                    // Same six-section walk as writeFlashMemory; here it also positions the stream
                    // for the data read.
                    for (int i = 0; i < 6; i++)
                    {
                        if (i > 2)
                        {
                            b.ReadByte();
                            hlength = hlength + 1;
                        }
                        vlength = (((b.ReadByte() << 8) | b.ReadByte()));
                        hlength = hlength + vlength + 2;
                        for (int ii = 0; ii < vlength; ii++)
                        {
                            if ((i == 4 && pll_array_index < 10) || (i == 5 && pll_array_index < 18))
                            {
                                pll_array[pll_array_index] = b.ReadByte();
                                pll_array_index++;
                            }
                            else
                            {
                                b.ReadByte();
                            }
                        }
                    }
                    // Reading these five bytes, not just counting them, leaves the stream at the
                    // first data byte.
                    b.ReadBytes(5);
                    hlength = hlength + 5;


                    /** Generate PROTOCOL_COMMAND Structure SEND **/
                    byte[] request_byte = new byte[12 + (int)f.Length - hlength];

                    request_byte[0] = 0xAB;
                    request_byte[1] = Protocol_Constants.id_deltaboard;
                    request_byte[2] = Protocol_Constants.id_steuereinheit;
                    request_byte[3] = Protocol_Constants.id_pc;
                    if (io_if.io_interface.StartsWith("COM"))
                        request_byte[4] = Protocol_Constants.id_uart;
                    else if (io_if.io_interface.Equals("usb"))
                        request_byte[4] = Protocol_Constants.id_usb;
                    else
                        request_byte[4] = Protocol_Constants.id_ethernet;
                    request_byte[5] = Protocol_Constants.cmd_ctrl_rekonf_direct;

                    // Length field is the id byte plus the data: a 1000-byte file with hlength 60
                    // gives 941 and a 952-byte frame.
                    request_byte[6] = (byte)(1 + f.Length - hlength);
                    request_byte[7] = (byte)((1 + f.Length - hlength) >> 8);
                    request_byte[8] = (byte)((1 + f.Length - hlength) >> 16);
                    request_byte[9] = (byte)((1 + f.Length - hlength) >> 24);

                    request_byte[10] = 0xBA;

                    request_byte[11] = id;

                    // Copies the remaining file bytes after the id at index 12; the reader is
                    // closed before the frame is sent.
                    Array.Copy(b.ReadBytes((int)f.Length - hlength), 0, request_byte, 12, f.Length - hlength);
                    b.Close();


                    /** SEND - RECEIVE **/
                    byte[] receive_byte;
                    // Reply rules are those of ReKonf_Flash: 13 bytes, length 2, id echoed in byte
                    // 11, zero in byte 12.
                    if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                    {
                        /** INPUT VALIDATION **/
                        if (receive_byte.Length == 13 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] &&
                            receive_byte[6] == 0x02 && receive_byte[7] == 0x00 && receive_byte[8] == 0x00 && receive_byte[9] == 0x00 && receive_byte[10] == request_byte[10] && receive_byte[11] == request_byte[11])
                        {
                            /** LENGTH VALIDATION **/
                            uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                            if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                            {
                                /** RESULT **/
                                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reconfigure FPGA ok");
                                return true;
                            }
                        }
                    }

                    if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reconfigure FPGA FAILED");
                    return false;
                }
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Reconfigure FPGA FAILED");
                return false;
            }
        }



        /// <summary>
        /// Sends one vector byte to id_steuereinheit; the reply must echo it in byte 11 and end in
        /// a zero byte.
        /// </summary>
        public bool setDebugIOs(byte vector)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Set Debug IO Vector");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[12];

                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = Protocol_Constants.id_steuereinheit;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_ctrl_setios;

                request_byte[6] = 0x01;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;

                request_byte[11] = vector;


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte.Length == 13 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] &&
                        receive_byte[6] == 0x02 && receive_byte[7] == 0x00 && receive_byte[8] == 0x00 && receive_byte[9] == 0x00 && receive_byte[10] == request_byte[10] && receive_byte[11] == request_byte[11])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Set Debug IO Vector ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Set Debug IO Vector FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Set Debug IO Vector FAILED");
                return false;
            }
        }



        /// <summary>
        /// Same frame and reply rules as setDebugIOs, with the id byte as payload and
        /// cmd_ctrl_routeuart as command.
        /// </summary>
        public bool routeUART(byte id)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - route UART connection");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[12];

                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = Protocol_Constants.id_steuereinheit;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_ctrl_routeuart;

                request_byte[6] = 0x01;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;

                request_byte[11] = id;


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte.Length == 13 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] &&
                        receive_byte[6] == 0x02 && receive_byte[7] == 0x00 && receive_byte[8] == 0x00 && receive_byte[9] == 0x00 && receive_byte[10] == request_byte[10] && receive_byte[11] == request_byte[11])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - route UART connection ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - route UART connection FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Set Debug IO Vector FAILED");
                return false;
            }
        }




        /// <summary>
        /// Passes straight to io_if.FlashFirmware, which takes the path first and the target
        /// second, the reverse of this method's parameters; no protocol frame is built.
        /// </summary>
        public bool FlashFX3Firmware(string target, string fx3_firmware_path)
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Flash Firmware");

                // Calling CyUsb Wrapper for FX3 Firmware
                if (!io_if.FlashFirmware(fx3_firmware_path, target))
                {
                    if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Flash Firmware FAILED");
                    return false;
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Flash Firmware ok");
                return true;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Flash Firmware FAILED");
                return false;
            }
        }


        /// <summary>
        /// Has no try block, so transport exceptions reach the caller; the transport's bool result
        /// is dropped, and values holds whatever the transport set.
        /// </summary>
        public void readFX3FirmwareParameter(out string[] values)
        {
            // Calling CyUsb Wrapper for FX3 Firmware
            io_if.getInterfaceParameter(out values);
        }

        /// <summary>
        /// Frame with no payload sent to id_daten_io; accepted only as a 12-byte reply of length 1
        /// whose payload byte is 0.
        /// </summary>
        public bool reloadEthernetParameter()
        {
            try
            {
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reload Ethernet Parameter");

                /** Generate PROTOCOL_COMMAND Structure SEND **/
                byte[] request_byte = new byte[11];
                request_byte[0] = 0xAB;
                request_byte[1] = Protocol_Constants.id_deltaboard;
                request_byte[2] = Protocol_Constants.id_daten_io;
                request_byte[3] = Protocol_Constants.id_pc;
                if (io_if.io_interface.StartsWith("COM"))
                    request_byte[4] = Protocol_Constants.id_uart;
                else if (io_if.io_interface.Equals("usb"))
                    request_byte[4] = Protocol_Constants.id_usb;
                else
                    request_byte[4] = Protocol_Constants.id_ethernet;
                request_byte[5] = Protocol_Constants.cmd_io_reload_lan;

                request_byte[6] = 0x00;
                request_byte[7] = 0x00;
                request_byte[8] = 0x00;
                request_byte[9] = 0x00;

                request_byte[10] = 0xBA;


                /** SEND - RECEIVE **/
                byte[] receive_byte;
                if (io_if.ctrl_setProtocolCommand(request_byte, out receive_byte))
                {
                    /** INPUT VALIDATION **/
                    if (receive_byte.Length == 12 && receive_byte[0] == request_byte[0] && receive_byte[1] == request_byte[3] && receive_byte[2] == request_byte[4] && receive_byte[3] == request_byte[1] && receive_byte[4] == request_byte[2] && receive_byte[5] == request_byte[5] && receive_byte[6] == 0x01 && receive_byte[7] == 0x00 && receive_byte[8] == 0x00 && receive_byte[9] == 0x00 && receive_byte[10] == request_byte[10])
                    {
                        /** LENGTH VALIDATION **/
                        uint num = (uint)((receive_byte[9] << 24) | (receive_byte[8] << 16) | (receive_byte[7] << 8) | receive_byte[6]);
                        if (receive_byte[receive_byte.Length - 1] == 0 && (receive_byte.Length - 11) == num)
                        {
                            /** RESULT **/
                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reload Ethernet Parameter ok");
                            return true;
                        }
                    }
                }

                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reload Ethernet Parameter FAILED");
                return false;
            }
            catch (Exception)
            {
                if (info) Console.WriteLine("... command exception ...");
                if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reload Ethernet Parameter FAILED");
                return false;
            }
        }
    }
}
