using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FTD2XX_NET;
using FT_STATUS = FTD2XX_NET.FTDI.FT_STATUS;
using FT_DEVICE_INFO_NODE = FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE;

namespace FTDI_I2C
{
    /// <summary>
    /// Class for FTDI chip based USB-to-I2C-Bridge
    /// </summary>
    //tested with: FTDI C232HM-DDHSL-0
    public class I2CBridge
    {
        //ftdi device variables
        private uint ftdiDeviceCount = 0;
        /// <summary>
        /// Only GetDevInfo writes this field; the other methods use local status variables.
        /// </summary>
        private FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
        private FTDI myFtdiDevice;

        //FTDI tx and rx variables
        private byte[] FTDI_outBuffer = new byte[256]; //buffer for write commands
        private byte[] FTDI_inBuffer = new byte[256]; //buffer for read commands
        /// <summary>
        /// Every operation resets this count and refills the shared buffers, so only one bus
        /// operation may run at a time on an instance.
        /// </summary>
        private int FTDI_numBytesWr = 0; //amount of bytes added to the write buffer
        private uint FTDI_numBytesSent = 0; //amount of bytes that successfully be send
        private uint FTDI_numBytesRead = 0; //amount of bytes that has been read

        private RichTextBox rtbStatusBox;
        private bool bPrintDebugMsgs = false;

        /// <summary>
        /// Class constructor for the i2c bridge class
        /// </summary>
        public I2CBridge()
        {
            myFtdiDevice = new FTDI();
        }

        /// <summary>
        /// Sets the status box for displaying printed messages
        /// </summary>
        /// <param name="box">Rich text box object</param>
        public void SetStatusBox(RichTextBox box)
        {
            this.rtbStatusBox = box;
        }

        /// <summary>
        /// Enables debug messages
        /// </summary>
        /// <param name="enable">True to enable</param>
        public void EnableDebugMsg(bool enable)
        {
            this.bPrintDebugMsgs = enable;
        }

        /// <summary>
        /// Returns the number of connected FTDI devices
        /// </summary>
        /// <returns>Number of connected ftdi devices</returns>
        public uint GetDeviceCount()
        {
            FT_STATUS result;
            uint numDevs = 0;
            // Unlike GetDevInfo, a driver failure here throws instead of returning a default.
            result = myFtdiDevice.GetNumberOfDevices(ref numDevs);
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Failed to get number of devices (error " + result.ToString() + ")"));
            }
            return numDevs;
        }

        /// <summary>
        /// Connects to a FTD2XX device
        /// </summary>
        /// <param name="serialNumber">Serial number of ftdi device</param>
        public void Connect(string serialNumber = null)
        {
            FT_STATUS result;
            //connect to ftdi device
            if(serialNumber == null) //connect to first ftdi device
            {
                // Without a serial number, this opens the first device whose description matches
                // this cable name exactly. Other FTDI devices are not picked up this way.
                result = myFtdiDevice.OpenByDescription("C232HM-DDHSL-0");
            }
            else //connect to ftdi serial number
            {
                result = myFtdiDevice.OpenBySerialNumber(serialNumber);
            }
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Error while opening ftdi device: " + result.ToString()));
            }

            // The order matters: reset, flush, configure the driver, reset the bit mode, then
            // enable MPSSE. Verification and bus setup only happen once the engine is active.
            result = myFtdiDevice.ResetDevice();
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Error while reseting ftdi device: " + result.ToString()));
            }
            //clearing pending receive bytes
            uint numBytesAvailable = 0;
            // Stale bytes are drained so later fixed-length reads do not pick up leftovers. If the
            // byte-count query fails, the flush is skipped instead of throwing.
            result = myFtdiDevice.GetRxBytesAvailable(ref numBytesAvailable);
            if ((result == FT_STATUS.FT_OK) && (numBytesAvailable > 0))
            {
                byte[] tmpInBuf = new byte[numBytesAvailable];
                uint numBytesRead = 0;
                result = myFtdiDevice.Read(tmpInBuf, numBytesAvailable, ref numBytesRead);
                if (result != FT_STATUS.FT_OK)
                {
                    throw (new System.Exception("Error while clearing pending receive bytes: " + result.ToString()));
                }
            }
            // Disables the event and error characters so that no byte value in the data stream
            // triggers special handling.
            result = myFtdiDevice.SetCharacters(0, false, 0, false);
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Error while setting ftdi characters: " + result.ToString()));
            }
            // A read that times out returns fewer bytes than requested. The byte-count checks
            // after each Read turn that into an exception.
            result = myFtdiDevice.SetTimeouts(200, 200); //200 ms
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Error while setting ftdi timeouts: " + result.ToString()));
            }
            result = myFtdiDevice.SetLatency(16); //latency timer (between 2ms and 255ms) -> 2ms=TClockCycle
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Error while setting ftdi latency: " + result.ToString()));
            }
            result = myFtdiDevice.SetBitMode(0x0, 0x00);
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Error while setting ftdi bit mode (no 1): " + result.ToString()));
            }
            // Mode 0x00 resets the controller and 0x02 then switches it to MPSSE, so these two
            // calls must stay in this order.
            result = myFtdiDevice.SetBitMode(0x0, 0x02);
            if (result != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Error while setting ftdi bit mode (no 2): " + result.ToString()));
            }

            //verifying mpsse mode
            VerifyMpsse();

            //initial setup for mpsse mode
            SetupMpsse();
        }

        /// <summary>
        /// Disconnects from the ftdi device
        /// </summary>
        public void Disconnect()
        {
            // Calling this on a device that is not open does nothing, so calling it twice is
            // harmless.
            if (!myFtdiDevice.IsOpen)
            {
                return;
            }
            if (myFtdiDevice.Close() != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Can't close FTDI device"));
            }
        }

        /// <summary>
        /// Writes a single byte to a register via the I2C interface. NOT for multi mode.
        /// </summary>
        /// <param name="devAddr">Device address</param>
        /// <param name="command">Command register</param>
        /// <param name="regData">Data register value to write</param>
        public void WriteSingleReg(byte devAddr, byte command, byte regData)
        {
            //send start bit and device address with write bit set
            FTDI_sendStartAndAddr(devAddr, false);

            //send command with ack request
            FTDI_sendByte(command);

            //send register data with ack request
            FTDI_sendByte(regData);

            //send i2c stop
            FTDI_setI2CStop();
        }

        /// <summary>
        /// Writes an given number of bytes from a buffer. NOT for multi mode.
        /// </summary>
        /// <param name="devAddr">Device address</param>
        /// <param name="buf">Byte buffer</param>
        /// <param name="numBytesWr">Number of bytes to be written</param>
        public void WriteFromBuffer(byte devAddr, byte[] buf, uint numBytesWr)
        {
            // When numBytesWr is 0, only the address phase and stop go out. A null buf throws when
            // Length is read.
            if (numBytesWr > buf.Length)
            {
                throw (new System.Exception("WriteFromBuffer() Want to write more data than in buffer"));
            }
            //send start bit and device address with write bit set
            FTDI_sendStartAndAddr(devAddr, false);
            for (uint i=0; i<numBytesWr; i++)
            {
                //send command with ack request
                FTDI_sendByte(buf[i]);
            }
            //send i2c stop
            FTDI_setI2CStop();
        }

        /// <summary>
        /// Reads a single byte from a register via the I2C interface. NOT for multi mode.
        /// </summary>
        /// <param name="devAddr">Device address</param>
        /// <param name="command">Command register to read from</param>
        /// <param name="regData">Data register value read</param>
        public void ReadSingleReg(byte devAddr, byte command, out byte regData)
        {
            // 0xff is assigned first because an out parameter must be set. It is only returned if
            // the transfer completes, because every failure throws.
            regData = 0xff;

            //send start bit and device address with write bit set
            FTDI_sendStartAndAddr(devAddr, false);

            //send command with ack request
            FTDI_sendByte(command);

            //send start bit and device address with read bit set
            FTDI_sendStartAndAddr(devAddr, true);

            //send read pulses and turn that into a byte with no further ack sent
            FTDI_readByte(out regData, false);

            //send i2c stop
            FTDI_setI2CStop();
        }

        /// <summary>
        /// Reads a given number of bytes and writes into a buffer. NOT for multi mode.
        /// </summary>
        /// <param name="devAddr">Device address</param>
        /// <param name="command">Command register to read from</param>
        /// <param name="buf">Buffer for written data</param>
        /// <param name="numBytesRd">Number of bytes to be read</param>
        public void ReadToBuffer(byte devAddr, byte command, out byte[] buf, uint numBytesRd)
        {
            // When numBytesRd is 0, the buffer stays empty but the address and command phases are
            // still sent.
            buf = new byte[numBytesRd];

            //send start bit and device address with write bit set
            FTDI_sendStartAndAddr(devAddr, false);

            //send command with ack request
            FTDI_sendByte(command);

            //send start bit and device address with read bit set
            FTDI_sendStartAndAddr(devAddr, true);

            for(uint i=0; i<numBytesRd; i++)
            {
                //ack every byte except the last one
                byte tmpByte = 0xff;
                // The uint subtraction cannot wrap, because the loop body only runs when
                // numBytesRd is at least 1. For 3 bytes this sends ACK, ACK, NACK.
                bool sendAck = (i < numBytesRd - 1);
                FTDI_readByte(out tmpByte, sendAck);
                buf[i] = tmpByte;
            }

            //send i2c stop
            FTDI_setI2CStop();
        }

        /// <summary>
        /// Reads the level of the I2C interrupt pin
        /// </summary>
        /// <param name="pinStatus">Level of the I2C interrupt pin</param>
        /// <returns>True when pinstatus read successfully</returns>
        public bool ReadIntPin(out byte pinStatus)
        {
            FT_STATUS ftStatus;
            int tryCnt = 0;
            uint numBytesinQueue = 0;

            // 0x81 reads the high GPIO byte, and 0x87 makes the chip return that answer at once
            // instead of waiting for its buffer to fill.
            FTDI_numBytesWr = 0;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x81; //GPIOH read
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x87; //send answer back immediate
            //send message to FTDI chip
            ftStatus = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);
            if (ftStatus == FT_STATUS.FT_OK)
            {
                //poll for response from hardware up to 500 times
                tryCnt = 0;
                ftStatus = myFtdiDevice.GetRxBytesAvailable(ref numBytesinQueue);
                // The poll has no delay between attempts, so the real wait time depends on how
                // fast the driver calls return.
                while(numBytesinQueue < 1 && ftStatus == FT_STATUS.FT_OK && tryCnt < 500)
                {
                    ftStatus = myFtdiDevice.GetRxBytesAvailable(ref numBytesinQueue);
                    tryCnt++;
                }

                //check if we really got a response
                if (ftStatus == FT_STATUS.FT_OK && tryCnt < 500)
                {
                    //read response of 1 byte from chip
                    ftStatus = myFtdiDevice.Read(FTDI_inBuffer, numBytesinQueue, ref FTDI_numBytesRead);
                    // Only bit 4 of the first queued byte is examined; any further bytes read with
                    // it are ignored.
                    if ((FTDI_inBuffer[0] & 0b00010000) == 0x10)
                    {
                        pinStatus = 1;
                    }
                    else
                    {
                        pinStatus = 0;
                    }
                    return true;
                }
                pinStatus = 0;
                return false;
            }
            pinStatus = 0;
            return false;
        }

        /// <summary>
        /// Returns all connected FTDI devices
        /// </summary>
        /// <returns>A list of devices</returns>
        public List<FT_DEVICE_INFO_NODE>GetDevInfo()
        {
            List<FT_DEVICE_INFO_NODE> deviceInfoList = new List<FT_DEVICE_INFO_NODE>();

            // A failed count query is not reported. A failed list query yields an empty list
            // instead of an exception.
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FT_DEVICE_INFO_NODE[ftdiDeviceCount];
            ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
            if (ftStatus == FT_STATUS.FT_OK)
            {
                for (uint i = 0; i < ftdiDeviceCount; i++)
                {
                    deviceInfoList.Add(ftdiDeviceList[i]);
                }
            }
            return deviceInfoList;
        }

        /// <summary>
        /// Returns an array of the serial numbers of the connected FTDI devices
        /// </summary>
        /// <returns>Array of serial numbers</returns>
        public string[] GetFtdiSerials()
        {
            FT_STATUS ftStatus;
            uint ftdiDeviceCount = 0;
            
            //get number of devices
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Failed to read device number: " + ftStatus.ToString()));
            }

            // With zero devices, both arrays are empty and an empty array is returned.
            FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FT_DEVICE_INFO_NODE[ftdiDeviceCount];
            string[] ftdiSerialNumbers = new string[ftdiDeviceCount];
            ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("Failed to read device list: " + ftStatus.ToString()));
            }
            else
            {
                for (uint i = 0; i < ftdiDeviceCount; i++)
                {
                    ftdiSerialNumbers[i] = ftdiDeviceList[i].SerialNumber.ToString();
                }
            }
            return ftdiSerialNumbers;
        }

        ////////            private methods             ////////
        //settup ft device
        private void VerifyMpsse()
        {
            //Verify correct MPSSE functionality using an invalid command check
            FTDI_numBytesWr = 0;
            // 0xaa is not a valid MPSSE command. A live engine answers with 0xFA followed by the
            // rejected byte, which is what the checks below expect.
            FTDI_outBuffer[FTDI_numBytesWr++] = 0xaa; //sync transmission is allways started with 0xaa
            FT_STATUS syncResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);

            if (syncResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("VerifyMpsse() failed to write sync byte:" + syncResult.ToString()));
            }

            syncResult = myFtdiDevice.Read(FTDI_inBuffer, 2, ref FTDI_numBytesRead);
            if (syncResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("VerifyMpsse() read error:" + syncResult.ToString()));
            }
            if (FTDI_numBytesRead != 2)
            {
                throw (new System.Exception("VerifyMpsse() get not the expected receive byte lenght of 2"));
            }
            if (FTDI_inBuffer[0] != 0xfa)
            {
                throw (new System.Exception("VerifyMpsse() error code 0xFA not detected, get: 0x" + FTDI_inBuffer[0].ToString("X2")));
            }
            if (FTDI_inBuffer[1] != 0xaa)
            {
                throw (new System.Exception("VerifyMpsse() error while reading sync byte 0xAA, get: 0x" + FTDI_inBuffer[1].ToString("X2")));
            }
        }

        //setup MPSSE mode and bus idle
        private void SetupMpsse()
        {
            // With divide-by-5 off, the clock is 60 MHz / ((1 + 200) * 2), about 149 kHz.
            // Three-phase clocking runs at 2/3 of that, about 99.5 kHz.
            int divisor = 200; //200=100kHz
            FT_STATUS setupResult;

            FTDI_numBytesWr = 0;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x8a; //disable the clock divide by 5
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x97; //disable adaptive clocking
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x8c; //enable 3 phased data clocking
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x9e; //enable drive-zero mode on the lower bits of the low byte (GPIOL) of the I2C port to enable I2C
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x07; //enable 3-phased clock, openDrain on bits DI, DO, SK
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00; //no drive-zero mode on the high byte
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x85; //ensures that internal loop-back is off
            setupResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);
            if (setupResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_setupMPSSE() write MPSSE settings error:" + setupResult.ToString()));
            }

            FTDI_numBytesWr = 0;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x86; //TCK_DIVISOR
            // The divisor is sent low byte first: 200 goes out as 0xC8, 0x00.
            FTDI_outBuffer[FTDI_numBytesWr++] = (byte)(divisor & 0xff);
            FTDI_outBuffer[FTDI_numBytesWr++] = (byte)(divisor >> 8);
            setupResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);
            if (setupResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_setupMPSSE() write clock settings error:" + setupResult.ToString()));
            }

            //idle i2c line
            FTDI_setI2CIdle();
        }

        private void FTDI_setI2CIdle()
        {
            FTDI_numBytesWr = 0;
            // Both bus lines are left released after setup, so the first start condition begins
            // from an idle bus.
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; // Command to set directions of lower 8 pins
            FTDI_outBuffer[FTDI_numBytesWr++] = 0xff; // SCL High,SDA High
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b; // Set SDA,SCL high, WP disabled by SK at bit ->0000 1011
            // by default enable interrupt to pc (so only one op)
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x82; // Command to set directions of upper 8 pins
            FTDI_outBuffer[FTDI_numBytesWr++] = 0xff; // Enable Bit of GPIOH 4 (gpio1) as output and interrupt pin
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x40; //->0100 0000 GPIOH pins {3..0}: interrupt pin, {5}: tied to gnd (datasheet)
            FT_STATUS syncResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);
            if (syncResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_setI2CStart() write error:" + syncResult.ToString()));
            }
        }

        private void FTDI_setI2CStart()
        {
            FTDI_numBytesWr = 0;
            int i;
            // Repeating each pin state four times lengthens how long each level is held before the
            // next edge.
            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; // raise freq for i2c short phase //set SDA low, SCL high, nWP low
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xfd;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }
            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; // raise freq for i2c short phase //set SDA low, SCL low, nWP low
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xfc;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }
            FT_STATUS syncResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);
            if (syncResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_setI2CStart() write error:" + syncResult.ToString()));
            }
        }

        private void FTDI_setI2CStop()
        {
            FTDI_numBytesWr = 0;
            int i;
            // SDA is pulled low while SCL is low, then SCL rises, then SDA rises while SCL is
            // high. That last edge is the I2C stop condition.
            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; // raise freq for i2c short phase //set SDA low, SCL low, nWP low
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xfc;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }
            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80;// raise freq for i2c short phase //set SDA low, SCL high, nWP low
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xfd;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }
            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; // raise freq for i2c short phase //set SDA high, SCL high, nWP low
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xff;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }
            FT_STATUS syncResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);
            if (syncResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_setI2CStop() write error:" + syncResult.ToString()));
            }
        }

        private void FTDI_readByte(out byte rxData, bool sendAck)
        {
            rxData = 0xff;
            FTDI_numBytesWr = 0;
            // A length field of 0x0000 means one byte, because the chip clocks length + 1. The
            // single byte in is the data the device shifts out.
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x20; //CLOCK_BYTES_IN
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            // One bit is clocked out from the top bit of the next byte. 0x00 drives SDA low (ACK)
            // and 0x80 leaves it high (NACK), which tells the device the read is over.
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x13; //CLOCK_BITS_OUT for the ack/nak bit
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00; //bit length
            if (sendAck)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            }
            else
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80;
            }
            // SDA is released again after the acknowledge bit, so the next byte or stop starts
            // from a released data line.
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; //set SDA high, SCL low, nWP low(off)
            FTDI_outBuffer[FTDI_numBytesWr++] = 0xfe;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x87; //SEND_IMMEDIATE
            FT_STATUS readerResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);

            if (readerResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_readByte() write error:" + readerResult.ToString()));
            }
            // Exactly one byte is expected back. A timeout returns zero bytes and throws here.
            readerResult = myFtdiDevice.Read(FTDI_inBuffer, 1, ref FTDI_numBytesRead); //only one byte is read
            if (readerResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_readByte() read error:" + readerResult.ToString()));
            }
            if(FTDI_numBytesRead != 1)
            {
                throw (new System.Exception("FTDI_readByte() read no data"));
            }
            //return the read data have shifted out via i2c
            rxData = FTDI_inBuffer[0];
        }

        private void FTDI_sendByte(byte dataSend)
        {
            FTDI_numBytesWr = 0;
            // The chip clocks one byte out, releases SDA, then clocks in the device's acknowledge
            // bit. 0x87 makes it send that bit back without waiting.
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x11; //BYTE_DATA_OUT
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            FTDI_outBuffer[FTDI_numBytesWr++] = dataSend; //byte to be sent
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x80;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0xfe; //set SDA high, SCL low, nWP low(off)
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x22; //clock one bit in (ack bit)
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x87; //SEND_IMMEDIATE immediately send back data
            FT_STATUS writeResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);

            if (writeResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_sendByte() write error:" + writeResult.ToString()));
            }

            writeResult = myFtdiDevice.Read(FTDI_inBuffer, 1, ref FTDI_numBytesRead);
            if (writeResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_sendByte() read error:" + writeResult.ToString()));
            }
            if (FTDI_numBytesRead != 1)
            {
                throw (new System.Exception("FTDI_sendByte() read no data"));
            }
            //check for bit0 (nack) at the return byte
            if((FTDI_inBuffer[0] & 0x01) != 0x00)
            {
                throw (new System.Exception("FTDI_sendByte() get no i2c acknowledge"));
            }
        }

        private void FTDI_sendStartAndAddr(byte address, bool read)
        {
            byte addrWithRW;
            FTDI_numBytesWr = 0;

            FT_STATUS sendResult;

            // The 7-bit address moves up one place to make room for the R/W bit: 0x49 becomes 0x92
            // for a write and 0x93 for a read. Bit 7 of the address is lost in the shift.
            if (read == true)
            {
                addrWithRW = (byte)((address << 1) | 0x01);
            }
            else
            {
                addrWithRW = (byte)((address << 1) & 0xfe);
            }

            int i;
            // Both lines are released first, so the same sequence works as a repeated start after
            // an acknowledged byte. SDA then falls while SCL is high, which is the start
            // condition, and SCL goes low before the data.
            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; //set SDA high, SCL high, nWP low(off)
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xff;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }

            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; //set SDA low, SCL high, nWP low
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xfd;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }

            for (i = 0; i < 4; i++)
            {
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x80; //set SDA low, SCL low, nWP low
                FTDI_outBuffer[FTDI_numBytesWr++] = 0xfc;
                FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            }

            FTDI_outBuffer[FTDI_numBytesWr++] = 0x11; //BYTE_DATA_OUT
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            FTDI_outBuffer[FTDI_numBytesWr++] = addrWithRW; //address with rw bit sent out
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x80;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0xfe; //set SDA high, SCL low, nWP low(off)
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x0b;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x22; //clock one bit in (ack bit)
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x00;
            FTDI_outBuffer[FTDI_numBytesWr++] = 0x87; //SEND_IMMEDIATE immediately send back data
            sendResult = myFtdiDevice.Write(FTDI_outBuffer, FTDI_numBytesWr, ref FTDI_numBytesSent);

            if (sendResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_sendStartAndAddr() write error:" + sendResult.ToString()));
            }
            // The single byte returned holds the sampled acknowledge bit. A NACK on the address
            // means no device answered at that address.
            sendResult = myFtdiDevice.Read(FTDI_inBuffer, 1, ref FTDI_numBytesRead);

            if (sendResult != FT_STATUS.FT_OK)
            {
                throw (new System.Exception("FTDI_sendStartAndAddr() read error:" + sendResult.ToString()));
            }
            if (FTDI_numBytesRead != 1)
            {
                throw (new System.Exception("FTDI_sendStartAndAddr() read no data"));
            }

            if ((FTDI_inBuffer[0] & 0x01) != 0x00)
            {
                throw (new System.Exception("FTDI_sendStartAndAddr() get no i2c acknowledge"));
            }
        }
    }
}
