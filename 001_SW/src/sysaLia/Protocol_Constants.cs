using System;

namespace sysaLia
{
    /// <summary>
    /// Different ID kinds reuse values such as 0x01, so a byte only has meaning by the field it
    /// sits in.
    /// </summary>
    class Protocol_Constants
    {
	// Protocol IDs
	    public const byte id_pc			= 0x01;
	    public const byte id_deltaboard		= 0x02;

        // interface IDs
        public const byte id_usb           = 0x01;
        public const byte id_ethernet      = 0x02;
        public const byte id_uart          = 0x03;

        // device IDs
        public const byte id_nutzer_fpga = 0x01;
	    public const byte id_steuereinheit = 0x02;
	    public const byte id_daten_io = 0x03;
	    public const byte id_konnektor = 0x04;
	    public const byte id_debug_programmer = 0xFF;

	// Command IDs
        // systemwide
	    public const byte cmd_heartbeat	= 0xFF;
	    /// <summary>
	    /// Systemwide commands count down from 0xFF and FPGA commands count up from 0x01, so the
	    /// two ranges stay apart.
	    /// </summary>
	    public const byte cmd_debuginfo	= 0xFE;
	    public const byte cmd_debugreset	= 0xFD;
	    public const byte cmd_readflash	= 0xFC;
	    public const byte cmd_writeflash	= 0xFB;
        
        // controlling the FPGA
	    public const byte cmd_ctrl_rekonf_flash    = 0x01;
	    public const byte cmd_ctrl_rekonf_direct   = 0x02;
	    public const byte cmd_ctrl_setios	        = 0x03;
	    public const byte cmd_ctrl_routeuart       = 0x04;

	// IO Command IDs
	    public const byte cmd_io_reload_lan		= 0x01;

	// Protokoll defines and functions
	    public const int tx_ctrl_packetsize = 1024;	// in Byte

	// USB Dev Settings
	    // FX3
	    public const int cyboot_VID	= 0x04B4;		// USB-IF: Cypress Semiconductor Corp.
	    public const int cyboot_PID	= 0x00F3;		// FX3 Programmer Device Cypress 

	    // Cypress FX3
	    public const byte CtrlEP_Out_Nr = 0x02;		// OUT
	    /// <summary>
	    /// Bit 7 (0x80) marks an IN endpoint in USB, so 0x82 is endpoint 2 IN and 0x86 is endpoint
	    /// 6 IN.
	    /// </summary>
	    public const byte CtrlEP_In_Nr  = 0x82;		// IN
	    public const byte DataEP_Out_Nr = 0x04;		// OUT
	    public const byte DataEP_In_Nr  = 0x86;		// IN

    // Vendor-Request ID 
        public const byte READ_FIRMWARE_VERSION    = 0x10;
	public const byte WRITE_I2C_EEPROM	    = 0x1B;
	public const byte RESET_DEVICE		    = 0x20;

    // Ethernet Settings
	    // Flashadresse für Startup MAC & IP Adresse
	    public const int flash_addr_ethernet_parameter = 0x540000;
}
}
