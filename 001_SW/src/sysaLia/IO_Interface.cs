/*
 * Declares the transport contract: opening and closing, firmware flashing, a full-frame
 * request/reply exchange, and byte streaming in either direction, sized by byte count or
 * milliseconds; each operation reports success as a bool.
 */
using System;

namespace sysaLia
{
    internal interface IO_Interface
    {
        /// <summary>
        /// Protocol_Interface tests this text: a COM prefix means UART, exactly usb means USB,
        /// anything else Ethernet.
        /// </summary>
        String io_interface { get; set; }

        bool OpenInterface();
        bool OpenGeneralInterface();
        bool CloseInterface();

        bool FlashFirmware(String filepath, String target);

        bool getInterfaceParameter(out String[] parameter);

        bool VendorRequest(byte command, byte direction, UInt16 i2c_slave_address, UInt16 i2c_memory_address, int len, byte[] data);
        bool ctrl_setProtocolCommand(byte[] requestbuffer, out byte[] receivebuffer);

        bool stream_getData_array(UInt32 numberOfBytes, out byte[] byte_array);
        bool stream_getData_size(UInt32 numberOfBytes, String filepath);
        bool stream_getData_ms(UInt32 milliseconds, String filepath);

        bool stream_setData_array(UInt32 numberOfBytes, byte[] byte_array);
        bool stream_setData_size(UInt32 numberOfBytes, String filepath);
        bool stream_setData_ms(UInt32 milliseconds, String filepath);
    }
}
