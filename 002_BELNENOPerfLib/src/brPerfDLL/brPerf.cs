/*
 * Public static entry points that each create a fresh Protocol_Interface for the named I/O
 * interface, forward one call to it and return its success flag. Nothing is kept between calls, so
 * each call stands alone.
 */
using System;

namespace brPerfDLL
{
    ////---------------------------------------------------------------------
    public class brPerf
    {

        ////---------------------------------------------------------------------
        public static bool ctrl_setTestGenSpeed(string io_interface, byte speedindex, bool info)
        {
			// Speed indices 0 through 15 are accepted. A value of 16 or more, such as 20, returns
			// false before anything is sent, and the error is logged only when info is set.
			if (speedindex > 15)
			{
				if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Set Testgenerator Speed" + "\n" + 
				                  " ... wrong parameter - must be between 0 and 15 ..." );
				return false;
			}
			
            Protocol_Interface protoIF = new Protocol_Interface(io_interface, info);
            if (!protoIF.setTestGenSpeed(speedindex))
                return false;

            return true;
        }

        public static bool ctrl_readUploadValues(string io_interface, out bool CounterFound, out uint bytes, out uint errors, bool info)
        {
            // readUploadValues overwrites these values, because it zeroes its outputs itself
            // before sending.
            bytes=0;
            errors=0;
            
            Protocol_Interface protoIF = new Protocol_Interface(io_interface, info);
            if (!protoIF.readUploadValues(out CounterFound, out bytes, out errors))
                return false;

            return true;
        }
        
        
        

        public static bool ctrl_resetUploadValues(string io_interface, bool info)
        {
           Protocol_Interface protoIF = new Protocol_Interface(io_interface, info);
            if (!protoIF.resetTestValues())
                return false;

            return true;
        }

    }
}
