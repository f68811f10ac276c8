/*
 * Wraps device commands for one I/O interface fixed at construction. Each method logs progress
 * when info is set, sends a single command byte and an optional payload through
 * brBase.ctrl_sendCommand with the literal "conn", and then checks status bytes in the response. A
 * method returns true only when the send call succeeds and those status bytes match.
 */
using System;
using sysaLia;

namespace brPerfDLL
{
    class Protocol_Interface
    {
        bool info;
        string io_if = "";

        public Protocol_Interface(string io, bool info)
        {
            io_if = io;
            this.info=info;
        }

        

        public bool setTestGenSpeed(byte value)
        {
        	if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Set Testgenerator Speed");
						
			byte [] payload = new byte [1];
			payload[0]=value;
						
			byte [] resp = null;
			
            // Success needs the device to echo the requested value in resp[0] and report 0 in
            // resp[1]. The && short-circuit stops resp from being indexed when the send call
            // returns false.
            if ((brBase.ctrl_sendCommand(io_if, "conn", Protocol_Constants.cmd_testgen_speed, payload, ref resp, info)) 
               && (resp[0]==value) && (resp[1]==0))
            {
            	if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Set Testgenerator Speed ok");
						
                return true;
            }
			
			if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Set Testgenerator Speed FAILED");
						
            return false;
        }
        
        
        
        
		public bool readUploadValues(out bool CounterFound, out uint bytes, out uint errors)
        {
        	if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Read Uploadtest Values");
						
			// The outputs are zeroed first, so callers see 0 and false whenever the command fails.
			bytes=0;
            errors=0;
            CounterFound=false;
            
			byte [] resp = null;
			
			// Here the status is read from the last response byte rather than a fixed index, and 0
			// means success.
			if ((brBase.ctrl_sendCommand(io_if, "conn", 0xfe, null, ref resp, info) )
               && (resp[resp.Length-1]==0))
			{
				if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Read Uploadtest Values ok");
						
				// Bytes 4..7 and 8..11 hold big-endian 32-bit counters. For example, resp[4..7] =
				// 00 00 01 02 gives bytes = 258.
				bytes=  ((uint)resp[4] << 24) | ((uint)resp[5] << 16) | ((uint)resp[6] << 8) | (uint)resp[7];
				errors= ((uint)resp[8] << 24) | ((uint)resp[9] << 16) | ((uint)resp[10] << 8) | (uint)resp[11];
				
				// CounterFound is set only by the exact value 1 in resp[14].
				CounterFound = resp[14]==1;
				
				return true;

			}

			
			if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Feedback - Read Uploadtest Values FAILED");
						
			return false;
		}
		
		

        public bool resetTestValues()
        {
        	if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reset Test Values");
						
			byte [] resp = null;
			 if ((brBase.ctrl_sendCommand(io_if, "conn", Protocol_Constants.cmd_reset_values, null, ref resp, info))
               && (resp[0]==0))
            {
            	if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command -Reset Test Values ok");
						
                return true;
            }
			
			if (info)
						Console.WriteLine(DateTime.Now.ToLongTimeString() + " Command - Reset Test Values FAILED");
						
            return false;
        }


    }
}
