/*
 * Holds the command bytes that Protocol_Interface passes to brBase.ctrl_sendCommand as the
 * protocol command.
 */
namespace brPerfDLL
{
    class Protocol_Constants
    {
        // --------------------------------------------------------------------
        // Protocol commands
        public const byte cmd_testgen_speed = 0x01;
        public const byte cmd_reset_values = 0xfd;
    }
}
