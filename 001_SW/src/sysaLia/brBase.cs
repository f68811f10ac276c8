/*
 * Gives callers one static entry point per device operation, each returning true or false instead
 * of throwing. Every public or private method builds its own Protocol_Interface from an interface
 * name, opens pi.io_if, issues one protocol or stream call, and closes the interface again. A
 * failed call still closes the interface before returning false. No connection state survives
 * between calls. The Ethernet save and load routines chain these steps, passing data through a
 * temporary file in the working directory that the flash read and write helpers read or fill.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace sysaLia {
    /// <summary>
    /// Holds only static methods and no fields, so each call is independent of earlier ones apart
    /// from the shared temporary file name.
    /// </summary>
    public class brBase {
        /// <summary>
        /// Maps a target name to its protocol ID by exact, case-sensitive comparison, so "User" or
        /// "CTRL" do not match.
        /// </summary>
        private static byte getID(string name) {
            if (name.Equals("user")) return Protocol_Constants.id_nutzer_fpga;
            else if (name.Equals("conn")) return Protocol_Constants.id_konnektor;
            else if (name.Equals("ctrl")) return Protocol_Constants.id_steuereinheit;
            else if (name.Equals("data_io")) return Protocol_Constants.id_daten_io;
            // Any unknown name yields 0, which every caller checks as the "wrong target ID" case
            // before opening an interface.
            return 0;
        }

        #region control functions

        /// <summary>
        /// Sends a heartbeat to the named target and reports whether the open, send and close steps
        /// all succeeded.
        /// </summary>
        public static bool ctrl_heartbeat(string io_interface, string target, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }

            // The "wrong target ID" message above prints even when info is false; info is passed
            // here to control the interface's own output.
            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            // On a failed send the interface is closed first, but the close result is ignored
            // because the call already counts as failed.
            if (!pi.sendHeartbeat(targetID)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Sets the debug IO lines from a bit vector; only the lower six bits may be used.
        /// </summary>
        public static bool ctrl_setDebugIOs(string io_interface, byte io_vector, bool info) {
            try {
                // Masking with 0xC0 rejects any vector with bit 6 or 7 set, so valid values run
                // from 0x00 to 0x3F; for example 0x41 fails because 0x41 & 0xC0 = 0x40, while 0x3F
                // passes.
                if ((io_vector & 0xC0) != 0) {
                    if (info) Console.WriteLine("... incorrect io vector ...");
                    return false;
                }
                // The try block also turns exceptions from interface construction or opening into
                // a false result.
                Protocol_Interface pi = new Protocol_Interface(io_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.setDebugIOs(io_vector)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Routes the UART to the named target, using the same target check and open-call-close
        /// pattern as the heartbeat.
        /// </summary>
        public static bool ctrl_route_UART(string io_interface, string target, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }

            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            if (!pi.routeUART(targetID)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Validates the four text values, packs them into an 18-byte binary block, writes it to
        /// the control unit's flash at the Ethernet parameter address, and then asks the device to
        /// reload those parameters over a fresh connection.
        /// </summary>
        public static bool ctrl_saveEthernetParameter(string io_interface, string mac, string ip, string subnet, string gateway, bool info) {
            try {
                // A relative name, so the file lands in the current working directory;
                // ctrl_loadEthernetParameter uses the same name.
                string tempfile = "tempfile.bin";

                IPAddress validIP;
                // TryParse only checks that each string is some IP address; validIP is reused and
                // its value is never read. The exact four-part form is enforced by the split
                // checks below.
                if (!IPAddress.TryParse(ip, out validIP) || !IPAddress.TryParse(subnet, out validIP) || !IPAddress.TryParse(gateway, out validIP)) {
                    if (info) Console.WriteLine("... ip format; use xx.xx.xx.xx ...");
                    return false;
                }
                // The pattern needs five hex pairs each followed by a colon and then a final pair,
                // with either letter case. It is not anchored at the start, so the split count
                // below also checks the MAC.
                if (!Regex.IsMatch(mac, @"(([a-f]|[0-9]|[A-F]){2}\:){5}([a-f]|[0-9]|[A-F]){2}\b")) {
                    if (info) Console.WriteLine("... mac format; use xx:xx:xx:xx:xx:xx ...");
                    return false;
                }
                // File.Open with FileMode.Create truncates any existing temp file, so stale bytes
                // from an earlier run are not written to flash.
                using (BinaryWriter bw = new BinaryWriter(File.Open(tempfile, FileMode.Create))) {
                    string[] mac_values = mac.Split(':');
                    // Each split must give exactly 6 or 4 parts; "192.168.1" would pass no byte
                    // loop and fails here instead.
                    if (mac_values.Length != 6) {
                        if (info) Console.WriteLine("... mac address parse error ...");
                        return false;
                    }
                    string[] ip_values = ip.Split('.');
                    if (ip_values.Length != 4) {
                        if (info) Console.WriteLine("... ip address parse error ...");
                        return false;
                    }
                    string[] subnet_values = subnet.Split('.');
                    if (subnet_values.Length != 4) {
                        if (info) Console.WriteLine("... subnet mask address parse error ...");
                        return false;
                    }
                    string[] gateway_values = gateway.Split('.');
                    if (gateway_values.Length != 4) {
                        if (info) Console.WriteLine("... gateway address parse error ...");
                        return false;
                    }
                    // Each MAC pair is parsed as base 16, so "00:1A:2B:3C:4D:5E" gives the bytes
                    // 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E as bytes 0 to 5 of the block.
                    for (int i = 0; i < 6; i++) bw.Write(Convert.ToByte(mac_values[i], 16));
                    // IP, subnet and gateway parts are parsed as decimal, filling bytes 6 to 17; a
                    // part above 255, such as "300", makes Byte.Parse throw and the catch returns
                    // false.
                    for (int i = 0; i < 4; i++) bw.Write(Byte.Parse(ip_values[i]));
                    for (int i = 0; i < 4; i++) bw.Write(Byte.Parse(subnet_values[i]));
                    for (int i = 0; i < 4; i++) bw.Write(Byte.Parse(gateway_values[i]));
                    // The writer is closed here so the data is flushed before the flash write
                    // reads the file.
                    bw.Close();
                }
                // The flash write opens and closes its own interface; on failure the temp file is
                // deleted before returning.
                if (!ctrl_writeFlashData(io_interface, "ctrl", Protocol_Constants.flash_addr_ethernet_parameter, tempfile, info)) { File.Delete(tempfile); return false; }
                if (File.Exists(tempfile)) File.Delete(tempfile);

                // The reload is sent only after the flash write succeeded, on a separate
                // connection opened for this purpose.
                Protocol_Interface pi = new Protocol_Interface(io_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.reloadEthernetParameter()) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Reads the Ethernet block back from flash into the temp file and formats the first 18
        /// bytes into the same text forms that ctrl_saveEthernetParameter accepts.
        /// </summary>
        public static bool ctrl_loadEthernetParameter(string io_interface, out string mac, out string ip, out string subnet, out string gateway, bool info) {
            string tempfile = "tempfile.bin";
            // The out values start as empty strings, so a caller still sees "" for any value not
            // yet built when a step fails or throws.
            mac = "";
            ip = "";
            subnet = "";
            gateway = "";
            try {
                // 0x16 requests 22 bytes, but only the first 18 are consumed below; the last four
                // are read from flash and left unused.
                if (!ctrl_readFlashData(io_interface, "ctrl", Protocol_Constants.flash_addr_ethernet_parameter, 0x16, tempfile, info)) return false;
                using (BinaryReader br = new BinaryReader(File.Open(tempfile, FileMode.Open))) {
                    // Each MAC byte becomes lower-case hex padded to two digits; for example 0x0A
                    // becomes "a" and then "0a", so the result looks like "00:1a:2b:3c:4d:5e".
                    mac = System.Convert.ToString(br.ReadByte(), 16).PadLeft(2, '0') + ":" + System.Convert.ToString(br.ReadByte(), 16).PadLeft(2, '0') + ":" + System.Convert.ToString(br.ReadByte(), 16).PadLeft(2, '0') + ":" + System.Convert.ToString(br.ReadByte(), 16).PadLeft(2, '0') + ":" + System.Convert.ToString(br.ReadByte(), 16).PadLeft(2, '0') + ":" + System.Convert.ToString(br.ReadByte(), 16).PadLeft(2, '0');
                    ip = br.ReadByte().ToString() + '.' + br.ReadByte().ToString() + '.' + br.ReadByte().ToString() + '.' + br.ReadByte().ToString();
                    subnet = br.ReadByte().ToString() + '.' + br.ReadByte().ToString() + '.' + br.ReadByte().ToString() + '.' + br.ReadByte().ToString();
                    gateway = br.ReadByte().ToString() + '.' + br.ReadByte().ToString() + '.' + br.ReadByte().ToString() + '.' + br.ReadByte().ToString();
                    br.Close();
                }
                // The temp file is removed only on the success path; an exception after the flash
                // read leaves it on disk.
                if (File.Exists(tempfile)) File.Delete(tempfile);

                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Stores a bitfile in flash for the named target. The call passes the control unit ID
        /// first and the target ID second, unlike ctrl_writeFlashData, which passes the target and
        /// then 0.
        /// </summary>
        public static bool ctrl_saveBitfile(string io_interface, string target, string filepath, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }
            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            // Start address 0 is used with the file given by filepath.
            if (!pi.writeFlashMemory(Protocol_Constants.id_steuereinheit, targetID, 0, filepath)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Loads a bitfile from filepath onto the named target through ReKonf_File.
        /// </summary>
        public static bool ctrl_progBitfile(string io_interface, string target, string filepath, bool info) {
            try {
                // For the data_io target only interface names starting with "COM" are accepted.
                // This check runs before the target ID check, so an unknown target is reported by
                // the later check.
                if (io_interface.StartsWith("COM") == false && getID(target) == Protocol_Constants.id_daten_io) {
                    if (info) Console.WriteLine("... io interface configuration only by COM Port ...");
                    return false;
                }

                // getID is called a second time here; the result of the earlier call is not kept.
                byte targetID = getID(target);
                if (targetID == 0) {
                    Console.WriteLine("... wrong target ID ...");
                    return false;
                }
                Protocol_Interface pi = new Protocol_Interface(io_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.ReKonf_File(targetID, filepath)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Triggers ReKonf_Flash for the target, which takes no file, unlike ctrl_progBitfile.
        /// </summary>
        public static bool ctrl_reloadBitfile(string io_interface, string target, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }
            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            if (!pi.ReKonf_Flash(targetID)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Sends an arbitrary command byte with an optional payload to the target and hands back
        /// whatever feedback protocol_template returns.
        /// </summary>
        public static bool ctrl_sendCommand(string io_interface, string target, byte command, byte[] attachment, ref byte[] feedback, bool info) {
            // feedback is replaced at once so that early failures give the caller an empty array
            // rather than its old contents.
            feedback = new byte[0];
            // A null attachment becomes an empty array, so protocol_template always gets a
            // non-null payload.
            if (attachment == null) attachment = new byte[0];

            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }
            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            // Because feedback is passed as out, protocol_template sets it on every path where it
            // returns, replacing the empty array.
            if (!pi.protocol_template(targetID, command, attachment, out feedback)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        #endregion control functions

        #region stream functions

        /// <summary>
        /// Reads numberOfBytes from a stream interface into a new array; interface names starting
        /// with "COM" are refused with false.
        /// </summary>
        public static bool stream_readData_array(string stream_interface, uint numberOfBytes, out byte[] value_array, bool info) {
            // value_array starts as null, so any failure before the stream call leaves the caller
            // with null.
            value_array = null;
            try {
                if (stream_interface.StartsWith("COM") == true) {
                    if (info) Console.WriteLine("... COM port stream is not supported ...");
                    return false;
                }
                Protocol_Interface pi = new Protocol_Interface(stream_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                // This array is replaced, because the out argument below must be assigned by
                // stream_getData_array before it returns.
                value_array = new byte[numberOfBytes];
                if (!pi.io_if.stream_getData_array(numberOfBytes, out value_array)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Same checks as the array variant, but passes the byte count and a file path to
        /// stream_getData_size instead of returning an array.
        /// </summary>
        public static bool stream_readData_size(string stream_interface, uint numberOfBytes, string filepath, bool info) {
            try {
                if (stream_interface.StartsWith("COM") == true) {
                    if (info) Console.WriteLine("... COM port stream is not supported ...");
                    return false;
                }
                Protocol_Interface pi = new Protocol_Interface(stream_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.io_if.stream_getData_size(numberOfBytes, filepath)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Passes a duration in milliseconds and a file path to stream_getData_ms; any interface
        /// name starting with "COM" is refused first.
        /// </summary>
        public static bool stream_readData_ms(string stream_interface, uint milliseconds, string filepath, bool info) {
            try {
                if (stream_interface.StartsWith("COM") == true) {
                    if (info) Console.WriteLine("... COM port stream is not supported ...");
                    return false;
                }
                Protocol_Interface pi = new Protocol_Interface(stream_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.io_if.stream_getData_ms(milliseconds, filepath)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Passes numberOfBytes and the caller's array to stream_setData_array; this method does
        /// not compare the count with the array length.
        /// </summary>
        public static bool stream_writeData_array(string stream_interface, uint numberOfBytes, byte[] value_array, bool info) {
            try {
                if (stream_interface.StartsWith("COM") == true) {
                    if (info) Console.WriteLine("... COM port stream is not supported ...");
                    return false;
                }
                Protocol_Interface pi = new Protocol_Interface(stream_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.io_if.stream_setData_array(numberOfBytes, value_array)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Passes a byte count and a source file path to stream_setData_size after the same "COM"
        /// check.
        /// </summary>
        public static bool stream_writeData_size(string stream_interface, uint numberOfBytes, string filepath, bool info) {
            try {
                if (stream_interface.StartsWith("COM") == true) {
                    if (info) Console.WriteLine("... COM port stream is not supported ...");
                    return false;
                }
                Protocol_Interface pi = new Protocol_Interface(stream_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.io_if.stream_setData_size(numberOfBytes, filepath)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        /// <summary>
        /// Passes a duration and a source file path to stream_setData_ms after the same "COM"
        /// check.
        /// </summary>
        public static bool stream_writeData_ms(string stream_interface, uint milliseconds, string filepath, bool info) {
            try {
                if (stream_interface.StartsWith("COM") == true) {
                    if (info) Console.WriteLine("... COM port stream is not supported ...");
                    return false;
                }
                Protocol_Interface pi = new Protocol_Interface(stream_interface, info);
                if (!pi.io_if.OpenInterface()) return false;
                if (!pi.io_if.stream_setData_ms(milliseconds, filepath)) { pi.io_if.CloseInterface(); return false; }
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }

        #endregion stream functions

        #region private control functions

        /// <summary>
        /// Reads the debug values of the named target through readDebugValues.
        /// </summary>
        private static bool ctrl_readDebugInfos(string io_interface, string target, out byte[] value_array, bool info) {
            // A 128-byte zero array is handed out if the target check or the open fails; a
            // successful readDebugValues call replaces it through its out parameter.
            value_array = new byte[128];
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }

            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            if (!pi.readDebugValues(targetID, out value_array)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Resets the debug values of the named target through resetDebugValues.
        /// </summary>
        private static bool ctrl_resetDebugInfos(string io_interface, string target, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }

            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            if (!pi.resetDebugValues(targetID)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Copies length bytes of the target's flash from startaddress into filepath;
        /// ctrl_loadEthernetParameter uses this with the "ctrl" target.
        /// </summary>
        private static bool ctrl_readFlashData(string io_interface, string target, int startaddress, int length, string filepath, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }
            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            // The second argument is fixed at 0 here, while ctrl_readBitfile passes the target ID
            // in that place.
            if (!pi.readFlashMemory(targetID, 0, startaddress, length, filepath)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Reads a stored bitfile into filepath, passing the control unit ID first and the target
        /// ID second.
        /// </summary>
        private static bool ctrl_readBitfile(string io_interface, string target, string filepath, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }
            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            // Start address and length are both passed as 0.
            if (!pi.readFlashMemory(Protocol_Constants.id_steuereinheit, targetID, 0, 0, filepath)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        /// <summary>
        /// Writes the whole content of filepath to the target's flash at startaddress;
        /// ctrl_saveEthernetParameter relies on it for the 18-byte parameter block.
        /// </summary>
        private static bool ctrl_writeFlashData(string io_interface, string target, int startaddress, string filepath, bool info) {
            byte targetID = getID(target);
            if (targetID == 0) {
                Console.WriteLine("... wrong target ID ...");
                return false;
            }
            Protocol_Interface pi = new Protocol_Interface(io_interface, info);
            if (!pi.io_if.OpenInterface()) return false;
            // The argument order matches ctrl_readFlashData: target ID, 0, then the address.
            if (!pi.writeFlashMemory(targetID, 0, startaddress, filepath)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        #endregion private control functions

        #region private control functions FX3

        /// <summary>
        /// Asks the USB device for its firmware version with a vendor request into an 11-byte
        /// buffer, always using the "usb" interface.
        /// </summary>
        private static bool ctrl_readFX3FirmwareVersion(out int length, out byte[] version, bool info) {
            // tlength and the buffer size must agree, because the request is told to fill tlength
            // bytes of tversion.
            int tlength = 11;
            byte[] tversion = new byte[11];
            length = 0;
            // The out values stay 0 and null until every step has succeeded, so a failure never
            // hands out a partly filled buffer.
            version = null;

            Protocol_Interface pi = new Protocol_Interface("usb", info);
            if (!pi.io_if.OpenInterface()) return false;
            // READ_FIRMWARE_VERSION is sent with 128 as the second argument and zeros for the next
            // two.
            if (!pi.io_if.VendorRequest(Protocol_Constants.READ_FIRMWARE_VERSION, 128, 0, 0, tlength, tversion)) { pi.io_if.CloseInterface(); return false; }
            if (!pi.io_if.CloseInterface()) return false;

            // The results are copied out only after the interface closed without error.
            length = tlength;
            version = tversion;
            return true;
        }        
        
        /// <summary>
        /// Flashes USB firmware from filepath to target "RAM" or "EEPROM", case-sensitive, and
        /// after an EEPROM flash waits for the device to come back.
        /// </summary>
        private static bool ctrl_flashFX3Firmware(string target, string filepath, bool info) {
            try {
                // The file check comes first, so a missing file never opens a USB connection.
                if (File.Exists(filepath) == false) {
                    if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + "... file path not found");
                    return false;
                }

                Protocol_Interface pi = new Protocol_Interface("usb", info);
                // "RAM" opens with OpenGeneralInterface; any other target string, including
                // "EEPROM", uses OpenInterface.
                if (target.Equals("RAM")) {
                    if (!pi.io_if.OpenGeneralInterface()) return false;
                }
                else {
                    if (!pi.io_if.OpenInterface()) return false;
                }
                if (!pi.FlashFX3Firmware(target, filepath)) { pi.io_if.CloseInterface(); return false; }

                // Only the EEPROM path reboots; a RAM flash, or any other target string, goes
                // straight to the final close.
                if (target.Equals("EEPROM")) {
                    if (info) Console.WriteLine("Reboot device");
                    // The reset request carries no data and its result is not checked; whether the
                    // device came back is judged only by the reopen loop below.
                    pi.io_if.VendorRequest(Protocol_Constants.RESET_DEVICE, 0, 0, 0, 0, null);
                    // One second passes before the first reopen attempt.
                    Thread.Sleep(1000);
                    int counter = 0;
                    // Reopen attempts follow one second apart, with a dot printed after each
                    // failure. After the 30th failed attempt the method gives up, so with the
                    // first one-second wait the device has about 30 seconds to reappear.
                    while (pi.io_if.OpenInterface() == false) {
                        if (info) Console.Write(".");
                        counter++;
                        // counter is raised before this test, so the 30th failure returns at once
                        // without a further sleep.
                        if (counter == 30) {
                            if (info) Console.WriteLine(".");
                            if (info) Console.WriteLine(DateTime.Now.ToLongTimeString() + " could not find usb device");
                            pi.io_if.CloseInterface();
                            return false;
                        }
                        Thread.Sleep(1000);
                    }
                    // The dots from the loop end with a newline only if at least one attempt
                    // failed.
                    if (counter > 0) {
                        if (info) Console.WriteLine(".");
                    }
                    if (info) Console.WriteLine("Reboot ok");
                }

                // The interface closed here is the one reopened by the loop on the EEPROM path, or
                // the original one otherwise.
                if (!pi.io_if.CloseInterface()) return false;
                return true;
            }
            catch (Exception) {
                if (info) Console.WriteLine("... command exception ...");
                return false;
            }
        }
        
        /// <summary>
        /// Fills values through readFX3FirmwareParameter over the "usb" interface; values is null
        /// if the open fails.
        /// </summary>
        private static bool ctrl_readFX3FirmwareParameter(out string[] values, bool info) {
            values = null;
            Protocol_Interface pi = new Protocol_Interface("usb", info);
            if (!pi.io_if.OpenInterface()) return false;
            // Nothing from this call feeds the return value; true or false depends only on the
            // open and close steps around it.
            pi.readFX3FirmwareParameter(out values);
            if (!pi.io_if.CloseInterface()) return false;
            return true;
        }

        #endregion private control functions FX3
    }
}
