/*
 * Keeps a single shared register map for the selected sensor and mirrors it in a DataGridView,
 * reading and writing the values over an I2C bridge or through a virtual-register accessor. The
 * grid, bridge, accessor and parent form are supplied through setters and used directly, so they
 * must be set before the methods that use them run. A device-specific list is built first, and
 * PopulateDataGrid then turns it into rows. RefreshRegValues reads every register into the list
 * and copies the values into the grid by address. The update methods change list entries and can
 * mark them changed, and WriteChangedRegs then sends only the marked entries to the device, clears
 * their flags and notifies the parent form. The list is the source of truth and the grid only
 * shows it.
 */
using FTDI_I2C;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AS726x_GUI
{
    // a structure to hold register values, names and addresses
    public struct Register
    {
        /// <summary>
        /// Shown in grid column 1 and never used for lookups, which all go by address.
        /// </summary>
        public string name;
        /// <summary>
        /// Key used by every lookup and by the grid's column 0. Lookups compare only this byte, so
        /// a direct register and a virtual register could share a number.
        /// </summary>
        public byte address;
        public byte value;
        /// <summary>
        /// Turned into the "r" or "r/w" text of grid column 2 and returned by IsRegisterReadOnly.
        /// </summary>
        public bool readOnly;
        /// <summary>
        /// Set by UpdateRegisterValue and, on request, by UpdateRegisterValueAndTable, and cleared
        /// by WriteChangedRegs once the value has reached the device. It marks a pending write.
        /// </summary>
        public bool changed;
        /// <summary>
        /// Chooses the access path: true sends reads and writes to virtualRegister, false sends
        /// them to the I2C bridge as single-register transfers.
        /// </summary>
        public bool isVirtual;

        /// <summary>
        /// Default form: a read/write register read directly over I2C, with value 0 until the first
        /// refresh.
        /// </summary>
        public Register(string nm, byte addr)
        {
            this.name = nm;
            this.address = addr;
            this.value = 0;
            this.readOnly = false;
            this.changed = false;
            this.isVirtual = false;
        }

        /// <summary>
        /// Same as the two-argument form, with an explicit read-only flag; still a direct I2C
        /// register.
        /// </summary>
        public Register(string nm, byte addr, bool rdOnly)
        {
            this.name = nm;
            this.address = addr;
            this.value = 0;
            this.readOnly = rdOnly;
            this.changed = false;
            this.isVirtual = false;
        }

        /// <summary>
        /// Full form used for virtual-register devices, where both flags are passed explicitly.
        /// </summary>
        public Register(string nm, byte addr, bool rdOnly, bool virt)
        {
            this.name = nm;
            this.address = addr;
            this.value = 0;
            this.readOnly = rdOnly;
            this.changed = false;
            this.isVirtual = virt;
        }
    }

    /// <summary>
    /// Static, so one table, one grid and one bridge are shared by the whole application. Register
    /// is a struct, so every change to a list entry must copy it out, modify it and store it back.
    /// </summary>
    static class RegisterTable
    {
        private static DataGridView dataGrid;
        private static I2CBridge I2C;
        private static VirtualRegister virtualRegister;
        /// <summary>
        /// Filled in insertion order, and the grid rows follow that order. Entries are not sorted
        /// by address.
        /// </summary>
        private static List<Register> regTable = new List<Register>();

        /// <summary>
        /// Called back by WriteChangedRegs after each successful write, so it must be set before
        /// any changed register is written.
        /// </summary>
        public static Form1 parentForm;

        /// <summary>
        /// Empties the list but leaves the grid rows in place until PopulateDataGrid runs again.
        /// </summary>
        public static void ClearRegTable() { regTable.Clear(); }

        /// <summary>
        /// Appends to the current list without clearing it. Calling it twice without ClearRegTable
        /// gives duplicate entries, and the update methods then change every copy because they loop
        /// over the whole list.
        /// </summary>
        public static void GenerateRegTable(DeviceNames dev)
        {
            switch (dev)
            {
                // Both device names share one map of direct registers at scattered addresses, all
                // accessed over I2C. The data, temperature and chip ID and revision registers are
                // marked read-only, and the configuration and interrupt registers stay writable.
                case DeviceNames.AS7261N:
                case DeviceNames.AS7264N:
                    regTable.Add(new Register("BANK", 0xDB));
                    regTable.Add(new Register("GAIN IDRV", 0xB9));
                    regTable.Add(new Register("ATIME", 0xD9));
                    regTable.Add(new Register("WTIME", 0xDA));
                    regTable.Add(new Register("NDATAL", 0xDC, true));
                    regTable.Add(new Register("NDATAH", 0xDD, true));
                    regTable.Add(new Register("YDATAL", 0xDE, true));
                    regTable.Add(new Register("YDATAH", 0xDF, true));
                    regTable.Add(new Register("ZDATAL", 0xEC, true));
                    regTable.Add(new Register("ZDATAH", 0xED, true));
                    regTable.Add(new Register("XDATAL", 0xEE, true));
                    regTable.Add(new Register("XDATAH", 0xEF, true));
                    regTable.Add(new Register("DATA ENABLE", 0xFA));
                    regTable.Add(new Register("AZ", 0xBA));
                    regTable.Add(new Register("TMPH", 0xD1, true));
                    regTable.Add(new Register("TMPL", 0xD2, true));
                    regTable.Add(new Register("TMP CONFIG", 0xD3));
                    regTable.Add(new Register("LED ON", 0xEA));
                    regTable.Add(new Register("LED IND", 0x84));
                    regTable.Add(new Register("INTR PIN CONFIG", 0x22));
                    regTable.Add(new Register("INTR CLEAR", 0xF8));
                    regTable.Add(new Register("INTR ENABLE", 0xF9));
                    regTable.Add(new Register("CHIP_ID", 0x10, true));
                    regTable.Add(new Register("CHIP_REV", 0x11, true));
                    regTable.Add(new Register("DEVICE CONFIG 1", 0x70));
                    regTable.Add(new Register("DEVICE CONFIG 2", 0x71));
                    regTable.Add(new Register("DEVICE CONFIG 3", 0xB0));
                    regTable.Add(new Register("DEVICE CONFIG 4", 0x88));
                    regTable.Add(new Register("DEVICE CONFIG 5", 0x9A));
                    regTable.Add(new Register("POWER MODE", 0x73));
                    break;

                // Virtual-register map where only CONTROL_SETUP, INT_T and LED_CONTROL are
                // writable. Each calibration value takes four bytes, listed from B3 down to B0, so
                // the grid shows descending addresses within a group, for example CAL_X_B3 at 0x17
                // down to CAL_X_B0 at 0x14. In total there are 68 entries, covering 0x00 to 0x43.
                case DeviceNames.AS7261:
                    regTable.Add(new Register("HW_VERSION_HI", 0x00, true, true));
                    regTable.Add(new Register("HW_VERSION_LO", 0x01, true, true));
                    regTable.Add(new Register("FW_VERSION_HI", 0x02, true, true));
                    regTable.Add(new Register("FW_VERSION_LO", 0x03, true, true));
                    regTable.Add(new Register("CONTROL_SETUP", 0x04, false, true));
                    regTable.Add(new Register("INT_T", 0x05, false, true));
                    regTable.Add(new Register("DEVICE_TEMP", 0x06, true, true));
                    regTable.Add(new Register("LED_CONTROL", 0x07, false, true));
                    regTable.Add(new Register("X_HIGH", 0x08, true, true));
                    regTable.Add(new Register("X_LOW", 0x09, true, true));
                    regTable.Add(new Register("Y_HIGH", 0x0A, true, true));
                    regTable.Add(new Register("Y_LOW", 0x0B, true, true));
                    regTable.Add(new Register("Z_HIGH", 0x0C, true, true));
                    regTable.Add(new Register("Z_LOW", 0x0D, true, true));
                    regTable.Add(new Register("NIR_HIGH", 0x0E, true, true));
                    regTable.Add(new Register("NIR_LOW", 0x0F, true, true));
                    regTable.Add(new Register("DARK_HIGH", 0x10, true, true));
                    regTable.Add(new Register("DARK_LOW", 0x11, true, true));
                    regTable.Add(new Register("CLEAR_HIGH", 0x12, true, true));
                    regTable.Add(new Register("CLEAR_LOW", 0x13, true, true));
                    regTable.Add(new Register("CAL_X_B3", 0x17, true, true));
                    regTable.Add(new Register("CAL_X_B2", 0x16, true, true));
                    regTable.Add(new Register("CAL_X_B1", 0x15, true, true));
                    regTable.Add(new Register("CAL_X_B0", 0x14, true, true));
                    regTable.Add(new Register("CAL_Y_B3", 0x1B, true, true));
                    regTable.Add(new Register("CAL_Y_B2", 0x1A, true, true));
                    regTable.Add(new Register("CAL_Y_B1", 0x19, true, true));
                    regTable.Add(new Register("CAL_Y_B0", 0x18, true, true));
                    regTable.Add(new Register("CAL_Z_B3", 0x1F, true, true));
                    regTable.Add(new Register("CAL_Z_B2", 0x1E, true, true));
                    regTable.Add(new Register("CAL_Z_B1", 0x1D, true, true));
                    regTable.Add(new Register("CAL_Z_B0", 0x1C, true, true));
                    regTable.Add(new Register("CAL_x_B3", 0x23, true, true));
                    regTable.Add(new Register("CAL_x_B2", 0x22, true, true));
                    regTable.Add(new Register("CAL_x_B1", 0x21, true, true));
                    regTable.Add(new Register("CAL_x_B0", 0x20, true, true));
                    regTable.Add(new Register("CAL_y_B3", 0x27, true, true));
                    regTable.Add(new Register("CAL_y_B2", 0x26, true, true));
                    regTable.Add(new Register("CAL_y_B1", 0x25, true, true));
                    regTable.Add(new Register("CAL_y_B0", 0x24, true, true));
                    regTable.Add(new Register("CAL_upri_B3", 0x2B, true, true));
                    regTable.Add(new Register("CAL_upri_B2", 0x2A, true, true));
                    regTable.Add(new Register("CAL_upri_B1", 0x29, true, true));
                    regTable.Add(new Register("CAL_upri_B0", 0x28, true, true));
                    regTable.Add(new Register("CAL_vpri_B3", 0x2F, true, true));
                    regTable.Add(new Register("CAL_vpri_B2", 0x2E, true, true));
                    regTable.Add(new Register("CAL_vpri_B1", 0x2D, true, true));
                    regTable.Add(new Register("CAL_vpri_B0", 0x2C, true, true));
                    regTable.Add(new Register("CAL_u_B3", 0x33, true, true));
                    regTable.Add(new Register("CAL_u_B2", 0x32, true, true));
                    regTable.Add(new Register("CAL_u_B1", 0x31, true, true));
                    regTable.Add(new Register("CAL_u_B0", 0x30, true, true));
                    regTable.Add(new Register("CAL_v_B3", 0x37, true, true));
                    regTable.Add(new Register("CAL_v_B2", 0x36, true, true));
                    regTable.Add(new Register("CAL_v_B1", 0x35, true, true));
                    regTable.Add(new Register("CAL_v_B0", 0x34, true, true));
                    regTable.Add(new Register("CAL_duv_B3", 0x3B, true, true));
                    regTable.Add(new Register("CAL_duv_B2", 0x3A, true, true));
                    regTable.Add(new Register("CAL_duv_B1", 0x39, true, true));
                    regTable.Add(new Register("CAL_duv_B0", 0x38, true, true));
                    regTable.Add(new Register("CAL_LUX_B3", 0x3F, true, true));
                    regTable.Add(new Register("CAL_LUX_B2", 0x3E, true, true));
                    regTable.Add(new Register("CAL_LUX_B1", 0x3D, true, true));
                    regTable.Add(new Register("CAL_LUX_B0", 0x3C, true, true));
                    regTable.Add(new Register("CAL_CCT_B3", 0x43, true, true));
                    regTable.Add(new Register("CAL_CCT_B2", 0x42, true, true));
                    regTable.Add(new Register("CAL_CCT_B1", 0x41, true, true));
                    regTable.Add(new Register("CAL_CCT_B0", 0x40, true, true));
                    break;

                // Same first eight virtual registers as the AS7261 map, followed by six 16-bit
                // channel results and six four-byte calibration groups. These groups are listed B0
                // first, in ascending address order, and end at 0x2B.
                case DeviceNames.AS7262:
                    regTable.Add(new Register("HW_VERSION_HI", 0x00, true, true));
                    regTable.Add(new Register("HW_VERSION_LO", 0x01, true, true));
                    regTable.Add(new Register("FW_VERSION_HI", 0x02, true, true));
                    regTable.Add(new Register("FW_VERSION_LO", 0x03, true, true));
                    regTable.Add(new Register("CONTROL_SETUP", 0x04, false, true));
                    regTable.Add(new Register("INT_T", 0x05, false, true));
                    regTable.Add(new Register("DEVICE_TEMP", 0x06, true, true));
                    regTable.Add(new Register("LED_CONTROL", 0x07, false, true));
                    regTable.Add(new Register("V_HIGH", 0x08, true, true));
                    regTable.Add(new Register("V_LOW", 0x09, true, true));
                    regTable.Add(new Register("B_HIGH", 0x0A, true, true));
                    regTable.Add(new Register("B_LOW", 0x0B, true, true));
                    regTable.Add(new Register("G_HIGH", 0x0C, true, true));
                    regTable.Add(new Register("G_LOW", 0x0D, true, true));
                    regTable.Add(new Register("Y_HIGH", 0x0E, true, true));
                    regTable.Add(new Register("Y_LOW", 0x0F, true, true));
                    regTable.Add(new Register("O_HIGH", 0x10, true, true));
                    regTable.Add(new Register("O_LOW", 0x11, true, true));
                    regTable.Add(new Register("R_HIGH", 0x12, true, true));
                    regTable.Add(new Register("R_LOW", 0x13, true, true));
                    regTable.Add(new Register("V_CAL_B0", 0x14, true, true));
                    regTable.Add(new Register("V_CAL_B1", 0x15, true, true));
                    regTable.Add(new Register("V_CAL_B2", 0x16, true, true));
                    regTable.Add(new Register("V_CAL_B3", 0x17, true, true));
                    regTable.Add(new Register("B_CAL_B0", 0x18, true, true));
                    regTable.Add(new Register("B_CAL_B1", 0x19, true, true));
                    regTable.Add(new Register("B_CAL_B2", 0x1A, true, true));
                    regTable.Add(new Register("B_CAL_B3", 0x1B, true, true));
                    regTable.Add(new Register("G_CAL_B0", 0x1C, true, true));
                    regTable.Add(new Register("G_CAL_B1", 0x1D, true, true));
                    regTable.Add(new Register("G_CAL_B2", 0x1E, true, true));
                    regTable.Add(new Register("G_CAL_B3", 0x1F, true, true));
                    regTable.Add(new Register("Y_CAL_B0", 0x20, true, true));
                    regTable.Add(new Register("Y_CAL_B1", 0x21, true, true));
                    regTable.Add(new Register("Y_CAL_B2", 0x22, true, true));
                    regTable.Add(new Register("Y_CAL_B3", 0x23, true, true));
                    regTable.Add(new Register("O_CAL_B0", 0x24, true, true));
                    regTable.Add(new Register("O_CAL_B1", 0x25, true, true));
                    regTable.Add(new Register("O_CAL_B2", 0x26, true, true));
                    regTable.Add(new Register("O_CAL_B3", 0x27, true, true));
                    regTable.Add(new Register("R_CAL_B0", 0x28, true, true));
                    regTable.Add(new Register("R_CAL_B1", 0x29, true, true));
                    regTable.Add(new Register("R_CAL_B2", 0x2A, true, true));
                    regTable.Add(new Register("R_CAL_B3", 0x2B, true, true));
                    break;

                // Same layout as the AS7262 map, with the six channels named R to W. The addresses
                // match that map one for one.
                case DeviceNames.AS7263:
                    regTable.Add(new Register("HW_VERSION_HI", 0x00, true, true));
                    regTable.Add(new Register("HW_VERSION_LO", 0x01, true, true));
                    regTable.Add(new Register("FW_VERSION_HI", 0x02, true, true));
                    regTable.Add(new Register("FW_VERSION_LO", 0x03, true, true));
                    regTable.Add(new Register("CONTROL_SETUP", 0x04, false, true));
                    regTable.Add(new Register("INT_T", 0x05, false, true));
                    regTable.Add(new Register("DEVICE_TEMP", 0x06, true, true));
                    regTable.Add(new Register("LED_CONTROL", 0x07, false, true));
                    regTable.Add(new Register("R_HIGH", 0x08, true, true));
                    regTable.Add(new Register("R_LOW", 0x09, true, true));
                    regTable.Add(new Register("S_HIGH", 0x0A, true, true));
                    regTable.Add(new Register("S_LOW", 0x0B, true, true));
                    regTable.Add(new Register("T_HIGH", 0x0C, true, true));
                    regTable.Add(new Register("T_LOW", 0x0D, true, true));
                    regTable.Add(new Register("U_HIGH", 0x0E, true, true));
                    regTable.Add(new Register("U_LOW", 0x0F, true, true));
                    regTable.Add(new Register("V_HIGH", 0x10, true, true));
                    regTable.Add(new Register("V_LOW", 0x11, true, true));
                    regTable.Add(new Register("W_HIGH", 0x12, true, true));
                    regTable.Add(new Register("W_LOW", 0x13, true, true));
                    regTable.Add(new Register("R_CAL_B0", 0x14, true, true));
                    regTable.Add(new Register("R_CAL_B1", 0x15, true, true));
                    regTable.Add(new Register("R_CAL_B2", 0x16, true, true));
                    regTable.Add(new Register("R_CAL_B3", 0x17, true, true));
                    regTable.Add(new Register("S_CAL_B0", 0x18, true, true));
                    regTable.Add(new Register("S_CAL_B1", 0x19, true, true));
                    regTable.Add(new Register("S_CAL_B2", 0x1A, true, true));
                    regTable.Add(new Register("S_CAL_B3", 0x1B, true, true));
                    regTable.Add(new Register("T_CAL_B0", 0x1C, true, true));
                    regTable.Add(new Register("T_CAL_B1", 0x1D, true, true));
                    regTable.Add(new Register("T_CAL_B2", 0x1E, true, true));
                    regTable.Add(new Register("T_CAL_B3", 0x1F, true, true));
                    regTable.Add(new Register("U_CAL_B0", 0x20, true, true));
                    regTable.Add(new Register("U_CAL_B1", 0x21, true, true));
                    regTable.Add(new Register("U_CAL_B2", 0x22, true, true));
                    regTable.Add(new Register("U_CAL_B3", 0x23, true, true));
                    regTable.Add(new Register("V_CAL_B0", 0x24, true, true));
                    regTable.Add(new Register("V_CAL_B1", 0x25, true, true));
                    regTable.Add(new Register("V_CAL_B2", 0x26, true, true));
                    regTable.Add(new Register("V_CAL_B3", 0x27, true, true));
                    regTable.Add(new Register("W_CAL_B0", 0x28, true, true));
                    regTable.Add(new Register("W_CAL_B1", 0x29, true, true));
                    regTable.Add(new Register("W_CAL_B2", 0x2A, true, true));
                    regTable.Add(new Register("W_CAL_B3", 0x2B, true, true));
                    break;
                // These names and any unlisted value add no entries, so after a clear the table
                // and the grid stay empty.
                case DeviceNames.AS7262N:
                case DeviceNames.AS7263N:
                default:
                    break;
            }
        }

        /// <summary>
        /// Clears the list first, unlike GenerateRegTable, and rebuilds the AS7261 map. The only
        /// difference is the tail: 0x3C to 0x3F become two high/low byte pairs for LUX and CCT
        /// instead of two four-byte groups, so the table ends at 0x3F with 64 entries rather than
        /// 68. The grid keeps its old rows until PopulateDataGrid is called.
        /// </summary>
        public static void UpdateTableForAs7261V11xx()
        {
            ClearRegTable();
            regTable.Add(new Register("HW_VERSION_HI", 0x00, true, true));
            regTable.Add(new Register("HW_VERSION_LO", 0x01, true, true));
            regTable.Add(new Register("FW_VERSION_HI", 0x02, true, true));
            regTable.Add(new Register("FW_VERSION_LO", 0x03, true, true));
            regTable.Add(new Register("CONTROL_SETUP", 0x04, false, true));
            regTable.Add(new Register("INT_T", 0x05, false, true));
            regTable.Add(new Register("DEVICE_TEMP", 0x06, true, true));
            regTable.Add(new Register("LED_CONTROL", 0x07, false, true));
            regTable.Add(new Register("X_HIGH", 0x08, true, true));
            regTable.Add(new Register("X_LOW", 0x09, true, true));
            regTable.Add(new Register("Y_HIGH", 0x0A, true, true));
            regTable.Add(new Register("Y_LOW", 0x0B, true, true));
            regTable.Add(new Register("Z_HIGH", 0x0C, true, true));
            regTable.Add(new Register("Z_LOW", 0x0D, true, true));
            regTable.Add(new Register("NIR_HIGH", 0x0E, true, true));
            regTable.Add(new Register("NIR_LOW", 0x0F, true, true));
            regTable.Add(new Register("DARK_HIGH", 0x10, true, true));
            regTable.Add(new Register("DARK_LOW", 0x11, true, true));
            regTable.Add(new Register("CLEAR_HIGH", 0x12, true, true));
            regTable.Add(new Register("CLEAR_LOW", 0x13, true, true));
            regTable.Add(new Register("CAL_X_B3", 0x17, true, true));
            regTable.Add(new Register("CAL_X_B2", 0x16, true, true));
            regTable.Add(new Register("CAL_X_B1", 0x15, true, true));
            regTable.Add(new Register("CAL_X_B0", 0x14, true, true));
            regTable.Add(new Register("CAL_Y_B3", 0x1B, true, true));
            regTable.Add(new Register("CAL_Y_B2", 0x1A, true, true));
            regTable.Add(new Register("CAL_Y_B1", 0x19, true, true));
            regTable.Add(new Register("CAL_Y_B0", 0x18, true, true));
            regTable.Add(new Register("CAL_Z_B3", 0x1F, true, true));
            regTable.Add(new Register("CAL_Z_B2", 0x1E, true, true));
            regTable.Add(new Register("CAL_Z_B1", 0x1D, true, true));
            regTable.Add(new Register("CAL_Z_B0", 0x1C, true, true));
            regTable.Add(new Register("CAL_x_B3", 0x23, true, true));
            regTable.Add(new Register("CAL_x_B2", 0x22, true, true));
            regTable.Add(new Register("CAL_x_B1", 0x21, true, true));
            regTable.Add(new Register("CAL_x_B0", 0x20, true, true));
            regTable.Add(new Register("CAL_y_B3", 0x27, true, true));
            regTable.Add(new Register("CAL_y_B2", 0x26, true, true));
            regTable.Add(new Register("CAL_y_B1", 0x25, true, true));
            regTable.Add(new Register("CAL_y_B0", 0x24, true, true));
            regTable.Add(new Register("CAL_upri_B3", 0x2B, true, true));
            regTable.Add(new Register("CAL_upri_B2", 0x2A, true, true));
            regTable.Add(new Register("CAL_upri_B1", 0x29, true, true));
            regTable.Add(new Register("CAL_upri_B0", 0x28, true, true));
            regTable.Add(new Register("CAL_vpri_B3", 0x2F, true, true));
            regTable.Add(new Register("CAL_vpri_B2", 0x2E, true, true));
            regTable.Add(new Register("CAL_vpri_B1", 0x2D, true, true));
            regTable.Add(new Register("CAL_vpri_B0", 0x2C, true, true));
            regTable.Add(new Register("CAL_u_B3", 0x33, true, true));
            regTable.Add(new Register("CAL_u_B2", 0x32, true, true));
            regTable.Add(new Register("CAL_u_B1", 0x31, true, true));
            regTable.Add(new Register("CAL_u_B0", 0x30, true, true));
            regTable.Add(new Register("CAL_v_B3", 0x37, true, true));
            regTable.Add(new Register("CAL_v_B2", 0x36, true, true));
            regTable.Add(new Register("CAL_v_B1", 0x35, true, true));
            regTable.Add(new Register("CAL_v_B0", 0x34, true, true));
            regTable.Add(new Register("CAL_duv_B3", 0x3B, true, true));
            regTable.Add(new Register("CAL_duv_B2", 0x3A, true, true));
            regTable.Add(new Register("CAL_duv_B1", 0x39, true, true));
            regTable.Add(new Register("CAL_duv_B0", 0x38, true, true));
            regTable.Add(new Register("CAL_LUX_HIGH", 0x3C, true, true));
            regTable.Add(new Register("CAL_LUX_LOW", 0x3D, true, true));
            regTable.Add(new Register("CAL_CCT_HIGH", 0x3E, true, true));
            regTable.Add(new Register("CAL_CCT_LOW", 0x3F, true, true));
        }

        // a function to load the instance of DataGridView
        public static void SetDataGrid(DataGridView dgv)
        {
            // Every grid method after PopulateDataGrid and RefreshRegValues uses this reference
            // without checking it, so it must be set first.
            dataGrid = dgv;
        }

        // a function to load the instance of I2CBridge
        public static void SetI2C(I2CBridge b)
        {
            // Used for every non-virtual read and write, so it must be set before a refresh or
            // write touches a direct register.
            I2C = b;
        }

        // a function to load the instance of VirtualRegister
        public static void SetVirtualRegister(VirtualRegister v)
        {
            // Used only for entries whose isVirtual flag is true.
            virtualRegister = v;
        }

        // a function to populate the DataGridView
        public static void PopulateDataGrid()
        {
            // With no grid there is nothing to show, so the method does nothing.
            if (dataGrid == null)
                return;

            // Clearing first lets the grid be rebuilt after a table change without leaving stale
            // or duplicated rows.
            dataGrid.Rows.Clear();
            foreach (Register reg in regTable)
            {
                string mode = "";
                if (reg.readOnly == true)
                    mode = "r";
                else
                    mode = "r/w";
                // Column order is address, name, mode, value. The other methods rely on index 0
                // for the address and index 3 for the value, and they cast cell 0 back to byte,
                // which works because the address is stored here as a byte.
                dataGrid.Rows.Add(reg.address, reg.name, mode, reg.value);
            }
        }

        // a fucntion to refresh the values of registers in DataGridView
        public static void RefreshRegValues(byte deviceID)
        {
            // Returns before any device access when no grid is set, so the table values are not
            // refreshed either.
            if (dataGrid == null)
                return;

            // Reused for each register. On the I2C path its value comes from the out argument of
            // ReadSingleReg.
            byte tmp = 0;
            for (int i = 0; i < regTable.Count; i++)
            {
                try
                {
                    // Each entry is read one at a time over the path its isVirtual flag selects.
                    if (regTable[i].isVirtual == false)
                        I2C.ReadSingleReg(deviceID, regTable[i].address, out tmp);
                    else
                        tmp = virtualRegister.Read(regTable[i].address);

                    // Register is a struct, so the copy is changed and written back. Without this
                    // line the list element would keep its old value.
                    Register reg = regTable[i];
                    reg.value = tmp;
                    regTable[i] = reg;
                }
                catch (Exception ex)
                {
                    // The address is joined to the text as a decimal number, so register 0xD9
                    // appears as 217. The method stops at the first failure: entries read before
                    // it keep their new values in the list, but the grid is not updated because
                    // the return skips the copy loop below.
                    MessageBox.Show("An error occurred during refreshing register values (register: " + regTable[i].address +
                        ").\nPlease check the connection of the device to the computer, restart the software and try again.\nMessage: " + ex.Message, "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Rows are matched to entries by address, not by position, so this still works if the
            // grid's row order differs from the list. Every row is checked against every entry, so
            // the work grows with rows times registers.
            foreach (DataGridViewRow r in dataGrid.Rows)
            {
                for (int i = 0; i < regTable.Count; i++)
                {
                    if (regTable[i].address == (byte)r.Cells[0].Value)
                    {
                        r.Cells[3].Value = regTable[i].value;
                        // Gives the value cell the name cell's background, which removes any other
                        // color it had.
                        r.Cells[3].Style.BackColor = r.Cells[1].Style.BackColor;
                    }
                }
            }
        }

        // a fucntion to write all the registers that were modified by the user into the device
        public static void WriteChangedRegs(byte deviceID)
        {
            // Visits only entries with the changed flag set. Each is written, has its flag cleared
            // and is reported to the form before the loop moves on to the next one.
            for (int i = 0; i < regTable.Count; i++)
            {
                try
                {
                    if (regTable[i].changed == true)
                    {
                        // Virtual registers go to virtualRegister.Write and the others to a
                        // single-register I2C write, both with the value stored in the table.
                        if (regTable[i].isVirtual == false)
                            I2C.WriteSingleReg(deviceID, regTable[i].address, regTable[i].value);
                        else
                            virtualRegister.Write(regTable[i].address, regTable[i].value);
                        // clear the status flag, it's already written
                        Register reg = regTable[i];
                        // Cleared only after the write call returned without an exception, so a
                        // failed write leaves the flag set.
                        reg.changed = false;
                        regTable[i] = reg;
                        // refresh UI that is dependent on registry changes
                        parentForm.RefreshUIAfterRegTableChange(regTable[i].address, regTable[i].value);                
                    }
                }
                catch (Exception ex)
                {
                    // On the first failure the loop stops. Registers written before it already
                    // have their flags cleared, while the failing one and any later ones keep
                    // their flags, so a later call tries them again.
                    MessageBox.Show("An error occurred during updating the register map.\nPlease check the connection of the device to the computer, restart the software and try again.\nMessage: " + ex.Message, "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Resets the background of every value cell once all writes are done. The return in
            // the catch block skips this, so after a failure the cells keep their colors.
            foreach (DataGridViewRow r in dataGrid.Rows)
            {
                    r.Cells[3].Style.BackColor = r.Cells[1].Style.BackColor;
            }
        }

        // a function to update register values on request (e.g. some registers are not displayed on screen)
        public static void UpdateRegisterValue(byte addr, byte val)
        {
            // Changes only the table, not the grid, and marks the entry changed so the next
            // WriteChangedRegs sends it. It does not stop at the first match, so every entry with
            // this address is updated. An unknown address changes nothing.
            for (int i = 0; i < regTable.Count; i++)
            {
                if (regTable[i].address == addr)
                {
                    Register reg = regTable[i];
                    reg.value = val;
                    reg.changed = true;
                    regTable[i] = reg;
                }
            }
        }

        // a function to update register values on request (e.g. not through UI interaction) and optionally also in the DataGridView 
        // (e.g. some registers are not displayed on screen until Advanced UI mode is enabled) but we don't want to just update them in the UI but rather keep the value in table
        // if we want to keep the value in the table, we need to set the changed flag

        public static void UpdateRegisterValueAndTable(byte addr, byte val, bool setChanged)
        {
            // Updates every entry with this address and then the matching grid row. Unlike
            // UpdateRegisterValue, this can keep a value in the table without queuing it for
            // writing.
            for (int i = 0; i < regTable.Count; i++)
            {
                if (regTable[i].address == addr)
                {
                    Register reg = regTable[i];
                    reg.value = val;
                    // OR can only set the flag. For example, an entry already marked changed that
                    // gets a call with setChanged false stays marked, so a queued write is never
                    // dropped here.
                    reg.changed |= setChanged; // set the flags to the value they are already have or updated, however, never remote the flag (i.e. only set it to 1)
                    regTable[i] = reg;
                }
            }

            // Shows the new value in the matching row and resets that cell's background the same
            // way a refresh does. If no row has this address, only the table changes.
            foreach (DataGridViewRow r in dataGrid.Rows)
            {
                if ((byte)r.Cells[0].Value == addr)
                {
                    r.Cells[3].Value = val;
                    r.Cells[3].Style.BackColor = r.Cells[1].Style.BackColor;
                }
            }
        }


        // a function to check whether a register (address) is read-only or not
        public static bool IsRegisterReadOnly(byte addr)
        {
             // Returns the flag of the first entry with this address.
             foreach (Register reg in regTable)
                if (reg.address == addr)
                    return reg.readOnly;
             // An address missing from the table counts as read-only, so callers treat unknown
             // registers as not writable.
             return true;
        }

        // a function to pull a value from RegTable (source-of-truth) into DataGridView
        public static void PullValueFromRegTableToGrid(byte addr)
        {
            // Stays 0 if no entry has this address, so the matching grid cell would then show 0.
            byte tmp = 0;
            // first find element and use it as a source of the data
            for (int i = 0; i < regTable.Count; i++)
            {
                // Takes the first matching entry only. If the address appears more than once,
                // later duplicates are ignored.
                if (regTable[i].address == addr)
                {
                    tmp = regTable[i].value;
                    break;
                }
            }

            // Only the value is copied, and the cell background is left as it is, unlike the
            // refresh and update paths. This lets a cell edited in the grid go back to the table
            // value while keeping its current color.
            foreach (DataGridViewRow r in dataGrid.Rows)
            {
                if (addr == (byte)r.Cells[0].Value)
                {
                    r.Cells[3].Value = tmp;
                }
            }
        }
    }
}
