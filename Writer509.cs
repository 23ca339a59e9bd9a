/*
 * Drives a chip programmer over a serial port for the selected target device and keeps the memory
 * image between operations. Each chip operation first runs InitialCheck, which picks a command
 * object by device family, opens the port and confirms the programmer and the device ID; the
 * operation then closes the port before returning. LoadHex and ReadFromChip replace the image,
 * WriteChip and VerifyChip compare the chip against it, and SaveHex and MemoryDump read it. Status
 * and error messages go out through the AppendLog delegate.
 */
using System;
using System.IO.Ports;
using System.IO;

namespace W509CS
{
    class Writer509
    {
        /// <summary>
        /// Replaced per operation: CheckVer installs a bare command, and SetPicCommand installs one
        /// built for the target device and port.
        /// </summary>
        PicCommand MyCommand;
        /// <summary>
        /// Null until LoadHex or ReadFromChip runs; HasMemory reports whether it is set.
        /// </summary>
        PicMemory MyMemory;
        SerialPort MyPort;
        PicDevice targetDevice;
        string strLog;

        /// <summary>
        /// Invoked directly, without a null check, for each status or error line, so it must be
        /// assigned before any chip operation.
        /// </summary>
        DelegLog appendLog;
        public DelegLog AppendLog
        {
            get { return appendLog; }
            set { appendLog = value; }
        }

	    /// <summary>
	    /// These forward to the SerialPort; SerialPort refuses a PortName change while the port is
	    /// open, and the operations here leave it closed between calls.
	    /// </summary>
	    public string PortName {
		    get {return MyPort.PortName;}
		    set {MyPort.PortName = value;}
	    }

	    public int BaudRate {
		    get {return MyPort.BaudRate;}
		    set {MyPort.BaudRate = value;}
	    }

	    public int WriteTimeOut {
		    get {return MyPort.WriteTimeout;}
		    set {MyPort.WriteTimeout = value;}
	    }
	    public int ReadTimeOut {
		    get {return MyPort.ReadTimeout;}
		    set {MyPort.ReadTimeout = value;}
	    }
	

        /// <summary>
        /// Read from whichever command object is current, which CheckVer and each chip operation
        /// replace.
        /// </summary>
        public string StrVer
        {
            get { return MyCommand.StrVer; }
        }

        public bool HasMemory
        {
            get
            {
                if (MyMemory == null)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Must be set before LoadHex or any chip operation; changing it does not rebuild an image
        /// that is already loaded.
        /// </summary>
        public PicDevice TargetDevice
        {
            get { return targetDevice; }
            set { targetDevice = value; }
        }

        public string StrLog
        {
            get { return strLog; }
            private set { strLog = value; }
        }
        

        /// <summary>
        /// The port is only configured here; each operation opens and closes it itself.
        /// </summary>
        public Writer509()
        {
            MyCommand = new PicCommand();
            MyPort = new SerialPort();
            MyPort.StopBits = StopBits.One;
            MyPort.DataBits = 8;
            MyPort.Parity = Parity.None;
            MyPort.BaudRate = 38400;
            MyPort.WriteTimeout = 100;
            MyPort.ReadTimeout = 100;
            StrLog = string.Empty;
        }

        /// <summary>
        /// Opens only when the port is not already open; any exception from Open, such as an
        /// unknown name or a busy port, becomes false.
        /// </summary>
        private bool PortOpen()
        {		
		    try
		    {
			    if(!MyPort.IsOpen)
			        MyPort.Open();
			}
		    catch
		    {
			    return false;
		    }
		    return true;
        }

        /// <summary>
        /// Both PIC16 families use PicCommand and baseline devices use PicCommandBL; any other
        /// family, or no target, returns false.
        /// </summary>
        private bool SetPicCommand()
        {
            if (TargetDevice == null)
                return false;

            if (TargetDevice.Family == PICFAMILY.PIC16Family || TargetDevice.Family==PICFAMILY.PIC16EnhFamily)
            {
                MyCommand = new PicCommand(TargetDevice, MyPort);
                return true;
            }
            else if (TargetDevice.Family == PICFAMILY.PICBaseLineFamily)
            {
                MyCommand = new PicCommandBL(TargetDevice, MyPort);
                return true;
            }
            else
                return false;
        }

	    /// <summary>
	    /// Probes for a programmer without needing a target device, using a parameterless command
	    /// attached to the port, and closes the port whatever the result.
	    /// </summary>
	    public bool CheckVer(){
		    MyCommand = new PicCommand();
		    MyCommand.Serial = MyPort;
		    if(!PortOpen())
			    return false;
            bool result = MyCommand.CheckWriter();
		    MyPort.Close();
            return result;
	    }

        /// <summary>
        /// The command must exist before the port is used, and the programmer must answer before
        /// the device ID is checked. Each failure after the open closes the port; on success the
        /// port stays open for the caller.
        /// </summary>
        private bool InitialCheck()
        {
            if (!SetPicCommand())
            {
                appendLog("Error: Illeagal device.");
                return false;
            }
            if (!PortOpen())
            {
                appendLog("Error: Port cannot open.");
                return false;
            }
            if (!MyCommand.CheckWriter())
            {
                MyPort.Close();
                appendLog("Error: No Writer was found.");
                return false;
            }
            if (!MyCommand.DeviceCheck())
            {
                MyPort.Close();
                appendLog("Error: Mismatch Device ID.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A new image sized for the current target replaces any previous one even if loading
        /// fails, and the reader is closed here.
        /// </summary>
        public bool LoadHex(StreamReader srHexFile)
        {
            if (TargetDevice == null)
                return false;
            MyMemory = new PicMemory(TargetDevice);
            bool result = MyMemory.LoadFromFile(srHexFile);
            srHexFile.Close();
            return result;
        }

        /// <summary>
        /// Writes the current image and then closes the writer.
        /// </summary>
        public bool SaveHex(StreamWriter swHexFile)
        {
            if (MyMemory == null) return false;
            bool result = MyMemory.saveToFile(swHexFile);
            swHexFile.Close();
            return result;
        }

        /// <summary>
        /// Optionally erases, then writes and verifies. A failing step throws, and the catch turns
        /// the exception's message into one log line; the port is closed in finally on every path.
        /// </summary>
        public bool WriteChip(bool DoErase)
        {
            int result;

            if (TargetDevice==null || MyMemory == null) return false;

            if (!InitialCheck()) return false;

            // Attaches the image so the command writes and verifies from it.
            MyCommand.Memory = MyMemory;

	        try
	        {
                if (DoErase)
                {
                    if (MyCommand.ChipErase())
                    {
                        appendLog("Device Erased.");
                    }
                    else
                    {
                        throw new Exception("Error:Device Erase.");
                    }
                }

                appendLog("Writeing...");
                if (MyCommand.WriteBuffer())
                {
                    appendLog("Done.");
                }
                else
                {
                    throw new Exception("Error: Program write.");
                }
                appendLog("Verifying...");

                // A negative value is treated as a failed verify run. Otherwise bits 0 to 3 flag
                // program, data, user ID and configuration mismatches; for example, 0x5 logs both
                // the program and the user ID lines.
                result = MyCommand.VerifyBuffer();
                if (result < 0) throw new Exception("Error: Verify error.");
	        }
	        catch(Exception e)
	        {
                appendLog(e.Message);
		        return false;
	        }
	        finally
	        {
		        if(MyPort.IsOpen) MyPort.Close();
	        }

	        if(result == 0)
            {
                appendLog("Verify OK.");
		        return true;
            }
            else
	        {
                appendLog("Verify Fallure.");
		        if((result & 0x1)==0x1) appendLog("Program Memory Missmatched.");
		        if((result & 0x2)==0x2) appendLog("Data Memory Missmatched.");
		        if((result & 0x4)==0x4) appendLog("User ID Missmatched.");
		        if((result & 0x8)==0x8) appendLog("Configuration Missmatched.");
		        return false;
	        }
        }

        /// <summary>
        /// Replaces the image with a new one for the target before reading, so HasMemory is true
        /// afterwards whether or not the read succeeds.
        /// </summary>
        public bool ReadFromChip()
        {
            if (TargetDevice == null) return false;
            if (!InitialCheck()) return false;

            MyMemory = new PicMemory(TargetDevice);
            MyCommand.Memory = MyMemory;
            appendLog("Reading...");
            bool result = MyCommand.ReadBuffer();
            MyPort.Close();
            return result;
        }

        /// <summary>
        /// Erases the chip without touching the loaded image.
        /// </summary>
        public bool EraseChip()
        {
            if (TargetDevice == null) return false;
            if (!InitialCheck()) return false;

            bool result = MyCommand.ChipErase();
            MyPort.Close();
            return result;
        }

        /// <summary>
        /// With isBlank the chip is compared against a newly constructed image instead of the
        /// loaded one. Otherwise a missing image fails after closing the port that InitialCheck
        /// left open.
        /// </summary>
        public bool VerifyChip(bool isBlank)
        {
            if (TargetDevice == null) return false;
            if (!InitialCheck()) return false;

            if (isBlank)
            {
                MyCommand.Memory = new PicMemory(TargetDevice);
            }
            else
            {
                if (MyMemory == null)
                {
                    MyPort.Close();
                    return false;
                }
                else
                    MyCommand.Memory = MyMemory;
            }
            appendLog("Reading...");

            int verifyresult = MyCommand.VerifyBuffer();
            MyPort.Close();

            // Any nonzero result returns false; the bits use the same layout as in WriteChip, so
            // 0x8 logs only the configuration line.
            if (verifyresult == 0)
            {
                return true;
            }
            else
            {
                if ((verifyresult & 0x1) == 0x1) appendLog("Program Memory: Wrong");
                if ((verifyresult & 0x2) == 0x2) appendLog("Data Memory: Wrong");
                if ((verifyresult & 0x4) == 0x4) appendLog("User ID: Wrong");
                if ((verifyresult & 0x8) == 0x8) appendLog("Configuration: Wrong");
                return false;
            }
        }

        /// <summary>
        /// Builds a text dump of program, data and ID/configuration memory, eight words per row,
        /// each row prefixed with its starting offset in hex. For example, a 20-word area gives
        /// rows at 0000, 0008 and 0010, the last holding four words. Returns an empty string when
        /// no image exists.
        /// </summary>
        public string MemoryDump()
        {
            string dumpStr;
            int size;
            int mask;
            short[] memory;
            int i;
            int j;
            int d;

            if (MyMemory == null)
                return string.Empty;

            dumpStr = "Code:" + Environment.NewLine;

            // Sizes and masks come from TargetDevice, so the image arrays must hold at least these
            // counts; program and config words print as four hex digits, data bytes as two.
            size = TargetDevice.ProgSize;
            mask = TargetDevice.ProgMask;
            memory = MyMemory.ProgMem;
            i = 0;
            while (i < size)
            {
                dumpStr += i.ToString("X4") + ":\t";
                for (j = 0; j < 8 && i < size; j++)
                {
                    d = memory[i++] & mask;
                    dumpStr += d.ToString("X4") + "  ";
                }
                dumpStr += Environment.NewLine;
            }

            dumpStr += Environment.NewLine;

            dumpStr += "Data:" + Environment.NewLine;

            size = TargetDevice.DataSize;
            mask = TargetDevice.DataMask;
            memory = MyMemory.DataMem;

            if (size > 0)
            {
                i = 0;
                while (i < size)
                {
                    dumpStr += i.ToString("X4") + ":\t";
                    for (j = 0; j < 8 && i < size; j++)
                    {
                        d = memory[i++] & mask;
                        dumpStr += d.ToString("X2") + "  ";
                    }
                    dumpStr += Environment.NewLine;
                }
            }

            dumpStr += Environment.NewLine;

            dumpStr += "ID & Configuration:" + Environment.NewLine;

            // The row count follows ConfDspSize, which Load raises by one for baseline devices.
            size = TargetDevice.ConfDspSize;
            mask = TargetDevice.ProgMask;
            memory = MyMemory.ConfMem;
            i = 0;

            while (i < size)
            {
                dumpStr += i.ToString("X4") + ":\t";
                for (j = 0; j < 8 && i < size; j++)
                {
                    d = memory[i++] & mask;
                    dumpStr += d.ToString("X4") + "  ";
                }
                dumpStr += Environment.NewLine;
            }

            return dumpStr;
        }
    }


}
