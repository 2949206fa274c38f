// STAND-IN: the simulated AS726x sensor board on the simulated cable's I2C bus (a device, so not rebuilt for real).
// Set by environment variables, read when the cable is opened:
//   AS726X_SENSOR  AS7261 | AS7262 (default) | AS7263 | AS7261N | AS7264N
//   AS726X_LIGHT   a;b;c;d;e;f  counts per ms at gain 1x for channels 1..6 (default 10;20;30;40;50;60)
//   AS726X_TEMP    temperature in degrees C (default 25)
//   AS726X_FW      firmware version major.minor.sub (default 12.0.0)
//   AS726X_AQUASENSOR  1: the board carries the AquaSensor IO expander at 0x20 (default 0)
//   AS726X_EXT_TEMP    the expander's external temperature in degrees C (default 25)
using System;
using System.Globalization;
using System.Linq;

namespace FTD2XX_NET
{
    internal class SensorBoard : I2CDevice
    {
        public const int Address = 0x49;
        private static readonly double[] GainFactors = { 1.0, 3.7, 16.0, 64.0 };

        private readonly string type;
        private readonly bool directRegs; // AS7261N, AS7264N
        private readonly double[] light;
        private readonly double temperature;
        private readonly int[] firmware;

        private readonly byte[] vreg = new byte[0x80];  // virtual registers
        private readonly byte[] reg = new byte[0x100];  // direct registers
        private DateTime setupWritten = DateTime.Now;   // last CONTROL_SETUP write
        private DateTime conversionStarted;
        private bool converting;

        // the virtual register interface on physical registers 0x00 STATUS, 0x01 WRITE, 0x02 READ
        private bool writePending, rxValid;
        private byte pendingAddr, readBuffer;

        public SensorBoard()
        {
            type = Setting("AS726X_SENSOR", "AS7262");
            directRegs = type.EndsWith("N");
            light = Setting("AS726X_LIGHT", "10;20;30;40;50;60").Split(';').Select(Number).ToArray();
            temperature = Number(Setting("AS726X_TEMP", "25"));
            firmware = Setting("AS726X_FW", "12.0.0").Split('.').Select(int.Parse).ToArray();
            vreg[0x05] = 0xFF;
        }

        internal static string Setting(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        internal static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        public override byte Read(byte addr)
        {
            switch (addr)
            {
                case 0x00:
                    return (byte)(rxValid ? 0x01 : 0x00); // TX_VALID stays low: a write is taken at once
                case 0x02:
                    rxValid = false;
                    return readBuffer;
            }
            return directRegs ? DirectRead(addr) : (byte)0xFF;
        }

        public override void Write(byte addr, byte value)
        {
            if (addr == 0x01)
            {
                if (writePending)
                {
                    writePending = false;
                    VirtualWrite(pendingAddr, value);
                }
                else if ((value & 0x80) != 0)
                {
                    writePending = true;
                    pendingAddr = (byte)(value & 0x7F);
                }
                else
                {
                    readBuffer = VirtualRead(value);
                    rxValid = true;
                }
            }
            else if (directRegs)
            {
                DirectWrite(addr, value);
            }
        }

        /// <summary>The INT line is pulled low while data is ready with the interrupt enabled.</summary>
        public bool InterruptActive()
        {
            if (directRegs)
            {
                return (reg[0xF9] & 0x04) != 0 && DirectRead(0xF8) == 0x04;
            }
            return (vreg[0x04] & 0x40) != 0 && DataReady();
        }

        private bool DataReady()
        {
            return (DateTime.Now - setupWritten).TotalMilliseconds >= vreg[0x05] * 2.8;
        }

        private ushort Raw(int channel, int gainLevel, double ms)
        {
            return (ushort)Math.Min(65535, Math.Round(light[channel] * GainFactors[gainLevel] * ms));
        }

        private ushort VirtualRaw(int channel)
        {
            return Raw(channel, (vreg[0x04] >> 4) & 0x03, vreg[0x05] * 2.8);
        }

        private byte VirtualRead(byte addr)
        {
            if (addr == 0x01)
            {
                return (byte)(type == "AS7261" ? 0x3D : type == "AS7262" ? 0x3E : type == "AS7263" ? 0x3F : 0x00);
            }
            if (addr == 0x00) return 0x40;
            if (addr == 0x02) return (byte)firmware[0];
            if (addr == 0x03) return (byte)((firmware[1] << 4) | firmware[2]);
            if (addr == 0x04) return (byte)((vreg[0x04] & 0xFD) | (DataReady() ? 0x02 : 0x00));
            if (addr == 0x06) return (byte)(sbyte)Math.Round(temperature);
            if (addr >= 0x08 && addr <= 0x13)
            {
                ushort raw = VirtualRaw((addr - 0x08) / 2);
                return (byte)(addr % 2 == 0 ? raw >> 8 : raw);
            }
            if (addr >= 0x14 && addr < 0x44)
            {
                return CalibratedByte(addr);
            }
            return vreg[addr];
        }

        private void VirtualWrite(byte addr, byte value)
        {
            vreg[addr] = value;
            if (addr == 0x04)
            {
                setupWritten = DateTime.Now;
            }
        }

        /// <summary>Calibrated values: floats (lowest address = bits 31..24) or, from AS7261 firmware 11 on,
        /// lux and CCT as 16-bit high/low.</summary>
        private byte CalibratedByte(byte addr)
        {
            double scale = GainFactors[(vreg[0x04] >> 4) & 0x03] * vreg[0x05] * 2.8;
            double[] values = new double[6];
            for (int i = 0; i < 6; i++)
            {
                values[i] = VirtualRaw(i) / scale;
            }
            if (type == "AS7261")
            {
                values = Colour(values[0], values[1], values[2]);
                if (firmware[0] >= 11 && addr >= 0x3C)
                {
                    ushort word = (ushort)Math.Min(65535, Math.Round(values[addr < 0x3E ? 10 : 11]));
                    return (byte)(addr % 2 == 0 ? word >> 8 : word);
                }
            }
            int index = (addr - 0x14) / 4;
            if (index >= values.Length)
            {
                return 0;
            }
            byte[] bytes = BitConverter.GetBytes((float)values[index]);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes[(addr - 0x14) % 4];
        }

        /// <summary>AS7261 values from X, Y, Z: X, Y, Z, x, y, u', v', u, v, Duv, lux, CCT.</summary>
        private static double[] Colour(double X, double Y, double Z)
        {
            double x = X / (X + Y + Z), y = Y / (X + Y + Z);
            double d = X + 15 * Y + 3 * Z;
            double u = 4 * X / d, v = 6 * Y / d;
            // McCamy's CCT
            double n = (x - 0.3320) / (0.1858 - y);
            double cct = 449 * n * n * n + 3525 * n * n + 6823.3 * n + 5520.33;
            // Krystek's approximation of the Planckian locus in CIE 1960 u, v
            double t = cct;
            double uT = (0.860117757 + 1.54118254e-4 * t + 1.28641212e-7 * t * t) / (1 + 8.42420235e-4 * t + 7.08145163e-7 * t * t);
            double vT = (0.317398726 + 4.22806245e-5 * t + 4.20481691e-8 * t * t) / (1 - 2.89741816e-5 * t + 1.61456053e-7 * t * t);
            double duv = Math.Sqrt((u - uT) * (u - uT) + (v - vT) * (v - vT));
            return new[] { X, Y, Z, x, y, u, 1.5 * v, u, v, duv, Y, cct };
        }

        private byte DirectRead(byte addr)
        {
            if (addr == 0xF8 && converting && (DateTime.Now - conversionStarted).TotalMilliseconds >= (256 - reg[0xD9]) * 2.8)
            {
                converting = false;
                reg[0xF8] = 0x04;
            }
            if (addr == 0x10) return 0x72;
            if (addr == 0xD1 || addr == 0xD2)
            {
                short tenths = (short)Math.Round(temperature * 10);
                return (byte)(addr == 0xD1 ? tenths >> 8 : tenths);
            }
            int word = addr == 0xDC || addr == 0xDD ? 3 : addr == 0xDE || addr == 0xDF ? 1
                : addr == 0xEC || addr == 0xED ? 2 : addr == 0xEE || addr == 0xEF ? 0 : -1;
            if (word >= 0)
            {
                ushort raw = DirectRaw(word);
                return (byte)(addr % 2 == 0 ? raw : raw >> 8);
            }
            return reg[addr];
        }

        /// <summary>The data words X (0), Y (1), Z (2) and N (3) in the bank set in BANK.</summary>
        private ushort DirectRaw(int word)
        {
            bool bank1 = (reg[0xDB] & 0x80) != 0;
            bool as7261n = type == "AS7261N";
            int[] channels = bank1 ? new[] { 0, 1, 2, as7261n ? 4 : 5 } : new[] { 0, 1, 3, as7261n ? 5 : 4 };
            return Raw(channels[word], reg[0xB9] & 0x03, (256 - reg[0xD9]) * 2.8);
        }

        private void DirectWrite(byte addr, byte value)
        {
            if (addr == 0xF8)
            {
                if ((value & 0x04) != 0)
                {
                    reg[0xF8] = 0;
                }
                return;
            }
            reg[addr] = value;
            if (addr == 0xFA && value == 0x03)
            {
                converting = true;
                conversionStarted = DateTime.Now;
                reg[0xF8] = 0;
            }
        }
    }

    /// <summary>The AquaSensor IO expander: 0x00..0x02 firmware version, 0x03 LED select,
    /// 0x04/0x05 external temperature x 10, signed, high byte first.</summary>
    internal class IoExpander : I2CDevice
    {
        public const int Address = 0x20;
        private readonly short tenths = (short)Math.Round(SensorBoard.Number(SensorBoard.Setting("AS726X_EXT_TEMP", "25")) * 10);
        private byte ledSelect;

        public override byte Read(byte addr)
        {
            switch (addr)
            {
                case 0x00: return 1;
                case 0x01: return 2;
                case 0x02: return 0;
                case 0x03: return ledSelect;
                case 0x04: return (byte)(tenths >> 8);
                case 0x05: return (byte)tenths;
            }
            return 0xFF;
        }

        public override void Write(byte addr, byte value)
        {
            if (addr == 0x03)
            {
                ledSelect = value;
            }
        }
    }
}
