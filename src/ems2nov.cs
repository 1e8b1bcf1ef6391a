namespace Ems2Nov
{
    using System;

	/// <summary>
	/// EMS TO NOVATEL TRANSLATOR
	/// Input  = EMS log files
	/// Output = Novatel OEM4/OEM3 ASCII log files
	/// </summary>
	public class Ems2NovConverter
	{
		public static void Main(string[] args)
		{
			//parameters passing
			string sInput="";       //input filename
			string sOutput="";      //output filename
			int nLog=0;             //Novatel type of log (3 for OEM3, 4 for OEM4)
		    int nLeap=13;           //number of leap seconds (GPS time - UTC)
			//Opening files
			System.IO.FileStream inputFile;
			System.IO.StreamReader srEms = null;
			System.IO.FileStream outputFile;
			System.IO.StreamWriter swOutput = null;

			//intermediate vars
			string sLigne;        //input buffer
			int nLigne=0;           //Error counter (to be incremented inside REPEAT loop)
			int nSvId;              //Novatel SV ID
			int nYear;              //Year of the EMS message
			int nMonth;             //Month of the EMS message
			int nDay;               //Day of the EMS message
			int nHour;              //Hour of the EMS message
			int nMin;               //Minute of the EMS message
			int nSec;               //Second of the EMS message
			int nMicroSec;          //Microsecond of the EMS message
			int nChannel;           //Channel part of the word19 of RAWAIM (OEM4 only)
			//variables used to compute absolute GPS time
			DateTime tTimeStamp;    //used as intermediate variable to convert UTCTime to Posix Time
			//String to write to Novatel log file
			int nGpsWeek,nGpsSecond;//used to compute absolute GPS time from
							   //GPS time-of-day and leap seconds (GPS time - UTC)
			string sOut;          //output novatel message
            //CRC Variables
            uint nCrc;
            string sCrc;
			//Error handling vars
			string exErreur;      //Exception associated with the error

			// Exactly four arguments, or one that is not the help switch, run a conversion; every
			// other count falls through to the usage text.
			if (args.Length == 4 || (args.Length == 1 && args[0] != "/?"))		//new syntax with leap seconds
			{
				try
				{
					sInput = "";       //input filename
					sOutput = "";      //output filename
					// Defaults for the one-argument form: OEM3 FRMA logs and 13 leap seconds.
					nLog = 3;             //Novatel type of log (3 for OEM3, 4 for OEM4)
					nLeap = 13;           //number of leap seconds (GPS time - UTC)
					if (args.Length == 4)
					{
						sInput = args[0];       //input filename
						sOutput = args[1];      //output filename
						nLog = Convert.ToInt32(args[2]);             //Novatel type of log (3 for OEM3, 4 for OEM4)
						nLeap = Convert.ToInt32(args[3]);           //number of leap seconds (GPS time - UTC)
					}
					if (args.Length == 1)
					{
						sInput = args[0];       //input filename
                        // The output name is cut at the first dot of the file name, not the last,
                        // so "a.b.ems" gives "a_out.asc"; dots in folder names are not cut.
                        int nPos = sInput.IndexOf(".",sInput.Length - System.IO.Path.GetFileName(sInput).Length);
						if (nPos != -1)
						{
                            sOutput = sInput.Remove(nPos, sInput.Length - nPos);
							sOutput += "_out.asc";
						}
						else
							sOutput = sInput + "_out.asc";
					}

					//file input/output
                    switch (nLog)
                    {
                        case 3:
                        case 4:
                            inputFile = System.IO.File.Open(sInput, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                            // The reader is told to detect a byte order mark, so UTF-8 or UTF-16
                            // input files are decoded accordingly.
                            srEms = new System.IO.StreamReader(inputFile, true);
                            // FileMode.Create overwrites any existing output file of the same
                            // name.
                            outputFile = System.IO.File.Open(sOutput, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
                            swOutput = new System.IO.StreamWriter(outputFile);

                            Console.WriteLine("\nEMS2NOV: Processing started...");

                            //read EMS file and write the output file
                            while (true)
                            {
                                sLigne = srEms.ReadLine();
                                if (sLigne == null)
                                    break;
                                //line number incremented
                                ++nLigne;
                                // An empty line, such as a trailing blank line, holds no record.
                                if (sLigne.Length == 0)
                                    continue;

                                // ******** parsing of input string
                                nSvId = Convert.ToInt32(sLigne.Remove(3, sLigne.Length - 3));
                                // Fixed-column record: a three-digit SV ID, then two-digit fields
                                // each followed by one separator, so each field is cut with
                                // Remove(2, ...) and skipped with Remove(0, 3). A line too short
                                // for any cut throws ArgumentOutOfRangeException, which the catch
                                // block reports only as "Processing aborted".
                                sLigne = sLigne.Remove(0, 4);
                                nYear = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                sLigne = sLigne.Remove(0, 3);
                                nMonth = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                sLigne = sLigne.Remove(0, 3);
                                nDay = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                sLigne = sLigne.Remove(0, 3);
                                nHour = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                sLigne = sLigne.Remove(0, 3);
                                nMin = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                sLigne = sLigne.Remove(0, 3);
                                nSec = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                sLigne = sLigne.Remove(0, 3);
                                // Only two characters are read for the microsecond field, and the
                                // value is never used afterwards.
                                nMicroSec = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                sLigne = sLigne.Remove(0, 3);
                                nChannel = Convert.ToInt32(sLigne.Remove(2, sLigne.Length - 2));
                                // The channel field is followed by no separator here, so only two
                                // characters are dropped; a single leading space, if present, is
                                // removed below.
                                sLigne = sLigne.Remove(0, 2);

                                //some pretreatment of inputs
                                tTimeStamp = new System.DateTime(nYear + 2000, nMonth, nDay, nHour, nMin, nSec);
                                if (sLigne[0] == ' ')
                                    sLigne = sLigne.Remove(0, 1);
                                // A 63-character payload is padded with one "0" to 64 characters.
                                if (sLigne.Length == 63)
                                    sLigne += "0";

                                //compute absolute GPS time with leap seconds
                                nGpsWeek = Ems2Nov.GpsTime.GpsWeek(tTimeStamp, nLeap);
                                // OEM3 logs carry the week modulo 1024, so a week of 1100 is
                                // written as 76.
                                if (nLog == 3)
                                    while (nGpsWeek > 1023)
                                        nGpsWeek -= 1024;
                                // GpsSecond rounds to whole seconds and the header appends ".000",
                                // so sub-second time is never carried into the output.
                                nGpsSecond = Ems2Nov.GpsTime.GpsSecond(tTimeStamp, nLeap);

                                // ******** Novatel data logging
                                sOut = "";
                                switch (nLog)
                                {
                                    //write Novatel OEM3 FRMA log
                                    case 3:
                                        //compute Log header
                                        sOut = "$FRMA,";
                                        sOut += nGpsWeek + ",";
                                        sOut += nGpsSecond + ".000,";
                                        sOut += nSvId + ",";
                                        // These header fields are not present in the EMS record,
                                        // so fixed values are written.
                                        sOut += "80811F14,250,"; //hardcoded these values (they are not known for EMS)
                                        //compute message
                                        sOut += sLigne;
                                        // write with new function to write correct CRC line
                                        Crc.WriteLogWithCrc(sOut, swOutput);
                                        break;
                                    //write Novatel OEM4 wide area frame
                                    case 4:
                                        //compute Log header
                                        sOut = "RAWWAASFRAMEA,COM1,0,66.0,SATTIME,";
                                        sOut += nGpsWeek + ",";
                                        sOut += nGpsSecond + ".000,";
                                        sOut += "00000000,58e4,0;23,";
                                        sOut += nSvId + ",";
                                        sOut += nChannel + ",";
                                        // Substring throws if fewer than 58 payload characters
                                        // remain; that exception is reported only as an abort.
                                        sOut = sOut + sLigne.Substring(0, 58).ToLower() + ",23";

                                        // compute the CRC32 value
                                        nCrc = Ems2Nov.Crc.CalculateBlockCRC32(sOut);
                                        // IntToHex drops leading zeros, hence the padding to 8
                                        // digits below.
                                        sCrc = Ems2Nov.Crc.IntToHex(nCrc);

                                        // pad up the CRC32 value to 8 characters if less than 8
                                        while (sCrc.Length < 8)
                                            sCrc = ("0" + sCrc);

                                        // write logs to file
                                        swOutput.WriteLine("#" + sOut + "*" + sCrc.ToLower());
                                        break;
                                }
                            }
                            //closing files
                            srEms.Close();
                            // Closing the writer flushes buffered lines; on an exception the catch
                            // block closes both streams, so lines already converted are kept.
                            swOutput.Close();

                            Console.WriteLine("EMS2NOV: Processing finished");
                            break;
                        //write exception
                        default:
                            throw new Exception("Novatel unknown log type");
                    }
				}
				catch (Exception e)
				{
					if (srEms != null)
						srEms.Close();
					if (swOutput != null)
						swOutput.Close();
					exErreur = e.ToString();
					// Errors are told apart by searching the exception text for type names rather
					// than by catching each type.
					if (exErreur.IndexOf("System.IO.FileNotFoundException") != -1)
						Console.WriteLine("\nERROR: Input file not found");
					if (exErreur.IndexOf("System.FormatException") != -1)
					{
						// A format error before any line is read must come from the numeric
						// command-line arguments.
						if (nLigne == 0)
							Console.WriteLine("\nERROR: Wrong parameter in the command line");
						else
							Console.WriteLine("ERROR: Bad data found in the input file at line {0}", nLigne);
					}
					if (exErreur.IndexOf("Novatel unknown") != -1)
						Console.WriteLine("\nERROR: Unknown type of Novatel log: {0}", nLog);
					Console.WriteLine("EMS2NOV: Processing aborted");
				}
			} // end if  length!=0
			else
            {
                if (args.Length == 1 && args[0] == "/?")
                {
                    Console.WriteLine("\nEMS2NOV");
                    Console.WriteLine("*******");
                    Console.WriteLine("Version 1.1");
                    Console.WriteLine("By Jan Example, Example Agency and Example Navigation, February 2004\n");
                    Console.WriteLine("This tool converts the EMS files into Novatel ASCII logs");
                    Console.WriteLine("\nCorrect syntax is: EMS2NOV inputfile [outputfile novatel_type leap_seconds]\n");
                    Console.WriteLine("   inputfile      :  EMS generated message file");
                    Console.WriteLine("   outputfile     :  ASCII file containing the output logs");
                    Console.WriteLine("   novatel_type   :  3 for OEM3 logs (FRMA), 4 for OEM4 logs (RAWWAASFRAMEA)");
                    Console.WriteLine("   leap_seconds   :  Number of leap seconds between GPS and UTC");
                    Console.WriteLine("\nIf only the input file name is provided, an automatic output file name is created, FRMA logs are written and the leap seconds are 13");
                }
                else
                {
                    Console.WriteLine("\nEMS2NOV");
                    Console.WriteLine("*******");
                    Console.WriteLine("Version 1.1");
                    Console.WriteLine("By Jan Example, Example Agency and Example Navigation, February 2004\n");
                    Console.WriteLine("This tool converts the EMS files in Novatel ASCII logs");
                    Console.WriteLine("\nYou have not entered a correct number of arguments");
                    Console.WriteLine("\nType EMS2NOV /? for online help");
                }
            }
		}
	}


	public class Crc
	{
        //convert a decimal value to a hexadecimal value
        public static string DecToHex(int nValue)
        {
            switch (nValue)
            {
                case 10:
                    return "A";
                case 11:
                    return "B";
                case 12:
                    return "C";
                case 13:
                    return "D";
                case 14:
                    return "E";
                case 15:
                    return "F";
                default:
                    return nValue.ToString();
            }
        }

        //Convert string into hexadecimal string and write to STREAMWRITER
        public static void WriteLogWithCrc(string sLog, System.IO.StreamWriter sw)
        {
            //compute CRC
            int[] x;
            // The first character (the "$") is skipped, so the checksum covers only the text after
            // it.
            x = ComputeCrc(sLog.Substring(1));
            //Convert to Hex
            int[] ms = new int[4];
            ms[0] = x[0];
            ms[1] = x[1];
            ms[2] = x[2];
            ms[3] = x[3];
            int[] ls = new int[4];
            ls[0] = x[4];
            ls[1] = x[5];
            ls[2] = x[6];
            ls[3] = x[7];
            // x[0] is the most significant bit, so x[0..3] is the high nibble; the high digit is
            // written first.
            int CRCH = BinToDec(ms);
            int CRCL = BinToDec(ls);

            //write to stream
            sw.Write("$");
            // Each nibble becomes one hex digit, so a checksum of 0x3A is written as "*3A".
            sLog = sLog.Substring(1) + "*" + DecToHex(CRCH) + DecToHex(CRCL);
            sw.WriteLine(sLog);
        }

        //convert an integer into a binay array
        public static int[] IntToBin(int n)
        {
            // Index 0 holds the most significant bit; only the low 8 bits fit, and larger values
            // would index past the array.
            int[] BinValue = {0, 0, 0, 0, 0, 0, 0, 0};
            // Convert value to binary.
            double dTemp = n;
            // Bits are found by repeated halving: 6 gives 0,0,0,0,0,1,1,0.
            for (int i = 7; dTemp != 0; dTemp /= 2, i--)
                if (dTemp / 2 != (int)(dTemp / 2))
                {
                    BinValue[i] = 1;
                    dTemp--;
                }
            return BinValue;
        }

        //Convert unsigned long int into hexadecimal string
        public static string IntToHex(uint n)
        {
            string TempHex = "";

            // first get the logarithm in bas 2 of the integer number divided by 4    
            int n2 = (int)Math.Floor(Math.Log(n, 2) / 4);

            for (int i = n2; i >= 0; i--)
            {
                double powerValue = n / Math.Pow(16, i);
                int mod = (int)(Math.Floor(powerValue));
                // Each step removes the current digit: 0x1F3 gives 1, F, 3 in turn.
                n = n - (uint)(mod * (Math.Pow(16, i)));
                TempHex = TempHex + DecToHex(mod);
            }

            return TempHex;
        }

        //convert the two (coded in hexadecimal) bytes of the CRC into a binary table
        public static int[] HexToBin(char c1, char c2)
        {
            int x1 = HexToDec(c1);
            int x2 = HexToDec(c2);
            return IntToBin(x1 * 16 + x2);
        }


        //convert a binary array into a decimal
        public static int BinToDec(int[] c)
        {
            // Weights only go up to 8, so the input must hold at most four bits, most significant
            // first.
            float dec = 0;
            int j = 0;
            int[] i = {1, 2, 4, 8};
            for (int n = c.Length - 1; n >= 0; n--)
            {
                dec += (i[j] * c[n]);
                j++;
            }
            return (int)dec;
        }

        //used in HexToBin to convert into an integer the hexadecimal character
        public static int HexToDec(char c)
        {
            switch (c)
            {
                case 'A':
                    return 10;

                case 'B':
                    return 11;

                case 'C':
                    return 12;

                case 'D':
                    return 13;

                case 'E':
                    return 14;

                case 'F':
                    return 15;

                default:
                    // Only uppercase A to F are recognised; lowercase letters throw
                    // FormatException.
                    return Convert.ToInt32(c.ToString());
            }
        }

        //XOR two binary arrays
        public static int[] Xor(int[] n1, int[] n2)
        {
            int[] result = {0, 0, 0, 0, 0, 0, 0, 0};
            for (int i = 0; i <= 7; i++)
                if (n1[i] == n2[i]) result[i] = 0;
                else result[i] = 1;
            return result;
        }

        //Compute CRC as binary array
        public static int[] ComputeCrc(string sIn)
        {
            int[] iResult = { 0, 0, 0, 0, 0, 0, 0, 0 };
            //put string into an array of characters
            char[] tc = sIn.ToCharArray();
            //xor each character
            for (int i = 0; i < tc.Length; i++)
                iResult = Xor(iResult, IntToBin(tc[i]));
            return iResult;
        }

        // given an integer, it returns the CRC value for the integer
        private static uint CRC32Value(int i)
        {
            uint ulCRC;
            uint uli = (uint)i;
            // Reflected CRC-32 polynomial; each call runs eight shift steps for one byte value.
            ulCRC = 0xEDB88320; //CRC32 polynomial

            for (int j = 8; j > 0; j--)
            {
                if ((uli & 1) != 0)
                    uli = ((uli >> 1) ^ ulCRC);
                else
                    uli >>= 1;
            }
            return uli;
        }

        // calculates the CRC32 value for a given string
        public static uint CalculateBlockCRC32(string sBuffer)
        {
            uint ulCount;           // current length of stream
            uint ulTemp1;           // temporary store of values
            uint ulTemp2;           // temporary store of values
            uint ulCRC = 0;         // CRC value
            uint ulLen;             // length of stream

            // store length of octet stream to ulCount
            ulCount = (uint)sBuffer.Length;
            ulLen = ulCount;

            // convert string to byte array
            byte[] sc = new byte[sBuffer.Length];
            for (int i = 0; i < sBuffer.Length; i++)
                sc[i] = (byte)sBuffer[i];

            // Bytes are processed in order from index 0 up; the CRC starts at 0 and no final XOR
            // is applied.
            while (ulCount-- != 0)
            {
                ulTemp1 = (ulCRC >> 8) & 0x00FFFFFF;
                ulTemp2 = CRC32Value(((int)ulCRC ^ sc[ulLen - ulCount - 1]) & 0xFF);
                ulCRC = ulTemp1 ^ ulTemp2;
            }

            return ulCRC;
        }

    }//end of class
}//end of namespace
