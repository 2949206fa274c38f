/*
 * Reads raw six-channel spectral counts from the connected sensor and drives single and timed
 * repeated reads from the form's controls. getRawMeasVal chooses a register layout by the value of
 * currentDevice, mirrors every byte it reads into RegisterTable, and uses the bank radio buttons
 * to decide which of the six slots are filled and which are zeroed. getAs726xnRawMeasVal wraps it
 * with ClearDataReady and measure, and in mode 2 runs two bank passes and merges them. The timer
 * handler stops itself, calls ReadSensorData, checks the optional sample limit, and restarts with
 * an interval scaled from the integration time.
 */
using System;
using System.Windows.Forms;


namespace AS726x_GUI
{
    partial class Form1
    {
 
        /// <summary>
        /// Fills a new six-element array so the caller always gets one, even on failure. Returns
        /// 0xFF when there is no FTDI link, 2 for an unsupported device, 1 if any step throws
        /// (slots already read keep their values and the rest stay 0), otherwise 0.
        /// </summary>
        private byte getRawMeasVal(out UInt16[] rawMeasVal)
        {
            byte result = 0;
            // The device address is fetched before the connection check.
            byte sensorAddr = ReadMainDevID();
            rawMeasVal = new UInt16[6];

            if (ftdiConnected == false)
            {
                return 0xFF;
            }

            try
            {
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        byte msb;
                        UInt16[] xyzn = new UInt16[4];

                        //Set register with data type info.
                        //3 -> int, 2 -> float, 1 -> byte, 0 -> actual values without calibration
                        // 128 -> Return raw without dark/light offset, without multiplier
                        myI2C.WriteSingleReg(sensorAddr, 0xFA, 0x83);
                        // Mirrors the 0x83 write into the register table so the GUI shows what was
                        // sent to the device.
                        RegisterTable.UpdateRegisterValueAndTable(0xFA, 0x83, false);

                        byte[] nyBytes = new byte[4];
                        // Reads four bytes at 0xDC and four at 0xEC, which yields the four 16-bit
                        // readings packed as low byte first.
                        myI2C.ReadToBuffer(sensorAddr, 0xDC, out nyBytes, 4);

                        byte[] zxBytes = new byte[4];
                        myI2C.ReadToBuffer(sensorAddr, 0xEC, out zxBytes, 4);
                        
                        // Copies each byte into the register table entry for its address so the
                        // table matches the bytes just read.
                        RegisterTable.UpdateRegisterValueAndTable(0xDC, nyBytes[0], false);
                        RegisterTable.UpdateRegisterValueAndTable(0xDD, nyBytes[1], false);
                        RegisterTable.UpdateRegisterValueAndTable(0xDE, nyBytes[2], false);
                        RegisterTable.UpdateRegisterValueAndTable(0xDF, nyBytes[3], false);
                        RegisterTable.UpdateRegisterValueAndTable(0xEC, zxBytes[0], false);
                        RegisterTable.UpdateRegisterValueAndTable(0xED, zxBytes[1], false);
                        RegisterTable.UpdateRegisterValueAndTable(0xEE, zxBytes[2], false);
                        RegisterTable.UpdateRegisterValueAndTable(0xEF, zxBytes[3], false);

                        // Low byte is at the lower address. For example, nyBytes {0x34, 0x12, ...}
                        // gives xyzn[3] = 0x1234 = 4660. The four values are taken from 0xDC/DD,
                        // 0xDE/DF, 0xEC/ED and 0xEE/EF into xyzn[3], [1], [2] and [0] in that
                        // order.
                        xyzn[3] = (UInt16)((nyBytes[1] << 8) + nyBytes[0]);
                        xyzn[1]= (UInt16)((nyBytes[3] << 8) + nyBytes[2]);
                        xyzn[2] = (UInt16)((zxBytes[1] << 8) + zxBytes[0]);
                        xyzn[0]= (UInt16)((zxBytes[3] << 8) + zxBytes[2]);

                        // With BANK1 selected, the readings go to slots 0, 1 and 2 and slot 3 is
                        // zero. With any other bank they go to slots 0, 1 and 3 and slot 2 is
                        // zero. getAs726xnRawMeasVal mode 2 depends on this split to merge two
                        // passes.
                        if (rbBANK1.Checked == true)
                        {
                            rawMeasVal[0] = xyzn[0];
                            rawMeasVal[1] = xyzn[1];
                            rawMeasVal[2] = xyzn[2];
                            rawMeasVal[3] = 0;
                            
                            // The fourth reading lands in slot 4 for AS7261N and slot 5 for
                            // AS7264N in this bank. The placement is swapped in the other branch.
                            if (currentDevice == DeviceNames.AS7261N)
                            {
                                rawMeasVal[4] = xyzn[3];
                                rawMeasVal[5] = 0;
                            }
                            else
                            {
                                rawMeasVal[4] = 0;
                                rawMeasVal[5] = xyzn[3];
                            }
                        }
                        else
                        {
                            rawMeasVal[0] = xyzn[0];
                            rawMeasVal[1] = xyzn[1];
                            rawMeasVal[2] = 0;
                            rawMeasVal[3] = xyzn[2];

                            if (currentDevice == DeviceNames.AS7261N)
                            {
                                rawMeasVal[4] = 0;
                                rawMeasVal[5] = xyzn[3];
                            }
                            else
                            {
                                rawMeasVal[4] = xyzn[3];
                                rawMeasVal[5] = 0;
                            }
                        }

                        break;
                    case DeviceNames.AS7261:
                        byte cData;
                        // Here the even address holds the high byte and the following odd address
                        // the low byte. For example, 0x08 = 0x01 and 0x09 = 0x02 give 0x0102 = 258
                        // in slot 0. The six pairs 0x08 to 0x13 fill slots 0 to 5 in order, with
                        // no bank dependence.
                        cData = virtualRegister.Read(0x08);
                        msb = virtualRegister.Read(0x09);
                        rawMeasVal[0] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x09, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x08, cData, false);

                        cData = virtualRegister.Read(0x0a);
                        msb = virtualRegister.Read(0x0b);
                        rawMeasVal[1] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x0b, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0a, cData, false);

                        cData = virtualRegister.Read(0x0c);
                        msb = virtualRegister.Read(0x0d);
                        rawMeasVal[2] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x0d, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0c, cData, false);

                        cData = virtualRegister.Read(0x0e);
                        msb = virtualRegister.Read(0x0f);
                        rawMeasVal[3] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x0f, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0e, cData, false);

                        cData = virtualRegister.Read(0x10);
                        msb = virtualRegister.Read(0x11);
                        rawMeasVal[4] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x11, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x10, cData, false);

                        cData = virtualRegister.Read(0x12);
                        msb = virtualRegister.Read(0x13);
                        rawMeasVal[5] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x13, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x12, cData, false);
                        break;
                    case DeviceNames.AS7262:
                        // For AS7262, BANK0 zeroes slots 4 and 5 and BANK1 zeroes slots 0 and 1,
                        // writing 0 into the matching table entries too. Slots 2 and 3 are always
                        // read. When neither radio button is checked, all six slots are read.
                        if (rbBANK0.Checked == true)
                        {
                            rawMeasVal[5] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x13, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, 0, false);
                        }
                        else
                        {
                            cData = virtualRegister.Read(0x12);
                            msb = virtualRegister.Read(0x13);
                            rawMeasVal[5] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x13, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, cData, false);
                        }

                        if (rbBANK0.Checked == true)
                        {
                            rawMeasVal[4] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x11, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, 0, false);
                        }
                        else
                        {
                            // The zero assignments are immediately overwritten by the reads below.
                            // They only reset the locals between pairs.
                            msb = 0;
                            cData = 0;
                            cData = virtualRegister.Read(0x10);
                            msb = virtualRegister.Read(0x11);
                            rawMeasVal[4] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x11, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, cData, false);
                        }

                        // Slot 3 (0x0E/0x0F) and slot 2 (0x0C/0x0D) are read regardless of bank
                        // for AS7262.
                        msb = 0;
                        cData = 0;
                        cData = virtualRegister.Read(0x0E);
                        msb = virtualRegister.Read(0x0F);
                        rawMeasVal[3] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x0F, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0E, cData, false);

                        msb = 0;
                        cData = 0;
                        cData = virtualRegister.Read(0x0C);
                        msb = virtualRegister.Read(0x0D);
                        rawMeasVal[2] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x0D, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0C, cData, false);

                        if (rbBANK1.Checked == true)
                        {
                            rawMeasVal[1] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, 0, false);
                        }
                        else
                        {
                            msb = 0;
                            cData = 0;
                            cData = virtualRegister.Read(0x0A);
                            msb = virtualRegister.Read(0x0B);
                            rawMeasVal[1] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, cData, false);
                        }
                        if (rbBANK1.Checked == true)
                        {
                            rawMeasVal[0] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x09, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, 0, false);
                        }
                        else
                        {
                            msb = 0;
                            cData = 0;
                            cData = virtualRegister.Read(0x08);
                            msb = virtualRegister.Read(0x09);
                            rawMeasVal[0] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x09, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, cData, false);
                        }
                        break;
                    case DeviceNames.AS7263:
                        // For AS7263, BANK0 zeroes slots 0 and 5 and BANK1 zeroes slots 1 and 4.
                        // Slots 2 and 3 are always read, and with neither radio button checked all
                        // six are.
                        if (rbBANK0.Checked == true)
                        {
                            rawMeasVal[0] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x09, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, 0, false);
                        }
                        else
                        {
                            msb = 0;
                            cData = 0;
                            cData = virtualRegister.Read(0x08);
                            msb = virtualRegister.Read(0x09);
                            rawMeasVal[0] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x09, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, cData, false);
                        }

                        if (rbBANK1.Checked == true)
                        {
                            rawMeasVal[1] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, 0, false);
                        }
                        else
                        {
                            msb = 0;
                            cData = 0;
                            cData = virtualRegister.Read(0x0A);
                            msb = virtualRegister.Read(0x0B);
                            rawMeasVal[1] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, cData, false);
                        }

                        // Slots 2 and 3 are read unconditionally for AS7263, as for AS7262.
                        msb = 0;
                        cData = 0;
                        cData = virtualRegister.Read(0x0C);
                        msb = virtualRegister.Read(0x0D);
                        rawMeasVal[2] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x0D, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0C, cData, false);

                        msb = 0;
                        cData = 0;
                        cData = virtualRegister.Read(0x0E);
                        msb = virtualRegister.Read(0x0F);
                        rawMeasVal[3] = (UInt16)((cData << 8) + msb);
                        RegisterTable.UpdateRegisterValueAndTable(0x0F, msb, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0E, cData, false);

                        if (rbBANK1.Checked == true)
                        {
                            rawMeasVal[4] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x11, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, 0, false);
                        }
                        else
                        {
                            msb = 0;
                            cData = 0;
                            cData = virtualRegister.Read(0x10);
                            msb = virtualRegister.Read(0x11);
                            rawMeasVal[4] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x11, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, cData, false);
                        }

                        if (rbBANK0.Checked == true)
                        {
                            rawMeasVal[5] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x13, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, 0, false);
                        }
                        else
                        {
                            msb = 0;
                            cData = 0;
                            cData = virtualRegister.Read(0x12);
                            msb = virtualRegister.Read(0x13);
                            rawMeasVal[5] = (UInt16)((cData << 8) + msb);
                            RegisterTable.UpdateRegisterValueAndTable(0x13, msb, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, cData, false);
                        }
                        break;
                    default:
                        // Unsupported devices leave all six slots at 0 and report 2.
                        result += 2;
                        break;
                }
            }
            catch
            {
                // Any exception from the bus or the register table ends the read with code 1
                // instead of propagating.
                result += 1;
            }

            return result;
        }

        /// <summary>
        /// Performs a full measurement and raw read. Mode 0 or 1 takes one pass in the bank already
        /// selected (both behave the same). Mode 2 takes a BANK0 pass then a BANK1 pass and merges
        /// them. Returns 0xFF with no link, 2 or 1 from a failed measure, 4 from a failed raw read,
        /// else 0. Any other mode value skips every block and returns 0 with an all-zero array.
        /// </summary>
        private byte getAs726xnRawMeasVal(DeviceNames device, byte mode, out UInt16[] rawMeasVal)
        {
            byte result = 0;
            byte m = 0;
            UInt16[] bankRawMeasVal = new UInt16[6];
            rawMeasVal = new UInt16[6];

            if (ftdiConnected == false)
            {
                return 0xFF;
            }

            if (mode == 2)
            {
                // Selecting BANK0 before the first pass makes getRawMeasVal use the not-BANK1 slot
                // layout (slots 0, 1, 3 plus 5 for AS7261N or 4 for AS7264N).
                this.rbBANK0.Checked = true;
            }

                if (mode == 0 || mode == 2)
                {
                    //Clear INT_DRDY flag first
                    ClearDataReady();

                    //Start measurements
                    m = measure(false);
                    // A measure result of 2 is passed on as 2, and any other nonzero result
                    // becomes 1, so callers can tell the two failures apart.
                    if (m == 2)
                        return 2;
                    else if (m > 0)
                        return 1;

                    //get Raw values
                    m = getRawMeasVal(out bankRawMeasVal);
                    // Raw-read failures are all reported as 4, hiding whether getRawMeasVal
                    // returned 1, 2 or 0xFF.
                    if (m > 0)
                        return 4;
                }

                if (mode == 2)
                {
                    // Keeping this reference is sufficient because the next getRawMeasVal call
                    // assigns a fresh array to bankRawMeasVal, leaving this one untouched.
                    rawMeasVal = bankRawMeasVal;
                    // Switching to BANK1 makes the second pass fill slot 2 and, for AS7261N, slot
                    // 4 (for AS7264N, slot 5).
                    rbBANK1.Checked = true;
                }

                if (mode == 1 || mode == 2)
                {
                    // The data-ready flag is cleared again so the second measurement is not taken
                    // as already complete.
                    ClearDataReady();
                    m = measure(false);
                    if (m == 2)
                        return 2;
                    else if (m > 0)
                        return 1;

                    m = getRawMeasVal(out bankRawMeasVal);
                    if (m > 0)
                        return 4;
                }

                if (mode == 0 || mode == 1)
                {
                    // Single-bank modes return the pass unchanged, with the bank's unused slots
                    // left at 0.
                    rawMeasVal = bankRawMeasVal;
                }
                else if (mode == 2)
                {
                    // Merges the second pass into the first. For AS7261N, the BANK0 pass supplies
                    // slots 0, 1, 3 and 5 and the BANK1 pass supplies 2 and 4, so all six are
                    // filled. For AS7264N, slot 4 from BANK0 and slot 5 from BANK1 fill the gap
                    // the same way.
                    rawMeasVal[2] = bankRawMeasVal[2];
                    if (device == DeviceNames.AS7261N)
                        rawMeasVal[4] = bankRawMeasVal[4];
                    else if (device == DeviceNames.AS7264N)
                        rawMeasVal[5] = bankRawMeasVal[5];
                    // Leaves the GUI showing BANK2 after the merged two-bank read.
                    rbBANK2.Checked = true;
                }
            
            return result;
        }


        //control events
        private void cmbALSGain_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The device gain is written only once widget setup is done, but the sensor's gain
            // fields follow the combo box in both cases so they match the UI.
            if (initializingWidgets == false) SetGain(cmbALSGain.SelectedIndex);
            sensor.GainLevel = cmbALSGain.SelectedIndex;
            sensor.GainStr = cmbALSGain.SelectedItem.ToString();
        }

        private void btnAS7261ReadOnce_Click(object sender, EventArgs e)
        {
            if (ftdiConnected)
            {
                // Does nothing without an FTDI connection, so no read is attempted on a closed
                // link.
                ReadSensorData();
            }
        }
        /// <summary>
        /// Toggles continuous sampling. Both directions reset the sample counter, and stopping
        /// clears measIsRunning so a tick already queued returns without reading.
        /// </summary>
        private void btnAS7261ReadContinuous_Click(object sender, EventArgs e)
        {
            if (ftdiConnected == false) 
                return;

            if (this.tmrSensorDataRead.Enabled == true)
            {
                this.tmrSensorDataRead.Enabled = false;
                this.btnAS7261ReadContinuous.Text = "Read Continuous";
                this.sensorSampleContinuousMode = false;
                this.numSensorSamplesTakenCont = 0;
                this.measIsRunning = false;
            }
            else
            {
                this.tmrSensorDataRead.Enabled = true;
                this.btnAS7261ReadContinuous.Text = "Pause";
                this.sensorSampleContinuousMode = true;
                this.numSensorSamplesTakenCont = 0;
                this.measIsRunning = true;
            }
        }
        /// <summary>
        /// Same single read as the AS7261 button, for the general sensor panel.
        /// </summary>
        private void btnSensorDataReadOnce_Click(object sender, EventArgs e)
        {
            if (ftdiConnected)
            {
                ReadSensorData();
            }
        }

        /// <summary>
        /// The timer is stopped first so a slow ReadSensorData cannot overlap the next tick. It is
        /// restarted only at the end, so every early return leaves sampling stopped.
        /// </summary>
        private void tmrSensorDataRead_Tick(object sender, EventArgs e)
        {
            tmrSensorDataRead.Stop();
            // When measIsRunning was cleared by the pause button, the tick exits before reading.
            if (measIsRunning == false)
                return;

            ReadSensorData();

            if (currentDevice == DeviceNames.AS7261)
            {
                // AS7261 uses its own stop checkbox and count box, and all other devices use the
                // general ones. An unparsable count is rewritten as 1 and used as 1.
                if(this.chkAS7261ContSampleStop.Checked == true)
                {
                    int tmpVal;
                    if (int.TryParse(this.txtAS7261ContSampleStopVal.Text, out tmpVal) == false)
                    {
                        this.txtAS7261ContSampleStopVal.Text = "1";
                        tmpVal = 1;
                    }

                    // Stops once the sample counter reaches the limit. For example, with a limit
                    // of 5 the tick that sees a count of 5 or more disables the timer and restores
                    // the button text. measIsRunning is not changed here.
                    if (this.numSensorSamplesTakenCont >= tmpVal)
                    {
                        this.tmrSensorDataRead.Enabled = false;
                        this.btnAS7261ReadContinuous.Text = "Read Continuous";
                        this.sensorSampleContinuousMode = false;
                        return;
                    }
                }
            }
            else if(chkContSampleStop.Checked == true)
            {
                int tmpVal;
                if (int.TryParse(this.txtContSampleStopVal.Text, out tmpVal) == false)
                {
                    this.txtContSampleStopVal.Text = "1";
                    tmpVal = 1;
                }

                if (this.numSensorSamplesTakenCont >= tmpVal)
                {
                    this.tmrSensorDataRead.Enabled = false;
                    // Restores the general panel's continuous button rather than the AS7261 one.
                    this.btnSensorDataReadCont.Text = "Read Continuous";
                    this.sensorSampleContinuousMode = false;
                    return;
                }
            }

            // The next tick waits longer than the integration time: 1.2 times for BANK0 or BANK1
            // and 2.2 times otherwise. For example, nudIntTime = 100 gives 120 ms or 220 ms, and
            // the cast truncates fractions, so 101 gives 121 ms.
            if (rbBANK0.Checked == true || rbBANK1.Checked == true)
            {
                this.tmrSensorDataRead.Interval = (int)((double)nudIntTime.Value * 1.2);
            }
            else
            {
                this.tmrSensorDataRead.Interval = (int)((double)nudIntTime.Value * 2.2);
            }

            // Restarting here applies the new interval from this tick onward.
            tmrSensorDataRead.Start();
        }
    }
}
