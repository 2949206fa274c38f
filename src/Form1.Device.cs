/*
 * Drives an AS726x-family spectral sensor over an FTDI I2C link from the main form: it initializes
 * the selected device, reads its hardware ID and firmware version, and sets bank, integration
 * time, gain and LED current, then waits for measurements. There are two access paths. AS7261N and
 * AS7264N registers are written straight through myI2C, while AS7261, AS7262 and AS7263 go through
 * virtualRegister. Most setters read a register, clear one bit field with a mask, add the new
 * field value and write it back, then mirror the value into RegisterTable so the grid stays in
 * step. btnDevInit_Click creates sensor and rebuilds the register table that these setters then
 * update, and the byte-returning methods use 0 for success and 255 for no FTDI connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using AS726x_iSPI_GUI;
using FTDI_I2C;
using FTD2XX_NET;
using System.Diagnostics;

namespace AS726x_GUI
{
    public partial class Form1 : Form
    {
        #region General

        /// <summary>
        /// Appends one line to the status box and scrolls to the caret so the newest message stays
        /// in view; btnDevInit_Click later searches this text, so any message containing "Error" or
        /// "error" marks an initialization as failed.
        /// </summary>
        private void writeStatus(string status)
        {
            rtbStatus.AppendText(status + "\n");
            rtbStatus.ScrollToCaret();
        }

        /// <summary>
        /// Converts a hex string into a byte array.
        /// </summary>
        /// <param name="hex">string</param>
        /// <returns></returns>
        public byte[] StringToByteArray(string hex)
        {
            // Each even index starts a two-character hex pair, so "0A1B" gives {0x0A, 0x1B}. An
            // odd length such as "ABC" makes the last Substring run past the end and throw, and so
            // does any non-hex character; either way the result is an empty array plus a status
            // line, never a partial array.
            try
            {
                return Enumerable.Range(0, hex.Length)
                                 .Where(x => x % 2 == 0)
                                 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                                 .ToArray();
            }
            catch (Exception)
            {
                writeStatus("String formatting error");
                return new byte[0];
            }
        }

        /// <summary>
        /// Converts an byte array in a string.
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public string ByteArrayToString(byte[] ba)
        {
            // BitConverter joins the pairs with dashes, e.g. {0x12, 0x34} gives "12-34", which
            // becomes "1234"; for even-length input this is the inverse of StringToByteArray.
            return BitConverter.ToString(ba).Replace("-", "");
        }        

        private void btnReadInt_Click(object sender, EventArgs e)
        {
            // Without an FTDI connection the button does nothing and the text box keeps its old
            // value.
            if(!ftdiConnected)
            {
                return;
            }
            byte intVal;
            if (myI2C.ReadIntPin(out intVal))
            {
                // Only a read value of exactly 1 shows "1"; every other value, including 2 or 255,
                // shows "0".
                if (intVal == 1)
                    txtIntValue.Text = "1";
                else 
                    txtIntValue.Text = "0";
            }
            else
            {
                // On a failed read the text box is left as it was, so it can still show the
                // previous pin level.
                writeStatus("Read INT pin failed");
                return;
            }
        }

        private void btnDevInit_Click(object sender, EventArgs e)
        {
            // Length of the status text before this run; only messages written after this point
            // are searched for errors at the end, so failures logged by earlier runs do not fail
            // this one.
            int statusStart = rtbStatus.Text.Length;
            writeStatus("Device initialization started");

            // Clear signalling variables
            if (measIsRunning)
            {
                // Clearing the flag first and then calling each continuous-read handler whose
                // button shows "Pause" toggles any running continuous reading off before the
                // device is reconfigured; the handlers get null sender and args.
                measIsRunning = false;
                if (btnAS7261ReadContinuous.Text.Contains("Pause"))
                {
                    btnAS7261ReadContinuous_Click(null, null);
                }
                if (btnSensorDataReadCont.Text.Contains("Pause"))
                {
                    btnSensorDataReadCont_Click(null, null);
                }
            }

            // A fresh Sensor replaces any earlier one on every init or reset, so firmware numbers
            // and settings from a previous device are dropped.
            sensor = new Sensor(currentDevice);
            // The new sensor takes the settings the widgets hold (their handlers run on a change only)
            sensor.IntTime = (float)nudIntTime.Value;
            sensor.GainLevel = cmbALSGain.SelectedIndex;
            sensor.GainStr = cmbALSGain.Text;
            sensor.LedOutputCurrentMs = cmbLEDCurrent.Text;

            // Disabled for the whole run so the init cannot be started again meanwhile; it is
            // re-enabled near the end only on the normal path.
            btnDevInit.Enabled = false;

            // A positive return means the file could not be read; the message contains no "error",
            // so on its own it does not make the final check report failure.
            if (readInitFile() > 0)
            {
                writeStatus("Cannot read init file (init_file.txt)");
            }
            if (UsingTempComp)
            {
                if (readTempCompSheet() > 0)
                {
                    writeStatus("Cannot read temperature compensation sheet (temperature_compensation_sheet.csv)");
                }
            }

            // The address is parsed once from the address text box and used for the direct
            // register writes of the N devices below.
            byte devAddr = ReadMainDevID();
            Cursor = Cursors.WaitCursor;
            cmbDeviceSelect.Enabled = false;

            clearMeasurementValues();

            // The register table is rebuilt for currentDevice and the grid refilled before the
            // setters below write their values into it.
            RegisterTable.ClearRegTable();
            RegisterTable.GenerateRegTable(currentDevice);
            RegisterTable.PopulateDataGrid();

            //Check if the IO expander is available
            string expanderFWversion;
            // A false result marks the expander absent and disables LED control;
            // expanderIsAvailable also decides whether initialize_GUI runs after the try block.
            if (!initIoExpander(out expanderFWversion))
            {
                expanderIsAvailable = false;
                gbxLedControl.Enabled = false;
            }
            else
            {
                expanderIsAvailable = true;

                // The button reads "Reset" only after one complete init, so the title suffix is
                // added on the first init and not again; on a reset the LED radio button is set to
                // off instead.
                if (btnDevInit.Text.Contains("Reset"))
                {
                    rbLedOff.Checked = true;
                }
                else
                {
                    Text = Text + " ~ AquaSensor";
                    lblInfoTitle.Text += " (AquaSensor)";
                }

                writeStatus("Device is an AquaSensor");
            }

            try
            {
                // Reads the two hardware ID bytes for currentDevice and shows them in the status
                // strip.
                ReadHW_ID();

                // Read firmware version
                if (!(currentDevice == DeviceNames.AS7261N ||
                    currentDevice == DeviceNames.AS7264N))
                {
                    // The N devices skip this block; they get no firmware version read, and their
                    // firmware tab is removed in the switch below.
                    ushort fwMajor, fwMinor, fwSub;

                    byte status = readFWversion(out fwMajor, out fwMinor, out fwSub);
                    // Status 1 and 255 only log a message and carry on; status 2 shows a fatal
                    // dialog and ends the init; only status 0 stores the version in sensor and the
                    // labels.
                    if (status == 1)
                    {
                        writeStatus("Error while reading firmware version");
                    }
                    else if (status == 2)
                    {
                        writeStatus("Error while reading firmware version");
                        System.Windows.Forms.MessageBox.Show(
                            "A fatal error occurred while reading the firmware version." +
                            "\nPlease check, if you use a valid firmware version, reconnect the sensor board and restart the software.",
                            "Fatal error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        // Initialization stops here, so the later steps that re-enable the init
                        // button and restore the cursor are not reached.
                        return;
                    }
                    else if (status == 255)
                    {
                        writeStatus("Error FTDI device is not connected");
                    }
                    else if (status == 0)
                    {
                        sensor.FwMajor = fwMajor;
                        sensor.FwMinor = fwMinor;
                        sensor.FwSub = fwSub;
                        lFWversion.Text = sensor.FwVersion;
                        lblFwVersion.Text = sensor.FwVersion;
                    }

                    // Check firmware version of the connected sensor board, update is needed for working with this software
                    if (status == 0 && sensor.FwMajor < 11)
                    {
                        // Runs only when the version was read, so with status 0 and a major
                        // version below 11, e.g. 10, the application exits. Application.Exit does
                        // not end this method by itself, so the return that follows does.
                        MessageBox.Show(
                            "The firmware version of the connected sensor board is not compatible with the software. Please update the firmware to version v11.x.x or higher and restart the software." +
                            "\n\nThe program is terminated now.",
                            "Firmware is out of date",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                        // Exit the program because it cannot work with this firmware version
                        System.Windows.Forms.Application.Exit();
                        return;
                    }
                }
            
                // Per-device setup sets widgets to defaults and removes tabs that do not apply.
                // Changing a widget value can fire its change handler, which writes to the device
                // unless initializingWidgets is set.
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:

                        // The N devices lose the firmware update tab and the version labels, in
                        // line with the firmware read they skipped above.
                        tabCtrlMainProgram.TabPages.Remove(tpgFwUpdate);
                        lblFwVersionTitle.Visible = false;
                        lblFwVersion.Visible = false;
                    
                        // A fixed sequence of writes goes straight over I2C for the N devices with
                        // no read-back. It ends with BANK at 0 and INTR_CLEAR at 0x04, the same
                        // pair that SetBank(0) writes.
                        myI2C.WriteSingleReg(devAddr, 0x70, 0x8a);
                        myI2C.WriteSingleReg(devAddr, 0x71, 0x02);
                        myI2C.WriteSingleReg(devAddr, 0xb0, 0x02);

                        myI2C.WriteSingleReg(devAddr, 0xfa, 0x01);
                        myI2C.WriteSingleReg(devAddr, 0xf9, 0x04);

                        myI2C.WriteSingleReg(devAddr, 0x22, 0xca);
                        myI2C.WriteSingleReg(devAddr, 0x88, 0x00);

                        myI2C.WriteSingleReg(devAddr, 0x9a, 0x02);
                        myI2C.WriteSingleReg(devAddr, (byte)RegAddrs7261n.BANK, 0x00);
                        myI2C.WriteSingleReg(devAddr, (byte)RegAddrs7261n.INTR_CLEAR, 0x04);

                        // Setting Checked raises CheckedChanged only if the button was not already
                        // checked; in that case SetBank(0) repeats the BANK write.
                        rbBANK0.Checked = true;
                        // Setting Value in code does not raise Scroll, so the handler is called
                        // directly; with 0xff the integration time box becomes (255 + 1) * 2.8 =
                        // 716.8.
                        hScrIntTime.Value = 0xff;
                        hScrIntTime_Scroll(null, null);

                        cmbALSGain.SelectedIndex = 0;
                        gbSensorData.Visible = true;    // show spectral measurement part of the gui

                        //remove calibration things
                        tabCtrlMainProgram.TabPages.Remove(tpgAs7261Cal);
                        // The calibration data fields are disabled along with removing the
                        // calibration tab.
                        lCalData.Enabled = false;
                        txtSensorCdata1.Enabled = false;
                        txtSensorCdata2.Enabled = false;
                        txtSensorCdata3.Enabled = false;
                        txtSensorCdata4.Enabled = false;
                        txtSensorCdata5.Enabled = false;
                        txtSensorCdata6.Enabled = false;
                        break;

                    case DeviceNames.AS7261:
                        // For firmware major 11 or later, the register table gets the AS7261 v11
                        // update and the grid is filled again.
                        if (sensor.FwMajor >= 11)
                        {
                            RegisterTable.UpdateTableForAs7261V11xx();
                            RegisterTable.PopulateDataGrid();
                        }

                        // 182 ms is 65 steps of 2.8 ms. The value-change handler turns it into
                        // scroll value 64 and, unless initializingWidgets is set, writes 65 to the
                        // integration time register.
                        nudIntTime.Value = 182;
                        cmbALSGain.SelectedIndex = 1;
                        // SetGain is called directly as well as setting the combo box index, so
                        // gain index 1 lands in CONTROL_SETUP bits 4 and 5 as 0x10.
                        SetGain(1);
                        // Bank 2 puts 2 << 2 = 0x08 into bits 2 and 3 of CONTROL_SETUP through
                        // rbBANK2_CheckedChanged, if the check state changes.
                        rbBANK2.Checked = true;

                        chkVirtualReg.Checked = true;

                        // do not show spectral measurement part of the gui
                        gbSensorData.Visible = false;
                        // do not show status and channel configuration element, not applicable for AS7261
                        rbBANK3.Visible = false;
                        // Bank 3 stays hidden for firmware below major 9 and is shown from 9 on;
                        // Set1Shot in measure depends on this radio button being checked.
                        if (sensor.FwMajor >= 9)
                        {
                            rbBANK3.Visible = true;
                        }
                        break;

                    case DeviceNames.AS7262:
                        // Same defaults as the AS7261 case, but without the v11 table update and
                        // with the spectral data group shown.
                        nudIntTime.Value = 182;
                        cmbALSGain.SelectedIndex = 1;
                        SetGain(1);
                        rbBANK2.Checked = true;

                        chkVirtualReg.Checked = true;

                        gbSensorData.Visible = true;    // show spectral measurement part of the gui

                        //remove calibration things
                        tabCtrlMainProgram.TabPages.Remove(tpgAs7261Cal);
                        break;

                    case DeviceNames.AS7263:
                        // Same setup as the AS7262 case, with the calibration tab removed.
                        nudIntTime.Value = 182;
                        cmbALSGain.SelectedIndex = 1;
                        SetGain(1);
                        rbBANK2.Checked = true;

                        chkVirtualReg.Checked = true;

                        gbSensorData.Visible = true;    // show spectral measurement part of the gui 

                        tabCtrlMainProgram.TabPages.Remove(tpgAs7261Cal);
                        break;
                }

                // To make sure, that the data ready is 0
                if ((currentDevice == DeviceNames.AS7261) ||
                                (currentDevice == DeviceNames.AS7262) ||
                                (currentDevice == DeviceNames.AS7263))
                {
                    // Reads LED_CONTROL through the virtual register and writes back only if bit 0
                    // is set, clearing just that bit; e.g. 0x31 becomes 0x30, and 0x30 causes no
                    // write.
                    byte tempReg = virtualRegister.Read((byte)RegAddrs7261.LED_CONTROL);
                    if ((tempReg & 0x01) == 0x01)
                    {
                        tempReg = (byte)(tempReg & 0xfe);
                        virtualRegister.Write((byte)RegAddrs7261.LED_CONTROL, tempReg);
                    }
                }

                // After the device-specific setup, the LED checkbox is set off and the current
                // selection goes back to its first entry.
                chkLED_on.Checked = false;
                cmbLEDCurrent.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends the init with a dialog. The cursor is
                // restored, but the init button stays disabled and DeviceInitialized is not set.
                Cursor = Cursors.Default;
                writeStatus(currentDevice + " device initialization failed: " + ex.Message);
                System.Windows.Forms.MessageBox.Show(
                    "An error occurred during device initialization.\nError message: " + ex.Message + "\n\nPlease check the connection of the device, restart the software and try again.",
                    "Error while device initialization",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            //Initialize gui elements, but just if the IO expander is available
            if (expanderIsAvailable && (!btnDevInit.Text.Contains("Reset")))
            {
                //always for AquaSensor and might be usefull for any other conditions
                initialize_GUI(true);
            }

            // Only the text added since statusStart is checked, matching "Error" and "error" by
            // case. E.g. "Error while reading firmware version" or "An error occurred during
            // setting gain" fail the init, while "Cannot read init file" does not.
            string initStatus = rtbStatus.Text.Substring(statusStart);
            if (initStatus.Contains("Error") || initStatus.Contains("error"))
            {
                writeStatus("Device init unsuccessfully");
                System.Windows.Forms.MessageBox.Show(
                    "An error occurred during device initialization." +
                    "\n\nPlease check the connection of the device, restart the software and try again.",
                    "Error while device initialization",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            else
            {
                writeStatus("Device init successfully");
            }

            //Initialize register table
            RegisterTable.RefreshRegValues(ReadMainDevID());

            //Set variable to false to allow measurements
            DeviceInitialized = true;

            // Later runs test this "Reset" text to tell a reset from the first init.
            btnDevInit.Text = "Reset";
            btnDevInit.Enabled = true;
            Cursor = Cursors.Default;

            // The coefficient grid is set up only for the virtual-register devices; the N devices
            // lose the coefficients tab.
            if (currentDevice == DeviceNames.AS7261 ||
                currentDevice == DeviceNames.AS7262 || 
                currentDevice == DeviceNames.AS7263)
            {
                initDgvCoefficients();
            }
            else
            {
                tabCtrlMainProgram.TabPages.Remove(tpgCoefficients);
            }
        }

        /// <summary>
        /// Chooses currentDevice from a hardware ID. Virtual register 0x01 is tried first, and a
        /// zero there falls back to a direct read of register 0x10. IDs 0x3d, 0x3e and 0x3f map to
        /// AS7261, AS7262 and AS7263. 0x72 is shared, so the device combo box text picks AS7261N or
        /// AS7264N, with AS7261N as the default. Any other ID leaves currentDevice unchanged.
        /// </summary>
        private void DetectDeviceType(byte devAddr)
        {
            byte hw_id = 0;

            hw_id = virtualRegister.Read(0x01);

            if (hw_id == 0)
            {
                myI2C.ReadSingleReg(devAddr, 0x10, out hw_id);
            }

            switch (hw_id)
            {
                case 0x3d:
                    currentDevice = DeviceNames.AS7261;
                    break;
                case 0x3e:
                    currentDevice = DeviceNames.AS7262;
                    break;
                case 0x3f:
                    currentDevice = DeviceNames.AS7263;
                    break;
                case 0x72:
                    // This branch needs an item selected in cmbDeviceSelect, since ToString is
                    // called on SelectedItem.
                    if (cmbDeviceSelect.SelectedItem.ToString().Contains("AS7261N"))
                        currentDevice = DeviceNames.AS7261N;
                    else if (cmbDeviceSelect.SelectedItem.ToString().Contains("AS7264N"))
                        currentDevice = DeviceNames.AS7264N;
                    else
                        currentDevice = DeviceNames.AS7261N;
                    break;
            }
        }

        /// <summary>
        /// Parses the address text box as hex, e.g. "2A" gives 42; empty text, non-hex characters
        /// or a value above FF return 0 instead of throwing.
        /// </summary>
        private byte ReadMainDevID()
        {
            byte temp;
            if (byte.TryParse(txtScottyDevID.Text, System.Globalization.NumberStyles.HexNumber, null, out temp))
                return temp;
            else
                return 0;
        }

        /// <summary>
        /// Builds a two-byte ID, high byte first. The N devices read direct registers 0x10 and
        /// 0x11, and the others read virtual registers 0x00 and 0x01. Bytes {0x12, 0x34} show as
        /// "Device HW ID: 0x1234", and a device no case matches shows 0x0000.
        /// </summary>
        private void ReadHW_ID()
        {
            byte intAddr = ReadMainDevID();
            byte hw_id_lo = 0x00;
            byte hw_id_hi = 0x00;

            switch (currentDevice)
            {
                case DeviceNames.AS7261N:
                case DeviceNames.AS7264N:
                    myI2C.ReadSingleReg(intAddr, 0x10, out hw_id_hi);
                    myI2C.ReadSingleReg(intAddr, 0x11, out hw_id_lo);
                    break;
                case DeviceNames.AS7261:
                    hw_id_hi = virtualRegister.Read(0x00);
                    hw_id_lo = virtualRegister.Read(0x01);
                    break;
                case DeviceNames.AS7262:
                    hw_id_hi = virtualRegister.Read(0x00);
                    hw_id_lo = virtualRegister.Read(0x01);
                    break;
                case DeviceNames.AS7263:
                    hw_id_hi = virtualRegister.Read(0x00);
                    hw_id_lo = virtualRegister.Read(0x01);
                    break;
            }

            // ScottyHWVersion is replaced with a new two-byte array on every call.
            ScottyHWVersion = new byte[2];
            ScottyHWVersion[0] = hw_id_hi;
            ScottyHWVersion[1] = hw_id_lo;

            toolStripStatusLabel3.Text = "Device HW ID: 0x" + ByteArrayToString(ScottyHWVersion);
        }

        #endregion //General

        #region Device Level Function

        private void rbBANK0_CheckedChanged(object sender, EventArgs e)
        {
            // Without an FTDI connection the radio button only changes its look and nothing is
            // written.
            if(!ftdiConnected)
            {
                return;
            }
            SetBank(0);
        }

        private void rbBANK1_CheckedChanged(object sender, EventArgs e)
        {
            if (!ftdiConnected)
            {
                return;
            }
            SetBank(1);
        }

        private void rbBANK2_CheckedChanged(object sender, EventArgs e)
        {
            // For the N devices banks 2 and 3 are ignored, since SetBank handles only banks 0 and
            // 1 for them.
            if (!ftdiConnected || (currentDevice == DeviceNames.AS7261N || currentDevice == DeviceNames.AS7264N)) return;
            SetBank(2);
        }

        private void rbBANK3_CheckedChanged(object sender, EventArgs e)
        {
            if (!ftdiConnected || (currentDevice == DeviceNames.AS7261N || currentDevice == DeviceNames.AS7264N)) return;
            SetBank(3);
        }

        /// <summary>
        /// Writes the bank for currentDevice and mirrors each written value into RegisterTable.
        /// Exceptions are logged to the status box, not thrown, so callers cannot tell if the write
        /// failed.
        /// </summary>
        private void SetBank(byte bankNum)
        {
            if (!ftdiConnected)
            {
                return;
            }
            byte intAddr = ReadMainDevID();
            byte tempRegister;
            byte temp_setting = 0;
            try
            {
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        RegAddrs7261n regAddrAs7261n = RegAddrs7261n.BANK;

                        // N devices write the bank value straight into BANK: bank 0 gives 0x00,
                        // bank 1 gives 0x80, and any other bank also gives 0x00. INTR_CLEAR then
                        // gets 0x04.
                        if (bankNum == 0)       //CONTROL_BANK[1:0]
                        {
                            temp_setting = 0x00;         //b00 to configure as a 4-channel device

                        }
                        if (bankNum == 1)
                        {
                            temp_setting = 0x80;         //b10 to configure as a 1-channel device      
                        }
                        myI2C.WriteSingleReg(intAddr, (byte)regAddrAs7261n, temp_setting);       //write the settings
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddrAs7261n, temp_setting, false);
                        regAddrAs7261n = RegAddrs7261n.INTR_CLEAR;
                        myI2C.WriteSingleReg(intAddr, (byte)regAddrAs7261n, 0x04);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddrAs7261n, 0x04, false);
                        break;

                    case DeviceNames.AS7261:
                        RegAddrs7261 regAddr7261 = RegAddrs7261.CONTROL_SETUP;
                        tempRegister = virtualRegister.Read((byte)regAddr7261);
                        // 0xf3 clears bits 2 and 3, and bankNum << 2 is added, e.g. 0x31 with bank
                        // 2 becomes 0x31 + 0x08 = 0x39. Because the bits are cleared first, the
                        // addition acts as an OR, which holds only for bankNum 0 to 3.
                        tempRegister = (byte)(tempRegister & 0xf3);
                        tempRegister = (byte)(tempRegister + (bankNum << 2));
                        virtualRegister.Write((byte)regAddr7261, tempRegister);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddr7261, tempRegister, false);
                        break;

                    case DeviceNames.AS7262:
                        RegAddrs7262 regAddr7262 = RegAddrs7262.CONTROL_SETUP;
                        tempRegister = virtualRegister.Read((byte)regAddr7262);
                        tempRegister = (byte)(tempRegister & 0xf3);
                        tempRegister = (byte)(tempRegister + (bankNum << 2));
                        virtualRegister.Write((byte)regAddr7262, tempRegister);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddr7262, tempRegister, false);
                        break;

                    case DeviceNames.AS7263:
                        RegAddrs7263 regAddr7263 = RegAddrs7263.CONTROL_SETUP;
                        tempRegister = virtualRegister.Read((byte)regAddr7263);
                        tempRegister = (byte)(tempRegister & 0xf3);
                        tempRegister = (byte)(tempRegister + (bankNum << 2));
                        virtualRegister.Write((byte)regAddr7263, tempRegister);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddr7263, tempRegister, false);
                        break;
                }
            }
            catch (Exception ex)
            {
                writeStatus("An error occurred during setting the bank mode.\nMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// ORs bits into CONTROL_SETUP so the other bits stay. AS7261, and AS7262 or AS7263 on
        /// firmware 11 or later, get 0x0c, the same bits 2 and 3 that SetBank sets for bank 3;
        /// older AS7262/AS7263 firmware gets bit 0 instead. N devices are not handled, and
        /// RegisterTable is not updated.
        /// </summary>
        private void Set1Shot()
        {
            switch (currentDevice)
            {
                case DeviceNames.AS7261:
                    RegAddrs7261 regAddr7261 = RegAddrs7261.CONTROL_SETUP;
                    byte tempReg7261 = virtualRegister.Read((byte)regAddr7261);
                    tempReg7261 = (byte)(tempReg7261| 0x0c);
                    virtualRegister.Write((byte)regAddr7261, tempReg7261);
                    break;
                case DeviceNames.AS7262:
                    RegAddrs7262 regAddr7262 = RegAddrs7262.CONTROL_SETUP;
                    byte tempReg7262 = virtualRegister.Read((byte)regAddr7262);
                    if (sensor.FwMajor >= 11)
                    {
                        tempReg7262 = (byte)(tempReg7262 | 0x0c);
                    }
                    else
                    {
                        tempReg7262 = (byte)(tempReg7262 | 0x01);
                    }
                    virtualRegister.Write((byte)regAddr7262, tempReg7262);
                    break;
                case DeviceNames.AS7263:
                    RegAddrs7263 regAddr7263 = RegAddrs7263.CONTROL_SETUP;
                    byte tempReg7263 = virtualRegister.Read((byte)regAddr7263);
                    if (sensor.FwMajor >=11)
                    {
                        tempReg7263 = (byte)(tempReg7263 | 0x0c);
                    }
                    else
                    {
                        tempReg7263 = (byte)(tempReg7263 | 0x01);
                    }
                    virtualRegister.Write((byte)regAddr7263, tempReg7263);
                    break;
            }
        }

        /// <summary>
        /// Checks whether a new set of data is available in AS7261.
        /// </summary>
        /// <returns>True if data is ready, else false</returns>
        private bool IsDataReady()
        {
            // Starts true, so N devices and any unlisted device always report ready. The virtual
            // devices report bit 1 (0x02) of CONTROL_SETUP, e.g. 0x3A gives true and 0x38 gives
            // false.
            bool dataReady = true;

            switch (currentDevice)
            {
                case DeviceNames.AS7261:
                    RegAddrs7261 regAddr7261 = RegAddrs7261.CONTROL_SETUP;
                    if ((virtualRegister.Read((byte)regAddr7261) & 0x02) > 0)
                    {
                        dataReady = true;
                    }
                    else
                    {
                        dataReady = false;
                    }
                    break;
                case DeviceNames.AS7262:
                    RegAddrs7262 regAddr7262 = RegAddrs7262.CONTROL_SETUP;
                    if ((virtualRegister.Read((byte)regAddr7262) & 0x02) > 0)
                    {
                        dataReady = true;
                    }
                    else
                    {
                        dataReady = false;
                    }
                    break;
                case DeviceNames.AS7263:
                    RegAddrs7263 regAddr7263 = RegAddrs7263.CONTROL_SETUP;
                    if ((virtualRegister.Read((byte)regAddr7263) & 0x02) > 0)
                    {
                        dataReady = true;
                    }
                    else
                    {
                        dataReady = false;
                    }
                    break;
            }
            return dataReady;
        }

        /// <summary>
        /// Clears data ready flag of AS7261.
        /// </summary>
        private void ClearDataReady()
        {
            // Clears bit 1 of CONTROL_SETUP with 0xfd and keeps the other bits, e.g. 0x3A becomes
            // 0x38; N devices are left untouched.
            switch (currentDevice)
            {
                case DeviceNames.AS7261:
                    RegAddrs7261 regAddr7261 = RegAddrs7261.CONTROL_SETUP;
                    byte tempReg7261 = virtualRegister.Read((byte)regAddr7261);
                    tempReg7261 = (byte)(tempReg7261 & 0xfd);
                    virtualRegister.Write((byte)regAddr7261, tempReg7261);
                    break;
                case DeviceNames.AS7262:
                    RegAddrs7262 regAddr7262 = RegAddrs7262.CONTROL_SETUP;
                    byte tempReg7262 = virtualRegister.Read((byte)regAddr7262);
                    tempReg7262 = (byte)(tempReg7262 & 0xfd);
                    virtualRegister.Write((byte)regAddr7262, tempReg7262);
                    break;
                case DeviceNames.AS7263:
                    RegAddrs7263 regAddr7263 = RegAddrs7263.CONTROL_SETUP;
                    byte tempReg7263 = virtualRegister.Read((byte)regAddr7263);
                    tempReg7263 = (byte)(tempReg7263 & 0xfd);
                    virtualRegister.Write((byte)regAddr7263, tempReg7263);
                    break;
            }
        }
        #endregion //Device Level Functions

        #region Integration Time Functions

        /// <summary>
        /// Scroll value v maps to (v + 1) * 2.8 ms, e.g. 64 gives 182 ms, and the register gets v +
        /// 1 = 65. Setting nudIntTime.Value raises its ValueChanged when the value differs, which
        /// sets the scroll bar back to the same position and can call SetIntTime again with the
        /// same value.
        /// </summary>
        private void hScrIntTime_Scroll(Object sender, ScrollEventArgs e)
        {
            nudIntTime.Value = (decimal)((hScrIntTime.Value + 1) * 2.8);

            // initializingWidgets suppresses device writes while widgets are being filled;
            // sensor.IntTime is updated either way.
            if (!initializingWidgets)
                SetIntTime((byte)(hScrIntTime.Value + 1));

            sensor.IntTime = (float)nudIntTime.Value;
        }

        private void nudIntTime_ValueChanged(object sender, System.EventArgs e)
        {
            // Inverse of the scroll mapping: 182 / 2.8 = 65, rounded, minus 1 gives 64. Setting
            // the scroll bar Value in code does not raise Scroll, so this does not loop back.
            hScrIntTime.Value = (int)Math.Round((double)nudIntTime.Value / 2.8, 0) - 1;

            if (!initializingWidgets)
                SetIntTime((byte)(hScrIntTime.Value + 1));

            sensor.IntTime = (float)nudIntTime.Value;
        }

        /// <summary>
        /// Sets integration time register of selected AS726x sensor.
        /// </summary>
        /// <param name="regVal">Integration time to be set.</param>
        /// <returns>0 if success, 1 on non FTDI and other I2C errors, 
        ///          2 incorrect value detected, 255 if FTDI is not connected</returns>
        private byte SetIntTime(byte regVal)
        {
            if(!ftdiConnected)
            {
                return 255;
            }
            byte devAddr = ReadMainDevID();
            byte intLogReg = 0;
            
            try
            {
                switch (currentDevice)
                {

                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        RegAddrs7261n regAddrAs7261n = RegAddrs7261n.ATIME;
                        // N devices store 256 minus the step count, e.g. 65 steps give 0x100 - 65
                        // = 191 (0xBF).
                        regVal = (byte)(0x100 - regVal);
                        myI2C.WriteSingleReg(devAddr, (byte)regAddrAs7261n, regVal);     //Should be -1 multiple of ~2.8ms in 8-bit twos complement
                        // Read back so the check after the switch can see a value the chip did not
                        // keep; the table is still updated with the written value.
                        myI2C.ReadSingleReg(devAddr, (byte)regAddrAs7261n, out intLogReg);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddrAs7261n, regVal, false);
                        break;

                    case DeviceNames.AS7261:
                        // The virtual devices always get at least 1 step, because a value of 0 is
                        // raised to 1 before writing.
                        if (regVal == 0x00) regVal = 0x01;
                        virtualRegister.Write((byte)RegAddrs7261.INT_T, regVal);
                        intLogReg = virtualRegister.Read((byte)RegAddrs7261.INT_T);
                        RegisterTable.UpdateRegisterValueAndTable((byte)RegAddrs7261.INT_T, regVal, false);
                        break;

                    case DeviceNames.AS7262:
                        if (regVal == 0x00) regVal = 0x01;
                        virtualRegister.Write((byte)RegAddrs7262.INT_T, regVal);
                        intLogReg = virtualRegister.Read((byte)RegAddrs7262.INT_T);
                        RegisterTable.UpdateRegisterValueAndTable((byte)RegAddrs7262.INT_T, regVal, false);
                        break;

                    case DeviceNames.AS7263:
                        if (regVal == 0x00) regVal = 0x01;
                        virtualRegister.Write((byte)RegAddrs7263.INT_T, regVal);
                        intLogReg = virtualRegister.Read((byte)RegAddrs7263.INT_T);
                        RegisterTable.UpdateRegisterValueAndTable((byte)RegAddrs7263.INT_T, regVal, false);
                        break;
                }

                // Any difference between the written and read-back values returns 2, even though
                // RegisterTable already shows the written value.
                if (regVal - intLogReg != 0)
                {
                    return 2;
                }
            }
            catch(Exception ex)
            {
                writeStatus("An error occurred during setting the integration time.\nMessage: " + ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Gets integration time for each AS726x. 
        /// </summary>
        /// <param name="intTimeRegVal">Integration time register value from the chosen AS726x sensor.</param>
        /// <returns>0 if success, 1 if non I2C error occurs, 255 if FTDI is not connected</returns>
        private byte GetIntTime(out byte intTimeRegVal)
        {
            // Returns the raw register value without converting it to milliseconds. The code is 0
            // on success, 1 when a call throws, 2 for an unlisted device, or 255 without a
            // connection; intTimeRegVal stays 0 on early return.
            byte devAddr = ReadMainDevID();
            intTimeRegVal = 0x00;
            byte errorCount = 0x00;
            if(!ftdiConnected)
            {
                return 255;
            }
            try
            {
                switch (currentDevice)
                {

                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        RegAddrs7261n regAddrAs7261n = RegAddrs7261n.ATIME;
                        myI2C.ReadSingleReg(devAddr, (byte)regAddrAs7261n, out intTimeRegVal);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddrAs7261n, intTimeRegVal, false);
                        break;
                    case DeviceNames.AS7261:
                    case DeviceNames.AS7262:
                    case DeviceNames.AS7263:
                        intTimeRegVal = virtualRegister.Read((byte)RegAddrs7261.INT_T);
                        RegisterTable.UpdateRegisterValueAndTable((byte)RegAddrs7261.INT_T, intTimeRegVal, false);
                        break;

                    //This should never be called, leaving for the sake of completion
                    default:
                        errorCount += 2; //Don't want to get overlap with error codes
                        break;
                }
            }
            catch
            {
                ++errorCount;    //If FTDI error, don't want it to show up as i2c error.
            }


            return errorCount;
        }

        #endregion //Integration Time Functions

        #region Gain Functions

        /// <summary>
        /// Sets gain for each AS7261.
        /// </summary>
        /// <param name="gain">0: 1x;
        ///           1: 4x;
        ///           2: 16x;
        ///           3: 64x.</param>
        private void SetGain(int gain)
        { 
            if(!ftdiConnected)
            {
                return;
            }
            byte reg;
            byte devAddr = ReadMainDevID();

            // Rejecting values outside 0 to 3 keeps the addition inside the two cleared bits; a
            // gain of 4 would otherwise spill into the next field.
            if (gain < 0 || gain > 3)
                return;

            try
            {
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        RegAddrs7261n regAddrAs7261n = RegAddrs7261n.GAIN_IDRV;
                        myI2C.ReadSingleReg(devAddr, (byte)regAddrAs7261n, out reg);
                        // N devices keep gain in bits 0 and 1 of GAIN_IDRV. 0xFC clears them, e.g.
                        // 0x47 with gain 2 becomes 0x44 + 2 = 0x46.
                        reg = (byte)(reg & 0xFC);
                        reg = (byte)(reg + gain);
                        myI2C.WriteSingleReg(devAddr, (byte)regAddrAs7261n, reg);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddrAs7261n, reg, false);
                        break;

                    case DeviceNames.AS7261:
                        RegAddrs7261 regAddr7261 = RegAddrs7261.CONTROL_SETUP;
                        reg = virtualRegister.Read((byte)regAddr7261);
                        // Virtual devices keep gain in bits 4 and 5 of CONTROL_SETUP. 0xCF clears
                        // them, e.g. 0x08 with gain 2 becomes 0x08 + 0x20 = 0x28.
                        reg = (byte)(reg & 0xCF);
                        reg = (byte)(reg + (gain << 4));
                        virtualRegister.Write((byte)regAddr7261, reg);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddr7261, reg, false);
                        break;

                    case DeviceNames.AS7262:
                        RegAddrs7262 regAddr7262 = RegAddrs7262.CONTROL_SETUP;
                        reg = virtualRegister.Read((byte)regAddr7262);
                        reg = (byte)(reg & 0xCF);
                        reg = (byte)(reg + (gain << 4));
                        virtualRegister.Write((byte)regAddr7262, reg);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddr7262, reg, false);
                        break;

                    case DeviceNames.AS7263:
                        RegAddrs7263 regAddr7263 = RegAddrs7263.CONTROL_SETUP;
                        reg = virtualRegister.Read((byte)regAddr7263);
                        reg = (byte)(reg & 0xCF);
                        reg = (byte)(reg + (gain << 4));
                        virtualRegister.Write((byte)regAddr7263, reg);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddr7263, reg, false);
                        break;
                }
            }
            catch(Exception ex)
            {
                writeStatus("An error occurred during setting gain.\nMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets gain of each AS7261.
        /// </summary>
        /// <param name="gain">0: 1x;
        ///           1: 4x;
        ///           2: 16x;
        ///           3: 64x.</param>
        /// <returns>Returns 0 if success and non-I2C errors if failure</returns>
        private byte GetGain(out byte gain)
        {
            byte temp;

            byte devAddr = ReadMainDevID();
            byte errorCount = 0x00;
            // Return codes follow GetIntTime: 0 on success, 1 when a call throws, 2 for an
            // unlisted device and 255 without a connection; gain stays 0 on any failure.
            gain = 0x00;
            if(!ftdiConnected)
            {
                return 255;
            }
            try
            {
                switch (currentDevice)
                {

                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        RegAddrs7261n regAddrAs7261n = RegAddrs7261n.GAIN_IDRV;
                        myI2C.ReadSingleReg(devAddr, (byte)regAddrAs7261n, out temp);
                        // gain starts at 0, so this is just the low two bits, e.g. 0x46 gives 2.
                        gain = (byte)(gain + (temp & 0x03));
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddrAs7261n, temp, false);
                        break;

                    case DeviceNames.AS7261:
                    case DeviceNames.AS7262:
                    case DeviceNames.AS7263:
                        RegAddrs7261 regAddr7261 = RegAddrs7261.CONTROL_SETUP;
                        temp = virtualRegister.Read((byte)regAddr7261);
                        // The full register goes to the table before the gain field is taken out:
                        // (0x28 & 0x30) >> 4 = 2.
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddr7261, temp, false);
                        temp = (byte)(temp & 0x30);
                        gain = (byte)(temp >> 4);
                        break;
                    default:
                        errorCount += 2;    //Don't want to get overlap in error codes.
                        break;
                }
            }
            catch
            {
                ++errorCount;   //If FTDI error, don't want it to show up as i2c.
            }
            
            return errorCount;
        }

        /// <summary>
        /// Sets LED current driver on AS7261.
        /// </summary>
        /// <param name="current">0: 12.5mA;
        ///               1: 25mA;
        ///               2: 50mA;
        ///               3: 100mA.</param>
        private void SetIDRV(int current)
        {
            if(!ftdiConnected)
            {
                return;
            }
            byte reg;
            byte ledControlReg;
            byte devAddr = ReadMainDevID();

            // The range check keeps the shifted value inside the two bits that the mask clears.
            if (current < 0 || current > 3)
                return;

            try
            {
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        RegAddrs7261n regAddrAs7261n = RegAddrs7261n.LED_IND;
                        myI2C.ReadSingleReg(devAddr, (byte)regAddrAs7261n, out reg);
                        // N devices keep the current in bits 2 and 3 of LED_IND; 0xf3 clears them
                        // and current 3 then adds 0x0C.
                        reg &= 0xf3;
                        reg += (byte)(current << 2);
                        myI2C.WriteSingleReg(devAddr, (byte)regAddrAs7261n, reg);
                        RegisterTable.UpdateRegisterValueAndTable((byte)regAddrAs7261n, reg, false);
                        break;

                    case DeviceNames.AS7261:
                        ledControlReg = (byte)RegAddrs7261.LED_CONTROL;
                        reg = virtualRegister.Read(ledControlReg);
                        // Virtual devices keep it in bits 4 and 5 of LED_CONTROL; 0xcf clears them
                        // and current 2 then adds 0x20, leaving bit 0 as it was.
                        reg &= 0xcf;
                        reg += (byte)(current << 4);
                        virtualRegister.Write(ledControlReg, reg);
                        RegisterTable.UpdateRegisterValueAndTable(ledControlReg, reg, false);
                        break;

                    case DeviceNames.AS7262:
                        ledControlReg = (byte)RegAddrs7262.LED_CONTROL;
                        reg = virtualRegister.Read(ledControlReg);
                        reg &= 0xcf;
                        reg += (byte)(current << 4);
                        virtualRegister.Write(ledControlReg, reg);
                        RegisterTable.UpdateRegisterValueAndTable(ledControlReg, reg, false);
                        break;

                    case DeviceNames.AS7263:
                        ledControlReg = (byte)RegAddrs7263.LED_CONTROL;
                        reg = virtualRegister.Read(ledControlReg);
                        reg &= 0xcf;
                        reg += (byte)(current << 4);
                        virtualRegister.Write(ledControlReg, reg);
                        RegisterTable.UpdateRegisterValueAndTable(ledControlReg, reg, false);
                        break;
                }
            }
            catch(Exception ex)
            {
                writeStatus("An error occurred during changing the LED output current.\nMessage: " + ex.Message);
            }
        }
        #endregion //Gain Functions

        #region Measurement Function

        /// <summary>
        /// Triggers or waits for one measurement and reads no channel data itself. It returns 0
        /// when data is ready, 4 on timeout, 1 if a call throws, 2 for an unlisted device and 255
        /// without an FTDI connection.
        /// </summary>
        private byte measure(bool clearDataReady = false)
        {
            byte result;
            byte errorCount = 0x00;
            byte intAddr = ReadMainDevID();
            Stopwatch stopwatch = new Stopwatch();
            bool isDataReady = false;
            bool timeoutError = false;

            /* For virtual register based devices */
            Stopwatch stopwatch1 = new Stopwatch();

            if(!ftdiConnected)
            {
                return 255;
            }

            try
            {
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        myI2C.WriteSingleReg(intAddr, (byte)RegAddrs7261n.INTR_CLEAR, 0x04);       // reset data ready
                        myI2C.WriteSingleReg(intAddr, 0xfa, 0x03);   // start one-shot

                        // Polls INTR_CLEAR until it reads exactly 0x04, with a timeout of 1000 ms
                        // plus the integration time, e.g. 1182 ms for 182 ms.
                        stopwatch.Start();
                        do
                        {
                            // If the device is marked uninitialized during the poll, the loop ends
                            // and the method carries on as if data were ready, returning 0.
                            if (!DeviceInitialized) break;

                            myI2C.ReadSingleReg(intAddr, (byte)RegAddrs7261n.INTR_CLEAR, out result);

                            if (stopwatch.ElapsedMilliseconds > (1000 + sensor.IntTime))
                            {
                                timeoutError = true;
                            }
                        } while (result != 0x04 && !timeoutError);
                        stopwatch.Stop();

                        if (timeoutError)
                            return 4;

                        // The table gets 0x04 rather than the last value read; on the normal exit
                        // of the loop the two are equal.
                        RegisterTable.UpdateRegisterValueAndTable((byte)RegAddrs7261n.INTR_CLEAR, 0x04, false);
                        break;

                    case DeviceNames.AS7261:
                    case DeviceNames.AS7262:
                    case DeviceNames.AS7263:
                        // With bank 3 selected the bits from Set1Shot are set first; otherwise no
                        // trigger is written and only the ready flag is polled.
                        if (rbBANK3.Checked)
                        {
                            IsDataReady();
                            Set1Shot();
                        }
                        stopwatch.Start();
                        stopwatch1.Start();
                        // When asked, the ready flag is cleared before polling, so a result left
                        // from an earlier run is not taken as new.
                        if (clearDataReady)
                            ClearDataReady();
                        //Wait until the data is ready
                        do
                        {
                            isDataReady = IsDataReady();
                            if (isDataReady)
                            {
                                stopwatch1.Stop();
                                stopwatch.Stop();
                            }
                            // The timeout is twice the integration time plus 10 s, e.g. 182 ms
                            // gives 10364 ms; the loop has no delay, so it reads the flag back to
                            // back until then.
                            if(stopwatch.ElapsedMilliseconds > ((sensor.IntTime *2) + (10000))) //Integration time + 10 sec (normal temperature, 1x gain)
                            {
                                timeoutError = true;
                            }
                        } while (!isDataReady && !timeoutError);
                        stopwatch.Stop();

                        if (timeoutError)
                            return 4;
                        break;

                    default:
                        errorCount += 2;
                        break;
                }
            }
            catch
            {
                errorCount++;
            }
            return errorCount;
        }
        #endregion 
    }
}
