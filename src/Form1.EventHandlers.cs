/*
 * Event handlers and helpers of the main window that link the spectral sensor controls to the chip
 * registers and to the CSV log. Control handlers write registers in one of two ways. The AS7261N
 * and AS7264N are written directly over I2C; the AS7261, AS7262 and AS7263 are written through
 * virtualRegister. Each written byte is then copied into RegisterTable so the register grid stays
 * in step. RefreshUIAfterRegTableChange works the other way, decoding a register byte back into
 * the combo boxes, radio buttons and integration-time controls.
 * cmbDeviceSelect_SelectedIndexChanged sets currentDevice, which most handlers here switch on, so
 * a device has to be chosen before they act. btnOpenLogFile_Click puts the CSV header into
 * sensorDataSamples and createMeasValStr builds the data rows under it, so both must list their
 * columns in the same order.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms.DataVisualization.Charting;
using AS726x_iSPI_GUI;

namespace AS726x_GUI
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Function for creation of a text string containing the current measurement values
        /// </summary>
        /// <returns>Current measurement data of a selected spectral sensor</returns>
        private string createMeasValStr(Sensor sensor, bool[] saturation = null)
        {
            // Builds one semicolon-separated row: the sample count, then each value group present
            // in sensor.CurrentMeasVal in a fixed order, then the timestamp and current settings.
            // A group whose array is null is left out entirely, so a row lines up with the header
            // from btnOpenLogFile_Click only when the same groups are filled.
            StringBuilder measValStr = new StringBuilder();
            ushort[] rVals = null;
            float[] fVals = null;

            // Written in place of a calibrated AS7261 value whose checkbox is cleared, so the
            // column stays in the row even when that result is not wanted.
            string notSelectedStr = "n.s.";
            
            // The first field is the sample count, matching the header's 'Sample num' column.
            measValStr.Append(sensor.NbrSamples);

            // saturation is read with the same index as the raw values, so whenever raw values
            // exist the caller must pass a saturation array at least as long as _rawValues.
            if(sensor.CurrentMeasVal._rawValues != null)
            {
                rVals = sensor.CurrentMeasVal._rawValues;
                for(int i = 0; i < rVals.Length; i++)
                {
                    measValStr.Append(";");
                    // A saturated channel gets the marker 'n.n.' instead of its count; for example
                    // raw {120, 4000} with saturation {false, true} adds ';120;n.n.' to the row.
                    if (saturation[i])
                    {
                        measValStr.Append("n.n.");
                    }
                    else
                    {
                        measValStr.Append(rVals[i]);
                    }
                }
            }

            // Basic values are appended unchanged with the default float formatting, one field per
            // element.
            if(sensor.CurrentMeasVal._basicValues != null)
            {
                fVals = sensor.CurrentMeasVal._basicValues;
                for (int i = 0; i < fVals.Length; i++)
                {
                    measValStr.Append(";");
                    measValStr.Append(fVals[i]);
                }
            }

            // Corrected values are written only when the expander is present, matching the Corr_
            // columns that the header adds under the same flag.
            if (expanderIsAvailable && (sensor.CurrentMeasVal._correctedValues != null))
            {
                fVals = sensor.CurrentMeasVal._correctedValues;
                for (int i = 0; i < fVals.Length; i++)
                {
                    measValStr.Append(";");
                    measValStr.Append(fVals[i]);
                }
            }

            // Calibrated values follow; the header has Cal_ columns for the AS7261, AS7262 and
            // AS7263 but none for the AS7261N or AS7264N.
            if (sensor.CurrentMeasVal._calValues != null)
            {
                fVals = sensor.CurrentMeasVal._calValues;
                for (int i = 0; i < fVals.Length; i++)
                {
                    measValStr.Append(";");
                    measValStr.Append(fVals[i]);
                }
            }

            // Only the AS7261 adds the colorimetric groups. Every element of each group follows
            // the same rule: 'n.s.' when the group's checkbox is cleared, 'n.n' when the value is
            // at or above AS7261_CALIB_OUT_OF_RANGE, otherwise the number itself.
            if(currentDevice == DeviceNames.AS7261)
            {
                if(sensor.CurrentMeasVal._cal_XYZ != null)
                {
                    fVals = sensor.CurrentMeasVal._cal_XYZ;
                    for (int i = 0; i < fVals.Length; i++)
                    {
                        measValStr.Append(";");

                        if (chkCalXYZ.Checked)
                        {
                            // Example: with chkCalXYZ checked and _cal_XYZ holding 12, 13 and a
                            // value at AS7261_CALIB_OUT_OF_RANGE, this group adds ';12;13;n.n';
                            // with the box cleared it adds ';n.s.;n.s.;n.s.'.
                            if (fVals[i] >= AS7261_CALIB_OUT_OF_RANGE)
                                measValStr.Append("n.n");
                            else
                                measValStr.Append(fVals[i].ToString());
                        }
                        else
                        {
                            measValStr.Append(notSelectedStr);
                        }
                    }
                }
                // The CIE 1931 x and y values are controlled by chk1931x alone, the 1960 u and v
                // by chk1960uv and the 1976 u' and v' by chk1976upvp.
                if(sensor.CurrentMeasVal._cal_xy1931 != null)
                {
                    fVals = sensor.CurrentMeasVal._cal_xy1931;
                    for (int i = 0; i < fVals.Length; i++)
                    {
                        measValStr.Append(";");
                        if (chk1931x.Checked)
                        {
                            if (fVals[i] >= AS7261_CALIB_OUT_OF_RANGE)
                                measValStr.Append("n.n");
                            else
                                measValStr.Append(fVals[i].ToString());
                        }
                        else
                        {
                            measValStr.Append(notSelectedStr);
                        }
                    }
                }
                if(sensor.CurrentMeasVal._cal_uv != null)
                {
                    fVals = sensor.CurrentMeasVal._cal_uv;
                    for (int i = 0; i < fVals.Length; i++)
                    {
                        measValStr.Append(";");

                        if (chk1960uv.Checked)
                        {
                            if (fVals[i] >= AS7261_CALIB_OUT_OF_RANGE)
                                measValStr.Append("n.n");
                            else
                                measValStr.Append(fVals[i].ToString());
                        }
                        else
                        {
                            measValStr.Append(notSelectedStr);
                        }
                    }
                }
                if (sensor.CurrentMeasVal._cal_uvpri != null)
                {
                    fVals = sensor.CurrentMeasVal._cal_uvpri;
                    for (int i = 0; i < fVals.Length; i++)
                    {
                        measValStr.Append(";");

                        if (chk1976upvp.Checked)
                        {
                            if (fVals[i] >= AS7261_CALIB_OUT_OF_RANGE)
                                measValStr.Append("n.n");
                            else
                                measValStr.Append(fVals[i].ToString());
                        }
                        else
                        {
                            measValStr.Append(notSelectedStr);
                        }
                    }
                }
                // Lux, CCT and Duv all depend on the single checkbox chkCalLuxCCT, so they are
                // shown or masked together.
                if(sensor.CurrentMeasVal._cal_LUX != null)
                {
                    fVals = sensor.CurrentMeasVal._cal_LUX;
                    for (int i = 0; i < fVals.Length; i++)
                    {
                        measValStr.Append(";");
                        if (chkCalLuxCCT.Checked)
                        {
                            if (fVals[i] >= AS7261_CALIB_OUT_OF_RANGE)
                                measValStr.Append("n.n");
                            else
                                measValStr.Append(fVals[i].ToString());
                        }else
                        {
                            measValStr.Append(notSelectedStr);
                        }
                    }
                }
                if(sensor.CurrentMeasVal._cal_CCT != null)
                {
                    fVals = sensor.CurrentMeasVal._cal_CCT;
                    for (int i = 0; i < fVals.Length; i++)
                    {
                        measValStr.Append(";");
                        if (chkCalLuxCCT.Checked)
                        {
                            if (fVals[i] >= AS7261_CALIB_OUT_OF_RANGE)
                                measValStr.Append("n.n");
                            else
                                measValStr.Append(fVals[i].ToString());
                        }
                        else
                        {
                            measValStr.Append(notSelectedStr);
                        }
                    }
                }
                if(sensor.CurrentMeasVal._cal_DUV != null)
                {
                    fVals = sensor.CurrentMeasVal._cal_DUV;
                    for (int i = 0; i < fVals.Length; i++)
                    {
                        measValStr.Append(";");
                        if (chkCalLuxCCT.Checked)
                        {
                            if (fVals[i] >= AS7261_CALIB_OUT_OF_RANGE)
                                measValStr.Append("n.n");
                            else
                                measValStr.Append(fVals[i].ToString());
                        }
                        else
                        {
                            measValStr.Append(notSelectedStr);
                        }
                    }
                }
                // NTU is a single value appended without formatting and only with the expander,
                // matching the header's 'NTU' column.
                if (expanderIsAvailable)
                {
                    measValStr.Append(";");
                    measValStr.Append(sensor.CurrentMeasVal._ntu);
                }
            }

            // The trailing fields come from the form's sensor field, not from the sensor
            // parameter, so they report the form's current settings whichever Sensor supplied the
            // measurement values.
            measValStr.Append(";");
            // Local time written as year-month-day, an underscore, then
            // hours:minutes:seconds:milliseconds on a 24-hour clock.
            measValStr.Append(DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss:fff"));            
            measValStr.Append(";");
            measValStr.Append(this.sensor.IntTime.ToString());
            measValStr.Append(";");
            measValStr.Append(this.sensor.GainStr);
            measValStr.Append(";");
            // LedOutputCurrentMs holds the combo box text stored by
            // cmbLEDCurrent_SelectedIndexChanged, such as '25 mA', so the unit is part of the
            // field.
            measValStr.Append(this.sensor.LedOutputCurrentMs);
            measValStr.Append(";");
            // btnTempSensorRefresh_Click stores each successful core temperature reading in
            // IntTemp.
            measValStr.Append(this.sensor.IntTemp.ToString());
            // This separator is written whether or not the expander is present; without the
            // expander the row ends with an empty field after the internal temperature.
            measValStr.Append(";");
            if (expanderIsAvailable)
            {
                // The external temperature is written with one decimal place.
                measValStr.Append(this.sensor.ExtTemp.ToString("F1"));
            }

            return measValStr.ToString();
        }

        /// <summary>
        /// Toggles continuous reading. The Enabled state of tmrSensorDataRead decides the
        /// direction, and the button text, sensorSampleContinuousMode and measIsRunning are set to
        /// match it.
        /// </summary>
        private void btnSensorDataReadCont_Click(object sender, EventArgs e)
        {
            if(!ftdiConnected)
                return;

            if (tmrSensorDataRead.Enabled)
            {
                //Deactivate the timer
                tmrSensorDataRead.Enabled = false;
                btnSensorDataReadCont.Text = "Read Continuous";
                sensorSampleContinuousMode = false;
                // The continuous-sample counter restarts at zero on both pause and start, so a
                // resumed run counts from zero again.
                numSensorSamplesTakenCont = 0;

                measIsRunning = false;
            }
            else
            {
                //Activate the timer
                tmrSensorDataRead.Enabled = true;
                btnSensorDataReadCont.Text = "Pause";
                sensorSampleContinuousMode = true;
                numSensorSamplesTakenCont = 0;

                measIsRunning = true;
            }
        }

        private void btnTempSensorRefresh_Click(object sender, EventArgs e)
        {
            if (!ftdiConnected)
                return;

            ReadMainDevID();

            double coreTemp = 0;
            if (readSensorTemperature(out coreTemp))
            {
                // The N variants show the core temperature with one decimal and the other devices
                // as a whole number; for example 25.46 shows as '25.5' on an AS7261N and '25' on
                // an AS7262.
                if ((currentDevice == DeviceNames.AS7261N) || (currentDevice == DeviceNames.AS7264N))
                    txtTempSensorData.Text = coreTemp.ToString("F1");
                else
                    txtTempSensorData.Text = coreTemp.ToString("F0");

                
                // Stored on the sensor so that the rows from createMeasValStr carry this reading;
                // after a failed read the previous value stays.
                sensor.IntTemp = (float)coreTemp;
            }
            else
                writeStatus("An error occured during reading internal temperature.");
        }

        private void dataGridViewRegs_KeyPress(object sender, KeyPressEventArgs e)
        {
            
        }

        private void btnRegTableUpdate_Click(object sender, EventArgs e)
        {
            if(!ftdiConnected)
                return;

            RegisterTable.WriteChangedRegs(ReadMainDevID());
        }

        /// <summary>
        /// Validates a register value edited by hand. Column 0 holds the register address and
        /// column 3 the value; an edit arrives as a string, which is parsed as hex and then stored
        /// back as a byte.
        /// </summary>
        private void dataGridViewRegs_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {           
            int row = e.RowIndex;
            // Row index -1 is the header row, which holds no register.
            if(row == -1)
                return;

            DataGridViewCell cell = dataGridViewRegs.Rows[row].Cells[3];

            // Convert to hex string to byte.
            byte val;
            RegAddrs7261n addr;
            // The address is cast through RegAddrs7261n for every device and then used only as a
            // raw byte, so the enum type does not limit which register is handled.
            addr = (RegAddrs7261n)dataGridViewRegs.Rows[row].Cells[0].Value;
            // Only string values are handled. The assignment cell.Value = val below stores a byte,
            // which raises this event again; on that second pass the value is no longer a string
            // and nothing happens, so the handler does not loop.
            if (cell.Value is string)
            {
                // Hex is expected without a prefix: '1F' gives 31 and 'ff' gives 255. '1FF'
                // overflows a byte and '0x1F' is rejected, and both fall to the branch that
                // restores the table value into the grid.
                if (Byte.TryParse((string)cell.Value, NumberStyles.HexNumber, null, out val)) //TryParse parses a String, using the specified NumberStyle and IFormatProvider
                {
                    // Load value into table.
                    if(!RegisterTable.IsRegisterReadOnly((byte)addr))
                    {
                        RegisterTable.UpdateRegisterValue((byte)addr, val);
                        // The sky blue background marks a cell whose value was accepted into the
                        // register table.
                        cell.Style.BackColor = Color.SkyBlue;
                        cell.Value = val;

                    }
                    else
                    {
                        // Reset edited value
                        RegisterTable.PullValueFromRegTableToGrid((byte)addr);
                    }
                }
                else
                {
                    // Not a valid hex, reset value
                    RegisterTable.PullValueFromRegTableToGrid((byte)addr);
                }
            }            
        }

        private void btnRegTableRefresh_Click(object sender, EventArgs e)
        {
            if(!ftdiConnected)
                return;

            RegisterTable.RefreshRegValues(ReadMainDevID());
        }

        /// <summary>
        /// Turns the LED driver on or off. The AS7261N and AS7264N write LED_ON directly over I2C.
        /// The other three devices read LED_CONTROL through virtualRegister, change only bit 3 and
        /// write it back.
        /// </summary>
        private void chkLED_on_CheckedChanged(object sender, EventArgs e)
        {
            if(!ftdiConnected)
                return;

            byte devID = ReadMainDevID();

            // The device address has already been read above, so that read happens even during
            // initialisation; the return only keeps code-driven changes to the checkbox from
            // reaching the device.
            if (initializingWidgets)
                return;

            
            // Update hardware
            try
            {
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        // LED_ON takes the whole byte: 4 turns the LED on and 0 turns it off,
                        // which matches the 0x04 bit that RefreshUIAfterRegTableChange decodes for
                        // this register.
                        byte readLedReg;
                        
                        if (chkLED_on.Checked)
                        {
                            readLedReg = 4;
                        }
                        else
                        {
                            readLedReg = 0;
                        }
                        myI2C.WriteSingleReg(devID, (byte)RegAddrs7261n.LED_ON, readLedReg);
                        // The register table gets the same byte so the grid shows what was
                        // written.
                        RegisterTable.UpdateRegisterValueAndTable((byte)RegAddrs7261n.LED_ON, readLedReg, false);
                        break;
                    case DeviceNames.AS7261:

                        byte ledOnReg;
                        RegAddrs7261 LedOnRegAddrs = RegAddrs7261.LED_CONTROL;
                        ledOnReg = virtualRegister.Read((byte)LedOnRegAddrs);

                        if (chkLED_on.Checked)
                        {
                            // OR with 0x08 sets bit 3, and AND with 0xF7 clears only bit 3, so the
                            // LED current bits are kept; for example 0x25 becomes 0x2D when
                            // checked and 0x2D goes back to 0x25 when cleared.
                            ledOnReg |= 0x08;
                        }
                        else
                        {
                            ledOnReg &= 0xF7;
                        }
                        virtualRegister.Write((byte)LedOnRegAddrs, ledOnReg);
                        RegisterTable.UpdateRegisterValueAndTable((byte)LedOnRegAddrs, ledOnReg, false);

                        break;
                    case DeviceNames.AS7262:

                        byte ledOnReg2;
                        RegAddrs7262 LedOnRegAddrs2 = RegAddrs7262.LED_CONTROL;
                        ledOnReg2 = virtualRegister.Read((byte)LedOnRegAddrs2);

                        if (chkLED_on.Checked)
                        {
                            ledOnReg2 |= 0x08;
                        }
                        else
                        {
                            ledOnReg2 &= 0xF7;
                        }
                        virtualRegister.Write((byte)LedOnRegAddrs2, ledOnReg2);
                        RegisterTable.UpdateRegisterValueAndTable((byte)LedOnRegAddrs2, ledOnReg2, false);
                        
                        break;
                    case DeviceNames.AS7263:

                        byte ledOnReg3;
                        RegAddrs7263 LedOnRegAddrs3 = RegAddrs7263.LED_CONTROL;
                        ledOnReg3 = virtualRegister.Read((byte)LedOnRegAddrs3);

                        if (chkLED_on.Checked)
                        {
                            ledOnReg3 |= 0x08;
                        }
                        else
                        {
                            ledOnReg3 &= 0xF7;
                        }
                        virtualRegister.Write((byte)LedOnRegAddrs3, ledOnReg3);
                        RegisterTable.UpdateRegisterValueAndTable((byte)LedOnRegAddrs3, ledOnReg3, false);
                        break;
                }
            }
            catch(Exception exc)
            {
                // Any I2C or virtual register failure is reported in the status line; the checkbox
                // keeps its new state.
                writeStatus("An error occurred during enabling/disabling LED output.\nMessage: " + exc.Message);
            }
        }

        /// <summary>
        /// The chosen text is stored on the sensor first, so the log shows the selection even
        /// during initialisation; the driver is programmed only when initializingWidgets is not
        /// set.
        /// </summary>
        private void cmbLEDCurrent_SelectedIndexChanged(object sender, EventArgs e)
        {
            sensor.LedOutputCurrentMs = cmbLEDCurrent.SelectedItem.ToString();
            if (!initializingWidgets)
            {
                // Index 3 is the fourth entry, which is '100 mA' in every list filled by
                // cmbDeviceSelect_SelectedIndexChanged. That entry is refused while rbLedNir90 is
                // checked.
                if ((cmbLEDCurrent.SelectedIndex > 2) && rbLedNir90.Checked)
                {
                    MessageBox.Show("The maximum current of the IR LED (SFH4059S) is 50 mA. A current of 100 mA is selected currently. The current is reset to 50 mA.", "Warning: limited LED current", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Setting SelectedIndex to 2 raises this handler again. On that pass the limit
                    // check fails, so LedOutputCurrentMs becomes '50 mA' and SetIDRV(2) runs;
                    // SetIDRV is never called with the refused index.
                    cmbLEDCurrent.SelectedIndex = 2;
                }
                else
                {
                    SetIDRV(cmbLEDCurrent.SelectedIndex);
                }
            }
        }

        /// <summary>
        /// Decodes a register byte that went through the register table back into the form controls
        /// for the current device; AS7261N and AS7264N addresses are read as RegAddrs7261n. Setting
        /// Checked or SelectedIndex to a new value raises those controls' change handlers. Those
        /// handlers write to the device again unless initializingWidgets is set.
        /// </summary>
        public void RefreshUIAfterRegTableChange(byte address, byte val)
        {
            switch (currentDevice)
            {
                case DeviceNames.AS7261N:
                case DeviceNames.AS7264N:
                    switch ((RegAddrs7261n)address)
                    {
                        // GAIN_IDRV holds the LED current index in bits 7-6 and the gain index in
                        // bits 1-0; for example 0x83 selects current index 2 and gain index 3.
                        case RegAddrs7261n.GAIN_IDRV:
                            if ((val & 0xC0) == 0x00)
                            {
                                cmbLEDCurrent.SelectedIndex = 0;
                            }
                            if ((val & 0xC0) == 0x40)
                            {
                                cmbLEDCurrent.SelectedIndex = 1;
                            }
                            if ((val & 0xC0) == 0x80)
                            {
                                cmbLEDCurrent.SelectedIndex = 2;
                            }
                            if ((val & 0xC0) == 0xC0)
                            {
                                cmbLEDCurrent.SelectedIndex = 3;
                            }


                            if ((val & 0x03) == 0x00)
                            {
                                cmbALSGain.SelectedIndex = 0;
                            }
                            if ((val & 0x03) == 0x01)
                            {
                                cmbALSGain.SelectedIndex = 1;
                            }
                            if ((val & 0x03) == 0x02)
                            {
                                cmbALSGain.SelectedIndex = 2;
                            }
                            if ((val & 0x03) == 0x03)
                            {
                                cmbALSGain.SelectedIndex = 3;
                            }
                            break;
                        case RegAddrs7261n.BANK:

                            // While 'All channels' is selected the bank radios are left alone, so
                            // a BANK write does not override that choice; otherwise bit 7 picks
                            // bank 1 when set and bank 0 when clear.
                            if (rbBANK2.Checked)
                                break;

                            if ((val & 0x80) > 0)
                            {
                                rbBANK1.Checked = true;
                            }
                            else
                            {
                                rbBANK0.Checked = true;
                            }
                            break;
                        case RegAddrs7261n.LED_ON:
                            if ((val & 0x04) > 0)
                            {
                                chkLED_on.Checked = true;
                            }
                            else
                            {
                                chkLED_on.Checked = false;
                            }
                            break;
                        case RegAddrs7261n.ATIME:
                            // ATIME counts down: the slider takes 255 minus the register value,
                            // and the numeric box shows (slider + 1) × 2.8. For example 0xFE gives
                            // slider 1 and 5.6, and 0x00 gives slider 255 and 716.8, the maximum
                            // set for these devices.
                            hScrIntTime.Value = 0xff - val;
                            nudIntTime.Value = (decimal)((hScrIntTime.Value + 1) * 2.8);
                            break;
                    }
                    break;
                case DeviceNames.AS7261:
                    
                    switch((RegAddrs7261)address)
                    {
                        case RegAddrs7261.LED_CONTROL:
                            // LED_CONTROL holds the LED current in bits 5-4, where 0x00, 0x10 and
                            // 0x20 map to indices 0 to 2. Bit 3 is the LED enable, the same bit
                            // that chkLED_on_CheckedChanged sets and clears.
                            if ((val & 0x30) == 0x00)
                            {
                                cmbLEDCurrent.SelectedIndex = 0;
                            }
                            if ((val & 0x30) == 0x10)
                            {
                                cmbLEDCurrent.SelectedIndex = 1;
                            }
                            if ((val & 0x30) == 0x20)
                            {
                                cmbLEDCurrent.SelectedIndex = 2;
                            }

                            if ((val & 0x08) > 0)
                            {
                                chkLED_on.Checked = true;
                            }
                            else
                            {
                                chkLED_on.Checked = false;
                            }
                            break;
                        case RegAddrs7261.CONTROL_SETUP:
                            // CONTROL_SETUP holds the bank in bits 3-2 and the gain in bits 5-4;
                            // for example 0x24 selects bank 1 and gain index 2.
                            if ((val & 0x0C) == 0x00)
                            {
                                rbBANK0.Checked = true;
                            }
                            if ((val & 0x0C) == 0x04)
                            {
                                rbBANK1.Checked = true;
                            }
                            if ((val & 0x0C) == 0x08)
                            {
                                rbBANK2.Checked = true;
                            }
                            if ((val & 0x0C) == 0x0C)
                            {
                                rbBANK3.Checked = true;
                            }

                            if ((val & 0x30) == 0x00)
                            {
                                cmbALSGain.SelectedIndex = 0;
                            }
                            if ((val & 0x30) == 0x10)
                            {
                                cmbALSGain.SelectedIndex = 1;
                            }
                            if ((val & 0x30) == 0x20)
                            {
                                cmbALSGain.SelectedIndex = 2;
                            }
                            if ((val & 0x30) == 0x30)
                            {
                                cmbALSGain.SelectedIndex = 3;
                            }
                            break;
                        case RegAddrs7261.INT_T:
                            // INT_T counts up: the slider is the register value minus one, floored
                            // at zero, and the numeric box shows (slider + 1) × 2.8. For example,
                            // both 1 and 0 give slider 0 and 2.8. A value of 255 gives slider 254
                            // and 714, the default maximum of nudIntTime.
                            if (val > 0)
                                val--;

                            hScrIntTime.Value = val;
                            nudIntTime.Value = (decimal)((hScrIntTime.Value + 1) * 2.8);
                            break;
                    }
                    break;
                case DeviceNames.AS7262:

                    // The AS7262 uses the same bit layout as the AS7261 for LED_CONTROL,
                    // CONTROL_SETUP and INT_T.
                    switch ((RegAddrs7262)address)
                    {
                        case RegAddrs7262.LED_CONTROL:
                            if ((val & 0x30) == 0x00)
                            {
                                cmbLEDCurrent.SelectedIndex = 0;
                            }
                            if ((val & 0x30) == 0x10)
                            {
                                cmbLEDCurrent.SelectedIndex = 1;
                            }
                            if ((val & 0x30) == 0x20)
                            {
                                cmbLEDCurrent.SelectedIndex = 2;
                            }

                            if ((val & 0x08) > 0)
                            {
                                chkLED_on.Checked = true;
                            }
                            else
                            {
                                chkLED_on.Checked = false;
                            }
                            break;
                        case RegAddrs7262.CONTROL_SETUP:
                            if ((val & 0x0C) == 0x00)
                            {
                                rbBANK0.Checked = true;
                            }
                            if ((val & 0x0C) == 0x04)
                            {
                                rbBANK1.Checked = true;
                            }
                            if ((val & 0x0C) == 0x08)
                            {
                                rbBANK2.Checked = true;
                            }
                            if ((val & 0x0C) == 0x0C)
                            {
                                rbBANK3.Checked = true;
                            }

                            if ((val & 0x30) == 0x00)
                            {
                                cmbALSGain.SelectedIndex = 0;
                            }
                            if ((val & 0x30) == 0x10)
                            {
                                cmbALSGain.SelectedIndex = 1;
                            }
                            if ((val & 0x30) == 0x20)
                            {
                                cmbALSGain.SelectedIndex = 2;
                            }
                            if ((val & 0x30) == 0x30)
                            {
                                cmbALSGain.SelectedIndex = 3;
                            }
                            break;
                        case RegAddrs7262.INT_T:
                            if (val > 0)
                                val--;

                            hScrIntTime.Value = val;
                            nudIntTime.Value = (decimal)((hScrIntTime.Value + 1) * 2.8);
                            break;
                    }
                    break;
                case DeviceNames.AS7263:
                    // The AS7263 uses the same bit layout as the AS7261 for LED_CONTROL,
                    // CONTROL_SETUP and INT_T.
                    switch ((RegAddrs7263)address)
                    {
                        case RegAddrs7263.LED_CONTROL:
                            if ((val & 0x30) == 0x00)
                            {
                                cmbLEDCurrent.SelectedIndex = 0;
                            }
                            if ((val & 0x30) == 0x10)
                            {
                                cmbLEDCurrent.SelectedIndex = 1;
                            }
                            if ((val & 0x30) == 0x20)
                            {
                                cmbLEDCurrent.SelectedIndex = 2;
                            }

                            if ((val & 0x08) > 0)
                            {
                                chkLED_on.Checked = true;
                            }
                            else
                            {
                                chkLED_on.Checked = false;
                            }
                            break;
                        case RegAddrs7263.CONTROL_SETUP:
                            if ((val & 0x0C) == 0x00)
                            {
                                rbBANK0.Checked = true;
                            }
                            if ((val & 0x0C) == 0x04)
                            {
                                rbBANK1.Checked = true;
                            }
                            if ((val & 0x0C) == 0x08)
                            {
                                rbBANK2.Checked = true;
                            }
                            if ((val & 0x0C) == 0x0C)
                            {
                                rbBANK3.Checked = true;
                            }

                            if ((val & 0x30) == 0x00)
                            {
                                cmbALSGain.SelectedIndex = 0;
                            }
                            if ((val & 0x30) == 0x10)
                            {
                                cmbALSGain.SelectedIndex = 1;
                            }
                            if ((val & 0x30) == 0x20)
                            {
                                cmbALSGain.SelectedIndex = 2;
                            }
                            if ((val & 0x30) == 0x30)
                            {
                                cmbALSGain.SelectedIndex = 3;
                            }
                            break;
                        case RegAddrs7263.INT_T:
                            if (val > 0)
                                val--;

                            hScrIntTime.Value = val;
                            nudIntTime.Value = (decimal)((hScrIntTime.Value + 1) * 2.8);
                            break;
                    }
                    break;
            }
        }
        /// <summary>
        /// With virtual register access the byte count is fixed at 1 and locked; clearing the box
        /// unlocks the field but keeps the count it holds.
        /// </summary>
        private void chkVirtualReg_CheckedChanged(object sender, EventArgs e)
        {
            if (chkVirtualReg.Checked)
            {
                txtI2CByteCount.Text = "1";
                txtI2CByteCount.ReadOnly = true;
            }
            else
            {
                txtI2CByteCount.ReadOnly = false;
            }
        }
        /// <summary>
        /// Switches the form to the chosen device by setting currentDevice, the channel labels, the
        /// LED current list, the bank captions and the integration-time limits. All bank radios are
        /// shown and bank 0 is checked first, so each branch only relabels or hides what differs.
        /// </summary>
        private void cmbDeviceSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            rbBANK0.Visible = true;
            rbBANK1.Visible = true;
            rbBANK2.Visible = true;
            rbBANK3.Visible = true;
            rbBANK0.Checked = true;

            string selectedDevice = cmbDeviceSelect.SelectedItem.ToString();
            // These are the defaults for the AS7261, AS7262 and AS7263. The N branch raises them
            // to 716.8 and 264, matching the ATIME decoding, where register 0 gives (255 + 1) ×
            // 2.8 = 716.8.
            nudIntTime.Maximum = 714;
            hScrIntTime.Maximum = 263;

            // The N names are tested first because an entry containing 'AS7261N' also contains
            // 'AS7261', and the later AS7261 test would otherwise claim it.
            if ((selectedDevice.Contains(DeviceNames.AS7261N.ToString())) || (selectedDevice.Contains(DeviceNames.AS7264N.ToString())))
            {
                nudIntTime.Maximum = (decimal)716.8;
                hScrIntTime.Maximum = hScrIntTime.Maximum + 1;
                if (selectedDevice.Contains(DeviceNames.AS7261N.ToString()))
                {
                    currentDevice = DeviceNames.AS7261N;
                }
                else
                {
                    currentDevice = DeviceNames.AS7264N;
                }

                lblCh1.Text = "X";
                lblCh2.Text = "Y";
                lblCh3.Text = "Z";
                cbxCh1.Text = "X";
                cbxCh2.Text = "Y";
                cbxCh3.Text = "Z";

                if(currentDevice == DeviceNames.AS7261N)
                {
                    lblCh4.Text = "DK";
                    lblCh5.Text = "NIR";
                    lblCh6.Text = "CL";
                    
                    cbxCh4.Text = "DK";
                    cbxCh5.Text = "NIR";
                    cbxCh6.Text = "CL";
                    // The two N devices differ only in channels 4 to 6 and in the bank 0 caption;
                    // the bank 1 and bank 2 captions are shared.
                    rbBANK0.Text = "0: X,Y,C,Dk";
                }
                else
                {
                    lblCh4.Text = "B440";
                    lblCh5.Text = "B490";
                    lblCh6.Text = "NIR";

                    cbxCh4.Text = "B440";
                    cbxCh5.Text = "B490";
                    cbxCh6.Text = "NIR";
                    rbBANK0.Text = "0: X,Y,B440,B490";
                }
                //Possible LED currents
                cmbLEDCurrent.Items.Clear();
                // The list is rebuilt on each device change, and clearing it leaves no selection.
                // Index 3 is '100 mA' in every branch, the entry that
                // cmbLEDCurrent_SelectedIndexChanged limits.
                cmbLEDCurrent.Items.Add("12.5 mA");
                cmbLEDCurrent.Items.Add("25 mA");
                cmbLEDCurrent.Items.Add("50 mA");
                cmbLEDCurrent.Items.Add("100 mA");

                rbBANK1.Text = "1: X,Y,Z,IR";
                rbBANK2.Text = "All channels";
                // The N devices offer three bank choices, so the fourth radio is blanked and
                // hidden.
                rbBANK3.Text = "";
                rbBANK3.Visible = false;
                
            }
            else if (selectedDevice.Contains(DeviceNames.AS7261.ToString()))
            {
                currentDevice = DeviceNames.AS7261;
                //Order of sensing channels for bank 0.
                lblCh1.Text = "X";
                lblCh2.Text = "Y";
                lblCh3.Text = "Z";
                lblCh4.Text = "NIR";
                lblCh5.Text = "DK";
                lblCh6.Text = "CL";

                cbxCh1.Text = "X";
                cbxCh2.Text = "Y";
                cbxCh3.Text = "Z";
                cbxCh4.Text = "NIR";
                cbxCh5.Text = "DK";
                cbxCh6.Text = "CL";
                
                //Possible LED currents
                cmbLEDCurrent.Items.Clear();
                cmbLEDCurrent.Items.Add("12.5 mA");
                cmbLEDCurrent.Items.Add("25 mA");
                cmbLEDCurrent.Items.Add("50 mA");
                cmbLEDCurrent.Items.Add("100 mA");

                rbBANK0.Text = "0: X,Y,Dk,Cl";
                rbBANK1.Text = "1: X,Y,Z,IR";
                rbBANK2.Text = "2: X,Y,Z,IR,Dk,Cl";
                rbBANK3.Text = "3: X,Y,Z,IR,Dk,Cl 1-shot";
            }
            else if (selectedDevice.Contains(DeviceNames.AS7262.ToString()))
            {
                currentDevice = DeviceNames.AS7262;
                //Order of sensing channels for bank 0.
                lblCh6.Text = "R";
                lblCh5.Text = "O";
                lblCh4.Text = "Y";
                lblCh3.Text = "G";
                lblCh2.Text = "B";
                lblCh1.Text = "V";

                cbxCh6.Text = "R";
                cbxCh5.Text = "O";
                cbxCh4.Text = "Y";
                cbxCh3.Text = "G";
                cbxCh2.Text = "B";
                cbxCh1.Text = "V";

                //Possible LED currents
                cmbLEDCurrent.Items.Clear();
                cmbLEDCurrent.Items.Add("12.5 mA");
                cmbLEDCurrent.Items.Add("25 mA");
                cmbLEDCurrent.Items.Add("50 mA");
                cmbLEDCurrent.Items.Add("100 mA");

                rbBANK0.Text = "0: V,B,G,Y";
                rbBANK1.Text = "1: G,Y,O,R";
                rbBANK2.Text = "2: V,B,G,Y,O,R";
                rbBANK3.Text = "3: V,B,G,Y,O,R 1-shot";
            }
            else if (selectedDevice.Contains(DeviceNames.AS7263.ToString()))
            {
                currentDevice = DeviceNames.AS7263;
                //Order of sensing channels for bank 0.

                btnFTDIConnect.Enabled = true;

                lblCh1.Text = "R";
                lblCh2.Text = "S";
                lblCh3.Text = "T";
                lblCh4.Text = "U";
                lblCh5.Text = "V";
                lblCh6.Text = "W";

                cbxCh1.Text = "R";
                cbxCh2.Text = "S";
                cbxCh3.Text = "T";
                cbxCh4.Text = "U";
                cbxCh5.Text = "V";
                cbxCh6.Text = "W";

                //Possible LED currents
                cmbLEDCurrent.Items.Clear();
                cmbLEDCurrent.Items.Add("12.5 mA");
                cmbLEDCurrent.Items.Add("25 mA");
                cmbLEDCurrent.Items.Add("50 mA");
                cmbLEDCurrent.Items.Add("100 mA");

                rbBANK0.Text = "0: S,T,U,V";
                rbBANK1.Text = "1: R,T,U,W";
                rbBANK2.Text = "2: R,S,T,U,V,W";
                rbBANK3.Text = "3: R,S,T,U,V,W 1-shot";
            }
            else
            {
                //Not yet implemented
                btnDevInit.Enabled = false;
                // An unrecognised entry disables init and connect, but the check below enables
                // connect again for any entry whose text lacks 'select'.
                btnFTDIConnect.Enabled = false;
            }

            // Placeholder entries are recognised by containing 'select'; for those, the connect
            // button keeps the state the branches above left it in.
            if(!selectedDevice.Contains("select"))
            {
                btnFTDIConnect.Enabled = true;
            }
        }

        /// <summary>
        /// Writes 0 to the integration-time register of the current device and copies it into the
        /// register table. On the N devices this register is ATIME, which the decoding in
        /// RefreshUIAfterRegTableChange treats as the longest time. On the others it is INT_T,
        /// treated there as the shortest.
        /// </summary>
        private void genericWrite() 
        {
            byte devID = ReadMainDevID();

            byte writeVal = 0x00;
            
            switch (currentDevice)
            {
                case DeviceNames.AS7261N:
                case DeviceNames.AS7264N:
                    RegAddrs7261n integrationTimeReg = RegAddrs7261n.ATIME;
                    myI2C.WriteSingleReg(devID, (byte)integrationTimeReg, writeVal);
                    RegisterTable.UpdateRegisterValueAndTable((byte)integrationTimeReg, writeVal, false);
                    break;
                case DeviceNames.AS7261:
                    RegAddrs7261 integrationTimeRegAs7261 = RegAddrs7261.INT_T;
                    virtualRegister.Write((byte)integrationTimeRegAs7261, writeVal);
                    RegisterTable.UpdateRegisterValueAndTable((byte)integrationTimeRegAs7261, writeVal, false);

                    break;
                case DeviceNames.AS7262:
                    RegAddrs7262 integrationTimeRegAs7262 = RegAddrs7262.INT_T;
                    virtualRegister.Write((byte)integrationTimeRegAs7262, writeVal);
                    RegisterTable.UpdateRegisterValueAndTable((byte)integrationTimeRegAs7262, writeVal, false);

                    break;
                case DeviceNames.AS7263:
                    RegAddrs7263 integrationTimeRegAs7263 = RegAddrs7263.INT_T;
                    virtualRegister.Write((byte)integrationTimeRegAs7263, writeVal);
                    RegisterTable.UpdateRegisterValueAndTable((byte)integrationTimeRegAs7263, writeVal, false);

                    break;
            }
        }

        /// <summary>
        /// Rebuilds the register grid for the current device and, for the AS7261N and AS7264N only,
        /// runs a fixed register sequence over I2C. The device selector is locked first, so
        /// currentDevice cannot change after the table is built.
        /// </summary>
        private void btnRichardTest_Click(object sender, EventArgs e)
        {
            byte devID = ReadMainDevID();

            cmbDeviceSelect.Enabled = false;

            // The table is cleared, regenerated and shown in that order, so the grid matches the
            // register set of currentDevice before any write.
            RegisterTable.ClearRegTable();
            RegisterTable.GenerateRegTable(currentDevice);
            RegisterTable.PopulateDataGrid();

            
            try
            {
                if ((currentDevice == DeviceNames.AS7261N) || (currentDevice == DeviceNames.AS7264N))
                {
                    myI2C.WriteSingleReg(devID, 0x70, 0x8A);
                    myI2C.WriteSingleReg(devID, 0x71, 0x02);
                    myI2C.WriteSingleReg(devID, 0xB0, 0x02);
                    myI2C.WriteSingleReg(devID, (byte)RegAddrs7261n.GAIN_IDRV, 0x03);
                    myI2C.WriteSingleReg(devID, (byte)RegAddrs7261n.ATIME, 0x01);
                    myI2C.WriteSingleReg(devID, 0xfa, 0x01);
                    myI2C.WriteSingleReg(devID, 0xf9, 0x04);
                    myI2C.WriteSingleReg(devID, 0x22, 0x0a);
                    myI2C.WriteSingleReg(devID, (byte)RegAddrs7261n.BANK, 0x80);
                    myI2C.WriteSingleReg(devID, (byte)RegAddrs7261n.INTR_CLEAR, 0x04);
                    myI2C.WriteSingleReg(devID, 0xfa, 0x03);
                    byte value;
                    // Polls INTR_CLEAR with no delay between reads. The loop ends only when the
                    // register reads exactly 0x04, or when a read throws, which lands in the catch
                    // below.
                    do
                    {
                        // busy wait for Conversion complete
                        myI2C.ReadSingleReg(devID, (byte)RegAddrs7261n.INTR_CLEAR, out value);
                    } while (value != 0x04);
                    myI2C.WriteSingleReg(devID, 0xfa, 0x83);
                    byte[] bArray;
                    // Each call reads two bytes starting at the given register into a new buffer
                    // assigned to bArray.
                    myI2C.ReadToBuffer(devID, 0xEE, out bArray, 2);
                    myI2C.ReadToBuffer(devID, 0xDE, out bArray, 2);
                    myI2C.ReadToBuffer(devID, 0xEC, out bArray, 2);
                    myI2C.WriteSingleReg(devID, 0xfa, 0x01);
                    myI2C.WriteSingleReg(devID, 0x73, 0x02);
                }

                // Reached for every device once the table is rebuilt. For devices other than the N
                // variants no register is written, but DeviceInitialized is still set.
                writeStatus("Device init successful");
                DeviceInitialized = true;
            }
            catch(Exception exc)
            {
                writeStatus("Device init failed: " + exc.Message);
            }
        }

        /// <summary>
        /// Starts a new log. It picks a CSV path and clears sensorDataSamples so the header becomes
        /// its first entry. It then stops the read timer and zeroes the counters so logging starts
        /// from sample 0. The columns and the conditions that add them must match createMeasValStr
        /// field by field, with ';' as the separator.
        /// </summary>
        private void btnOpenLogFile_Click(object sender, EventArgs e)
        {
            String sensorLogDataHeader = "";
            saveFileDialog1.Filter = "CSV Files|*.csv";
            saveFileDialog1.Title = "Select an output file";
            saveFileDialog1.FileName = "";
            // Cancelling the dialog changes nothing; the previous path, buffer and counters stay
            // as they were.
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string logFilepath = saveFileDialog1.FileName;
                txtLogFilePath.Text = logFilepath;

                // Clearing before the header is added leaves exactly one header at the top of the
                // buffer.
                sensorDataSamples.Clear();

                sensorLogDataHeader += "Sample num;";

                switch(currentDevice)
                {
                    // For the N devices the header has raw and basic columns, plus corrected
                    // columns with the expander, but no Cal_ columns.
                    case DeviceNames.AS7261N:
                        sensorLogDataHeader += "X;Y;Z;DK;NIR;CL;Basic_X;Basic_Y;Basic_Z;Basic_DK;Basic_NIR;Basic_CL;";
                        if(expanderIsAvailable)
                        {
                            sensorLogDataHeader += "Corr_X;Corr_Y;Corr_Z;Corr_DK;Corr_NIR;Corr_CL;";
                        }

                        btnSensorDataReadCont.Text = "Read Continuous";
                        txtSampleNumber.Text = "0";
                        break;
                    case DeviceNames.AS7264N:
                        sensorLogDataHeader += "X;Y;Z;B440;B490;NIR;Basic_X;Basic_Y;Basic_Z;Basic_B440;Basic_B490;Basic_NIR;";
                        if(expanderIsAvailable)
                        {
                            sensorLogDataHeader += "Corr_X;Corr_Y;Corr_Z;Corr_B440;Corr_B490;Corr_NIR;";
                        }
                        btnSensorDataReadCont.Text = "Read Continuous";
                        txtSampleNumber.Text = "0";
                        break;
                    case DeviceNames.AS7261:
                        sensorLogDataHeader += "X;Y;Z;NIR;DK;CL;Basic_X;Basic_Y;Basic_Z;Basic_NIR;Basic_DK;Basic_CL;";
                        if(expanderIsAvailable)
                        {
                            sensorLogDataHeader += "Corr_X;Corr_Y;Corr_Z;Corr_NIR;Corr_DK;Corr_CL;";
                        }
                        // The AS7261 header lists twelve Cal_ names. createMeasValStr fills this
                        // part of the row with _calValues and then the XYZ, xy, uv, u'v', lux, CCT
                        // and Duv groups, so their element counts together set how many fields a
                        // row has here.
                        sensorLogDataHeader += "Cal_X;Cal_Y;Cal_Z;Cal_x_1931;Cal_y_1931;Cal_u;Cal_v;Cal_u';Cal_v';Cal_LUX;Cal_CCT;Cal_Duv;";

                        if(expanderIsAvailable)
                        {
                            sensorLogDataHeader += "NTU;";
                        }
                        // The AS7261 resets btnAS7261ReadContinuous instead of
                        // btnSensorDataReadCont and leaves txtSampleNumber as it is.
                        btnAS7261ReadContinuous.Text = "Read Continuous";

                        break;
                    case DeviceNames.AS7262:
                        sensorLogDataHeader += "V;B;G;Y;O;R;Basic_V;Basic_B;Basic_G;Basic_Y;Basic_O;Basic_R;";
                        if(expanderIsAvailable)
                        {
                            sensorLogDataHeader += "Corr_V;Corr_B;Corr_G;Corr_Y;Corr_O;Corr_R;";
                        }
                        sensorLogDataHeader += "Cal_V;Cal_B;Cal_G;Cal_Y;Cal_O;Cal_R;";
                        btnSensorDataReadCont.Text = "Read Continuous";
                        txtSampleNumber.Text = "0";
                        break;
                    case DeviceNames.AS7263:
                        sensorLogDataHeader += "R;S;T;U;V;W;Basic_R;Basic_S;Basic_T;Basic_U;Basic_V;Basic_W;";
                        if(expanderIsAvailable)
                        {
                            sensorLogDataHeader += "Corr_R;Corr_S;Corr_T;Corr_U;Corr_V;Corr_W;";
                        }

                        sensorLogDataHeader += "Cal_R;Cal_S;Cal_T;Cal_U;Cal_V;Cal_W;";
                        btnSensorDataReadCont.Text = "Read Continuous";
                        txtSampleNumber.Text = "0";
                        break;
                }
                // These fixed trailing columns follow the order in which createMeasValStr appends
                // the timestamp and settings.
                sensorLogDataHeader += "Timestamp;TINT [ms];Gain;LED current [mA];Internal Temperature [Degree C]";

                if (expanderIsAvailable)
                {
                    sensorLogDataHeader += ";External Temperature [°C]";
                }
                sensorDataSamples.Add(sensorLogDataHeader);

                // Logging is switched on, but reading has to be started again: the timer and
                // continuous mode are turned off and both sample counters start from zero.
                logSamples = true;
                tmrSensorDataRead.Enabled = false;
                sensorSampleContinuousMode = false;
                numSensorSamplesTakenCont = 0;
                numSensorSamplesTaken = 0;
            }
        }
    }
}
