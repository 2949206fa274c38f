using System;

namespace AS726x_GUI
{
    /// <summary>
    /// Drives the AS72xx virtual register protocol through three physical registers: status, write
    /// and read. Each access is a multi-step handshake of polls and writes.
    /// </summary>
    public class VirtualRegister
    {
        ///<summary>instance of the I2C object from the I2CBridge.cs file</summary>
        private static FTDI_I2C.I2CBridge m_I2c;

        ///<summary>status register address for all AS72xx devices, reads only</summary>
        private const byte AS72xx_status_reg = 0x00;
        ///<summary>write register address for all AS72xx devices, writes only</summary>
        private const byte AS72xx_write_reg = 0x01;
        ///<summary>read register address for all AS72xx devices, read only</summary>
        private const byte AS72xx_read_reg = 0x02;

        ///<summary>Command to the AS7261 to indicate that a write is occurring</summary>
        private const byte AS72xx_tx_valid = 0x02;
        ///<summary>Response from the AS7261 indicating that a read is ready</summary>
        private const byte AS72xx_rx_valid = 0x01;

        ///<summary>is the registers device specific identifier</summary>
        private byte m_DeviceId;

        /// <summary>
        /// Holds the handshake steps of one Write or Read together. The write register takes an
        /// address byte and then a value byte, so two transfers must not interleave. The lock
        /// belongs to the instance, so it only orders calls on this instance.
        /// </summary>
        private object m_FunctionLock = new object();

        //-------------------------------------------------------
        /// <summary>
        /// Class constructor. Needs to know whether it is constructing
        /// a version for the calibrated register set or the direct one,
        /// and needs the current instance of the FT2232H I2C bridge.
        /// </summary>
        /// <param name="deviceId">deviceID value used to get data from specific slave device</param>
        public VirtualRegister(byte deviceId, FTDI_I2C.I2CBridge i2c)
        {
            m_DeviceId = deviceId;
            // m_I2c is static, so constructing any instance replaces the bridge for every existing
            // instance.
            m_I2c = i2c;
        }
        //-------------------------------------------------------
        /// <summary>
        /// Allows writing to a register. Requires the address and the target value.
        /// </summary>
        /// <param name="regAddr">RegisterAddress gets sent to the I2C bus to set up write operation</param>
        /// <param name="regValue">RegisterValue is the calue to be stored at the target RegisterAddress</param>
        public void Write(byte regAddr, byte regValue)
        {
            lock (m_FunctionLock)
            {
                byte status;
                int i;
                //First, we poll the status register.
                //If the RX_VALID bit is high, we error out because a read transfer is pending;
                //otherwise we wait until the TX_VALID bit goes low.
                for (i = 0; i <= 1001; i++)
                {
                    m_I2c.ReadSingleReg(m_DeviceId, AS72xx_status_reg, out status);
                    if ((status & AS72xx_rx_valid) == AS72xx_rx_valid)
                    {
                        // Fails at once instead of waiting. RX_VALID set means an earlier read
                        // result has not yet been taken from the read register.
                        throw new Exception("Error while reading status register for ready to write address: rx transfer pending");
                    }
                    if ((status & AS72xx_tx_valid) != AS72xx_tx_valid)
                    {
                        break;
                    }
                }
                // The loop runs i from 0 to 1001, so i reaches 1002 only when all 1002 polls ran
                // without a break. A break leaves i at 1001 or less.
                if (i == 1002)
                {
                    throw new Exception("Timeout while waiting for ready to write address");
                }

                //Now we write the register addr with the MSB set to 1 (to indicate this is an address value)
                m_I2c.WriteSingleReg(m_DeviceId, AS72xx_write_reg, (byte)(regAddr | (1 << 7)));

                //now, we poll the tx_valid bit again until it goes low to indicate the register address was accepted by the AS72xx
                for (i = 0; i <= 1001; i++)
                {
                    m_I2c.ReadSingleReg(m_DeviceId, AS72xx_status_reg, out status);
                    if ((status & AS72xx_tx_valid) != AS72xx_tx_valid)
                    {
                        break;
                    }
                }
                if (i == 1002)
                {
                    throw new Exception("Timeout while waiting for ready to write register value");
                }
                // The device takes this byte as the value only because it follows the address byte
                // sent with bit 7 set. Sending it without that address write would start a read
                // instead.
                m_I2c.WriteSingleReg(m_DeviceId, AS72xx_write_reg, regValue);
            }
        }
        //-------------------------------------------------------
        /// <summary>
        /// Allows reading from a register. Needs the register address.
        /// </summary>
        /// <param name="regAddr">Gets sent to the I2C bus to set up read operation</param>
        /// <returns>register value</returns>
        public byte Read(byte regAddr)
        {
            lock (m_FunctionLock)
            {
                byte status, readValue;
                int i;

                for (i = 0; i <= 1001; i++)
                {
                    m_I2c.ReadSingleReg(m_DeviceId, AS72xx_status_reg, out status);
                    if ((status & AS72xx_tx_valid) != AS72xx_tx_valid)
                    {
                        break;
                    }
                }
                if (i == 1002)
                {
                    throw new Exception("Timeout while waiting for ready to read");
                }

                // Bit 7 clear marks a read request, so regAddr must be below 0x80. For example,
                // 0x85 would be taken as the address 0x05 of a write.
                m_I2c.WriteSingleReg(m_DeviceId, AS72xx_write_reg, regAddr);

                // Waits for RX_VALID, which means the requested value is waiting in the read
                // register.
                for (i = 0; i <= 1001; i++)
                {
                    m_I2c.ReadSingleReg(m_DeviceId, AS72xx_status_reg, out status);
                    if ((status & AS72xx_rx_valid) == AS72xx_rx_valid)
                    {
                        break;
                    }
                }
                if (i == 1002)
                {
                    throw new Exception("Timeout while waiting for ready to read");
                }
                m_I2c.ReadSingleReg(m_DeviceId, AS72xx_read_reg, out readValue);
                return readValue;
            }
        }
        //-------------------------------------------------------
        /// <summary>
        /// Shares address of I2C example for access by other functions
        /// </summary>
        /// <param name="b">Address of the I2C example we are using</param>
        public void SetI2C(FTDI_I2C.I2CBridge b)
        {
            // Replaces the static bridge, so every instance uses b from now on.
            m_I2c = b;
        }

        //-------------------------------------------------------
        /// <summary>
        /// read/write property to update the device Id for multiple device applications.
        /// </summary>
        /// <value>The device identifier.</value>
        public byte DeviceId
        {
            get { return m_DeviceId; }
            set { m_DeviceId = value; }
        }
    }
}
