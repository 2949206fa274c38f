// STAND-IN for FTDI's closed FTD2XX_NET library (not served by any registry, and it needs a cable and a sensor
// board, which are devices). It simulates one C232HM-DDHSL-0 USB-to-I2C cable: the MPSSE commands that
// FTDI_I2C.I2CBridge writes are decoded into I2C transactions on a bus that carries a simulated AS726x sensor
// board (Board.cs), and with AS726X_AQUASENSOR=1 the AquaSensor IO expander. Only the members that I2CBridge calls
// are here.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        private const string CableDescription = "C232HM-DDHSL-0";
        private const string CableSerial = "FT726XSIM";

        private I2CBus bus; // null while the cable is closed
        private readonly Queue<byte> rxQueue = new Queue<byte>();

        public bool IsOpen
        {
            get { return bus != null; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devCount)
        {
            devCount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (devicelist.Length > 0)
            {
                devicelist[0] = new FT_DEVICE_INFO_NODE { Description = CableDescription, SerialNumber = CableSerial };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return Open(description == CableDescription);
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return Open(serialnumber == CableSerial);
        }

        private FT_STATUS Open(bool found)
        {
            if (!found)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            bus = new I2CBus();
            rxQueue.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = OpenStatus();
            bus = null;
            return status;
        }

        private FT_STATUS OpenStatus()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS ResetDevice() { return OpenStatus(); }

        public FT_STATUS SetCharacters(byte eventChar, bool eventCharEnable, byte errorChar, bool errorCharEnable) { return OpenStatus(); }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) { return OpenStatus(); }

        public FT_STATUS SetLatency(byte latency) { return OpenStatus(); }

        public FT_STATUS SetBitMode(byte mask, byte bitMode) { return OpenStatus(); }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueueCount)
        {
            rxQueueCount = (uint)rxQueue.Count;
            return OpenStatus();
        }

        /// <summary>Returns what has queued, at most numBytesToRead bytes.</summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            while (numBytesRead < numBytesToRead && rxQueue.Count > 0)
            {
                dataBuffer[numBytesRead++] = rxQueue.Dequeue();
            }
            return OpenStatus();
        }

        /// <summary>Decodes the MPSSE commands in the buffer and runs them on the I2C bus.</summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (!IsOpen)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            bool ack = false;
            int i = 0;
            while (i < numBytesToWrite)
            {
                byte opcode = dataBuffer[i++];
                int length;
                switch (opcode)
                {
                    case 0x80: // low byte pins: value, direction; bit0 SCL, bit1 SDA
                        bus.SetPins((dataBuffer[i] & 0x01) != 0, (dataBuffer[i] & 0x02) != 0);
                        i += 2;
                        break;
                    case 0x11: // bytes out
                        length = dataBuffer[i] + (dataBuffer[i + 1] << 8) + 1;
                        i += 2;
                        for (int k = 0; k < length; k++)
                        {
                            ack = bus.WriteByte(dataBuffer[i++]);
                        }
                        break;
                    case 0x22: // bits in: the acknowledge of the last byte out
                        i++;
                        rxQueue.Enqueue((byte)(ack ? 0x00 : 0x01));
                        break;
                    case 0x20: // bytes in
                        length = dataBuffer[i] + (dataBuffer[i + 1] << 8) + 1;
                        i += 2;
                        for (int k = 0; k < length; k++)
                        {
                            rxQueue.Enqueue(bus.ReadByte());
                        }
                        break;
                    case 0x81: // read the high byte pins; bit4 is the sensor's interrupt line
                        rxQueue.Enqueue((byte)(bus.InterruptActive() ? 0x00 : 0x10));
                        break;
                    case 0x13: // bits out (acknowledge of a byte in)
                    case 0x82: // high byte pins
                    case 0x86: // clock divisor
                    case 0x9E: // drive-zero mode
                        i += 2;
                        break;
                    case 0x85: // loop-back off
                    case 0x87: // send immediate
                    case 0x8A: // clock divide by 5 off
                    case 0x8C: // 3-phase clocking on
                    case 0x97: // adaptive clocking off
                        break;
                    default: // bad command: answered with 0xFA and the command
                        rxQueue.Enqueue(0xFA);
                        rxQueue.Enqueue(opcode);
                        break;
                }
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }
    }

    /// <summary>A device on the simulated I2C bus: a register pointer with auto-increment.</summary>
    internal abstract class I2CDevice
    {
        public byte Pointer;
        public abstract byte Read(byte reg);
        public abstract void Write(byte reg, byte value);
    }

    /// <summary>I2C bus: START and STOP from the pin levels, address phase, register pointer, data.</summary>
    internal class I2CBus
    {
        private readonly Dictionary<int, I2CDevice> devices = new Dictionary<int, I2CDevice>();
        private bool scl = true, sda = true;
        private bool addressPhase, pointerPhase, reading;
        private I2CDevice selected;
        private readonly SensorBoard board = new SensorBoard();

        public I2CBus()
        {
            devices[SensorBoard.Address] = board;
            if (SensorBoard.Setting("AS726X_AQUASENSOR", "0") == "1")
            {
                devices[IoExpander.Address] = new IoExpander();
            }
        }

        public void SetPins(bool newScl, bool newSda)
        {
            if (scl && newScl && sda != newSda)
            {
                // SDA falling while SCL is high is a START, rising a STOP
                addressPhase = !newSda;
                selected = null;
            }
            scl = newScl;
            sda = newSda;
        }

        /// <returns>true when the byte is acknowledged</returns>
        public bool WriteByte(byte value)
        {
            if (addressPhase)
            {
                addressPhase = false;
                devices.TryGetValue(value >> 1, out selected);
                reading = (value & 0x01) != 0;
                pointerPhase = !reading;
                return selected != null;
            }
            if (selected == null || reading)
            {
                return false;
            }
            if (pointerPhase)
            {
                pointerPhase = false;
                selected.Pointer = value;
            }
            else
            {
                selected.Write(selected.Pointer++, value);
            }
            return true;
        }

        public byte ReadByte()
        {
            if (selected == null || !reading)
            {
                return 0xFF; // nobody drives SDA
            }
            return selected.Read(selected.Pointer++);
        }

        public bool InterruptActive()
        {
            return board.InterruptActive();
        }
    }
}
