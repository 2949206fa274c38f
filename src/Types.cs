using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AS726x_GUI
{
    public enum DeviceNames { AS7261, AS7262, AS7263, AS7261N, AS7262N, AS7263N, AS7264N }

    /// <summary>Direct registers of AS7261N and AS7264N (see RegisterTable)</summary>
    public enum RegAddrs7261n : byte
    {
        LED_IND = 0x84,
        GAIN_IDRV = 0xB9,
        ATIME = 0xD9,
        BANK = 0xDB,
        LED_ON = 0xEA,
        INTR_CLEAR = 0xF8
    }

    /// <summary>Virtual registers of AS7261</summary>
    public enum RegAddrs7261 : byte { CONTROL_SETUP = 0x04, INT_T = 0x05, LED_CONTROL = 0x07 }

    /// <summary>Virtual registers of AS7262</summary>
    public enum RegAddrs7262 : byte { CONTROL_SETUP = 0x04, INT_T = 0x05, LED_CONTROL = 0x07 }

    /// <summary>Virtual registers of AS7263</summary>
    public enum RegAddrs7263 : byte { CONTROL_SETUP = 0x04, INT_T = 0x05, LED_CONTROL = 0x07 }

    /// <summary>
    /// A float over its four register bytes; b0 is the byte at the lowest register (bits 31..24).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct floatStruct
    {
        [FieldOffset(0)] public float f;
        [FieldOffset(3)] public byte b0;
        [FieldOffset(2)] public byte b1;
        [FieldOffset(1)] public byte b2;
        [FieldOffset(0)] public byte b3;
    }

    /// <summary>
    /// Value cell of the register grid: hands the text typed in to dataGridViewRegs_CellValueChanged, which parses
    /// it as hex (Mono would parse it with the converter of the byte the cell holds, and refuse "A0").
    /// </summary>
    public class RegisterValueCell : DataGridViewTextBoxCell
    {
        public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
            TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
        {
            return formattedValue;
        }
    }
}

namespace AS726x_iSPI_GUI
{
    /// <summary>Temperature compensation sheet: one row a whole degree, a factor a channel</summary>
    public class TempCompensation
    {
        public bool isTempComp;
        public int[] temperature;
        public int tempMin;
        public int tempMax;
        public float[,] compValue;
    }

    /// <summary>One NTU segment: ntu = slope x value + offset for min &lt;= value &lt;= max</summary>
    public struct NtuCalcParam
    {
        public float min;
        public float max;
        public float slope;
        public float offset;
    }
}
