/*
 * Takes one measurement from the connected spectral sensor, shows it on the form and stores it in
 * the sensor's history. After checks on the connection and device ID, it refreshes the temperature
 * readings and optionally runs the optimised-settings search. It may switch a user LED on, then
 * branches on currentDevice. The AS7261N/AS7264N branch gets four or six raw values from one
 * helper call. The AS7261, AS7262 and AS7263 branches wait for data ready, then read 16-bit raw
 * counts and 32-bit calibrated values from numbered registers, mirroring each byte into
 * RegisterTable. The shared tail derives basic and corrected values, NTU, saturation flags, sample
 * counters and a log line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using FTD2XX_NET;

namespace AS726x_GUI
{
    ///
    /// This is the main form
    /// 
    public partial class Form1 : Form
    {
        #region EventHandler

        /// 
        /// The method is called by TimerSensorDataReceiption. 
        /// It reads the measurement result from the registers and calculates the basic and the corrected 
        /// values with the calibration values for the manual and the event trigger mode (single shot mode). 
        /// In manual mode and in case that detection of optimized settings is activated, the measurement will be triggered. 
        /// Error messages of registers are handled.
        /// 
        private void ReadSensorData()
        {
            // Nothing below can reach the device without the FTDI link, so the method returns at
            // once and nothing is stored, counted or logged for this pass.
            if (!ftdiConnected)
            {
                return;
            }

            // This runs before the switch below, so a device change found here already decides
            // which branch this same pass uses.
            ReadMainDevID(); // Read device ID from EEPROM on main board and update current device if new ID is discovered.

            // Six slots, one per channel, shared by the AS7261, AS7262 and AS7263 branches. A
            // branch writes 0 into the slots of channels the chosen bank does not deliver. The
            // array is then handed to _tempCurrMeasVal._rawValues by reference, so the later
            // chromaticity, saturation and logging steps see exactly these numbers.
            ushort[] rawVal = new ushort[6];
            byte regVal;
            byte regLSB = 0;      // LSB of the high and low content of the integrated values
            floatStruct fData;    // extracted float data
            byte calByte3 = 0;    // bits 7..0 of a calibrated value, at its highest register
            byte calByte2 = 0;    // bits 15..8 of a calibrated value
            byte calByte1 = 0;    // bits 23..16 of a calibrated value
            byte calByte0 = 0;    // bits 31..24 of a calibrated value, at its lowest register
            // The measurement is assembled here piece by piece. It is published to
            // sensor.CurrentMeasVal and CurrentMeasValList only near the end of the try block. Any
            // early return or exception therefore leaves the previously stored measurement in
            // place.
            AS726x_iSPI_GUI.CurrentMeasVal _tempCurrMeasVal = new AS726x_iSPI_GUI.CurrentMeasVal();

            // Times the data-ready polling loops of the AS7261, AS7262 and AS7263 branches. It is
            // started just before each loop and compared with a timeout derived from
            // sensor.IntTime.
            Stopwatch stopWatch = new Stopwatch();
            Stopwatch debugStopWatch = new Stopwatch();
            // Loop flags for the data-ready wait: dataRdy ends the loop on success, and noDrdy
            // ends it once the timeout has passed. Only noDrdy leads to the error path.
            bool dataRdy = false;
            bool noDrdy = false;

            debugStopWatch.Start();
            // Invoke runs the delegate on the thread that owns the form and blocks until it
            // returns. Both temperature refreshes are therefore complete before any register is
            // read below. The external sensor is refreshed only when the expander exists, which
            // matches the later choice between sensor.ExtTemp and sensor.IntTemp.
            this.Invoke((MethodInvoker)(() =>
                {
                    btnTempSensorRefresh_Click(null, null);
                    debugStopWatch.Restart();

                    if (expanderIsAvailable)
                    {
                        btnExtTempSensorRefresh_Click(null, null);
                        debugStopWatch.Restart();
                    }
                }
            ));

            //-----------------------

            if (enableDetOptSettings)
            {
                // If not one channel is selected, the search would have nothing to work on. All
                // six channel check boxes are ticked instead, which presumably fills
                // channelSelection through their change handlers before detectOptimizedSettings
                // receives it.
                if (channelSelection.Max() == 0)
                {
                    cbxCh1.Checked = true;
                    cbxCh2.Checked = true;
                    cbxCh3.Checked = true;
                    cbxCh4.Checked = true;
                    cbxCh5.Checked = true;
                    cbxCh6.Checked = true;
                }

                // A positive result stops this pass before any measurement. The timer ends up
                // enabled again, the continuous-read button handler is invoked, and the method
                // returns without touching the stored values or counters.
                if (detectOptimizedSettings(sensor, channelSelection) > 0)
                {
                    tmrSensorDataRead.Stop();
                    tmrSensorDataRead.Enabled = true;

                    // Pause measurement thread
                    btnAS7261ReadContinuous_Click(null, null);

                    return;
                }

                // Runs only when the search returned 0, just before the regular measurement
                // starts.
                ClearDataReady();
            }

            //-----------------------
            // Turn LEDs on if userLED is active and LED control is available.

            bool userLEDon = false; // Indicate that user LED was switched on in this routine.

            // Any of the four LED radio buttons counts as a request for the user LED. It is
            // switched on here only if the expander provides LED control and the LED is still off.
            // An LED the user already switched on stays under the user's control and is not turned
            // off at the end.
            if (rbLed1.Checked || rbLedVis90.Checked || rbLed2.Checked || rbLedNir90.Checked)
            {
                if (expanderIsAvailable && !chkLED_on.Checked)
                {
                    chkLED_on.Checked = true;
                    // This flag records that this routine switched the LED on. It later triggers
                    // ClearDataReady in the AS7261 branch and the switch-off after the
                    // measurement.
                    userLEDon = true;
                    // Blocks this thread for 50 ms after the LED check box changes, before any
                    // data-ready polling or register access starts.
                    Thread.Sleep(50);

                    debugStopWatch.Restart();
                }
            }

            // Covers every device access and GUI update from here on. Any exception jumps to the
            // catch block, which skips the publishing, saturation and counter steps for this pass.
            try
            {
                // currentDevice may just have been changed by ReadMainDevID. An unrecognised value
                // takes the default branch and reads no registers at all.
                switch (currentDevice)
                {
                    case DeviceNames.AS7261N:
                    case DeviceNames.AS7264N:
                        // The out parameter below replaces this array, so its length of four is
                        // not what the code later indexes. The bank displays read up to index 5 of
                        // whatever getAs726xnRawMeasVal delivers.
                        ushort[] singleMeasValues = new ushort[4];

                        _tempCurrMeasVal._rawValues = new ushort[6];

                        // BANK0 maps to 0 and BANK1 maps to 1. Every other radio state, BANK2 or
                        // BANK3 alike, falls through to 2, which the display code below treats as
                        // all six channels.
                        byte bank;
                        if (rbBANK0.Checked)
                            bank = 0;
                        else if (rbBANK1.Checked)
                            bank = 1;
                        else
                            bank = 2;

                        // Check that data is ready and read value
                        byte dataAvailable = getAs726xnRawMeasVal(currentDevice, bank, out singleMeasValues);

                        // A non-zero return means no usable data. Codes 2, 1 and 4 each get their
                        // own message. Any other non-zero code still ends the pass, but silently.
                        // In every case the timer is left enabled and the method returns before
                        // anything is published.
                        if (dataAvailable > 0)
                        {
                            if (dataAvailable == 2)
                                MessageBox.Show("An error occured during measurement.\nTimeout while reading data ready bit.\nData ready bit was not set.", "Measurement error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            else if (dataAvailable == 1)
                                MessageBox.Show("An error occured during measurement.", "Measurement error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            else if (dataAvailable == 4)
                                MessageBox.Show("An error occured during reading measurement values.", "Measurement error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                            // Stop followed by setting Enabled to true leaves the read timer
                            // running after this error path. Every error exit in this method uses
                            // the same pair.
                            tmrSensorDataRead.Stop();
                            tmrSensorDataRead.Enabled = true;

                            // Pause measurement thread
                            if (btnSensorDataReadCont.Text.Contains("Pause"))
                            {
                                btnAS7261ReadContinuous_Click(null, null);
                            }

                            return;
                        }

                        // Bank 2 delivers all six channels. Banks 1 and 0 each leave some text
                        // boxes empty, and which boxes those are depends on whether the device is
                        // an AS7261N or an AS7264N.
                        if (bank == 2)
                        {
                            txtSensorData1.Text = singleMeasValues[0].ToString();
                            txtSensorData2.Text = singleMeasValues[1].ToString();
                            txtSensorData3.Text = singleMeasValues[2].ToString();
                            txtSensorData4.Text = singleMeasValues[3].ToString();
                            txtSensorData5.Text = singleMeasValues[4].ToString();
                            txtSensorData6.Text = singleMeasValues[5].ToString();
                        }
                        else if (bank == 1)
                        {
                            // In bank 1, channels 1 to 3 are shown. The AS7261N shows channel 5
                            // and the AS7264N shows channel 6, while the other of those two and
                            // channel 4 are blanked.
                            txtSensorData1.Text = singleMeasValues[0].ToString();
                            txtSensorData2.Text = singleMeasValues[1].ToString();
                            txtSensorData3.Text = singleMeasValues[2].ToString();
                            txtSensorData4.Text = "";

                            if (currentDevice == DeviceNames.AS7261N)
                            {
                                txtSensorData5.Text = singleMeasValues[4].ToString();
                                txtSensorData6.Text = "";
                            }
                            else
                            {
                                txtSensorData5.Text = "";
                                txtSensorData6.Text = singleMeasValues[5].ToString();
                            }
                        }
                        else if (bank == 0)
                        {
                            // Bank 0 is the mirror image of bank 1: channels 1, 2 and 4 are shown.
                            // The AS7261N shows channel 6 and the AS7264N shows channel 5, and
                            // channel 3 is blanked.
                            txtSensorData1.Text = singleMeasValues[0].ToString();
                            txtSensorData2.Text = singleMeasValues[1].ToString();
                            txtSensorData3.Text = "";
                            txtSensorData4.Text = singleMeasValues[3].ToString();

                            if (currentDevice == DeviceNames.AS7261N)
                            {
                                txtSensorData6.Text = singleMeasValues[5].ToString();
                                txtSensorData5.Text = "";
                            }
                            else
                            {
                                txtSensorData6.Text = "";
                                txtSensorData5.Text = singleMeasValues[4].ToString();
                            }
                        }

                        // The values come from the helper unchanged; no calibrated registers are
                        // read for these two devices. The shared tail works from these raw values
                        // alone.
                        _tempCurrMeasVal._rawValues = singleMeasValues;
                       
                       break;

                    case DeviceNames.AS7261:
                        // Two severity levels for the calibration status label. calDataError is
                        // set when any enabled calibrated value reaches AS7261_CALIB_OUT_OF_RANGE.
                        // calDataWarning is set when the device's xy differs too much from the
                        // value computed from raw counts. The two differences are kept in outer
                        // variables so the label text can show them.
                        bool calDataError = false;
                        bool calDataWarning = false;
                        float xCalDiff = 0;
                        float yCalDiff = 0;

                        // In one-shot mode, IsDataReady is called once and its result discarded
                        // before Set1Shot starts the conversion. The polling loop then waits for
                        // that conversion.
                        if (rbBANK3.Checked) //oneShot
                        {
                            IsDataReady();
                            Set1Shot();
                        }

                        stopWatch.Start();

                        // ClearDataReady runs only when the LED was switched on in this pass. It
                        // runs just before polling starts.
                        if (userLEDon)
                        {
                            ClearDataReady();
                            debugStopWatch.Restart();
                        }

                        // This is a tight busy-wait with no delay: it calls IsDataReady repeatedly
                        // until the flag is seen or the timeout passes. The AS7261 allows twice
                        // the integration time plus one second. For example, sensor.IntTime = 140
                        // gives a limit of 140 × 2 + 1000 = 1280 ms on the stopwatch.
                        do
                        {
                            dataRdy = IsDataReady();

                            if (stopWatch.ElapsedMilliseconds > sensor.IntTime * 2f + 1000f)
                            {
                                noDrdy = true;
                            }
                        } while (!dataRdy && !noDrdy);
                        
                        debugStopWatch.Restart();

                        stopWatch.Stop();

                        // On a timeout no registers are read. The user is warned, the timer stays
                        // enabled and btnAS7261ReadContinuous_Click is invoked before returning,
                        // so nothing from this pass is stored.
                        if (noDrdy)
                        {
                            MessageBox.Show("An error occured during measurement.\nTimeout while reading data ready bit.\nData ready bit was not set.", "Measurement error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                            tmrSensorDataRead.Stop();
                            tmrSensorDataRead.Enabled = true;

                            btnAS7261ReadContinuous_Click(null, null);

                            return;
                        }

                        //Read the raw val for Chn1
                        regVal = virtualRegister.Read(0x08);
                        regLSB = virtualRegister.Read(0x09);
                        // The high byte from the even register is shifted up by eight and added to
                        // the low byte from the odd one. For example, regVal 0x12 and regLSB 0x34
                        // give 0x1234 = 4660. All raw channel reads in this method use the same
                        // pattern.
                        rawVal[0] = (UInt16)((regVal << 8) + regLSB);
                        // Each byte read is also written into the register table so the register
                        // view matches what was just read. The low byte is written before the high
                        // byte, the reverse of the read order.
                        RegisterTable.UpdateRegisterValueAndTable(0x09, regLSB, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x08, regVal, false);
                        tbCh1.Text = rawVal[0].ToString();

                        // Read the raw val for Chn2
                        regVal = virtualRegister.Read(0x0A);
                        regLSB = virtualRegister.Read(0x0B);
                        rawVal[1] = (UInt16)((regVal << 8) + regLSB);
                        RegisterTable.UpdateRegisterValueAndTable(0x0B, regLSB, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0A, regVal, false);
                        tbCh2.Text = rawVal[1].ToString();

                        // The bank radio buttons swap meaning at firmware major version 11. With
                        // version 11 or later, BANK0 omits channels 3 and 4. Before 11, BANK1
                        // omits them. In those cases they are set to 0, their register-table
                        // entries are cleared and their boxes blanked instead of being read.
                        if ((sensor.FwMajor >= 11 && rbBANK0.Checked) || (sensor.FwMajor < 11 && rbBANK1.Checked))
                        {
                            rawVal[2] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x0D, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0C, 0, false);
                            tbCh3.Text = "";

                            rawVal[3] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x0F, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0E, 0, false);
                            tbCh4.Text = "";
                        }
                        else
                        {
                            regVal = virtualRegister.Read(0x0C);
                            regLSB = virtualRegister.Read(0x0D);
                            rawVal[2] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x0D, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0C, regVal, false);
                            tbCh3.Text = rawVal[2].ToString();

                            // Read the raw val for Chn4
                            regVal = virtualRegister.Read(0x0E);
                            regLSB = virtualRegister.Read(0x0F);
                            rawVal[3] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x0F, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0E, regVal, false);
                            tbCh4.Text = rawVal[3].ToString();
                        }

                        // This is the mirror rule for channels 5 and 6: they are omitted in BANK1
                        // from version 11 on, and in BANK0 before version 11. Exactly one of the
                        // two channel pairs is omitted in BANK0 and BANK1. In BANK2 or BANK3 all
                        // six channels are read.
                        if ((sensor.FwMajor >= 11 && rbBANK1.Checked) || (sensor.FwMajor < 11 && rbBANK0.Checked))
                        {
                            rawVal[4] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x11, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, 0, false);
                            tbCh5.Text = "";

                            rawVal[5] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x13, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, 0, false);
                            tbCh6.Text = "";
                        }
                        else
                        {
                            regVal = virtualRegister.Read(0x10);
                            regLSB = virtualRegister.Read(0x11);
                            rawVal[4] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x11, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, regVal, false);
                            tbCh5.Text = rawVal[4].ToString();

                            // Read the raw val for Chn6
                            regVal = virtualRegister.Read(0x12);
                            regLSB = virtualRegister.Read(0x13);
                            rawVal[5] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x13, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, regVal, false);
                            tbCh6.Text = rawVal[5].ToString();
                        }

                        // rawVal is shared by reference here, so the chromaticity code below reads
                        // the same six numbers, including any 0 written for an omitted channel.
                        _tempCurrMeasVal._rawValues = rawVal;

                        // All seven result arrays are allocated whether or not their check boxes
                        // are ticked. A disabled quantity therefore stays 0 in the stored
                        // measurement rather than null.
                        _tempCurrMeasVal._cal_XYZ = new float[3];
                        _tempCurrMeasVal._cal_xy1931 = new float[2];
                        _tempCurrMeasVal._cal_uvpri = new float[2];
                        _tempCurrMeasVal._cal_uv = new float[2];
                        _tempCurrMeasVal._cal_LUX = new float[1];
                        _tempCurrMeasVal._cal_DUV = new float[1];
                        _tempCurrMeasVal._cal_CCT = new float[1];

                        debugStopWatch.Restart();

                        // Read the values for X
                        if (chkCalXYZ.Checked)
                        {
                            // X, Y and Z each occupy four consecutive registers: 0x14–0x17,
                            // 0x18–0x1B and 0x1C–0x1F. The lowest register is loaded into calByte0
                            // and assigned to fData.b0. The displayed and stored number is then
                            // taken from fData.f.
                            calByte0 = virtualRegister.Read(0x14);
                            calByte1 = virtualRegister.Read(0x15);
                            calByte2 = virtualRegister.Read(0x16);
                            calByte3 = virtualRegister.Read(0x17);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x17, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x16, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x15, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x14, calByte0, false);
                            // A value at or above AS7261_CALIB_OUT_OF_RANGE is shown as "n.n." and
                            // raises calDataError. The same test and marker are used for every
                            // calibrated AS7261 quantity below.
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbCalX.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbCalX.Text = fData.f.ToString("F1"); // Format: 12.3
                            }
                            // The number is stored even when it was flagged out of range. Only the
                            // text box hides it, so the log and charts still receive the raw
                            // float.
                            _tempCurrMeasVal._cal_XYZ[0] = fData.f;

                            // Read the values for Y
                            calByte0 = virtualRegister.Read(0x18);
                            calByte1 = virtualRegister.Read(0x19);
                            calByte2 = virtualRegister.Read(0x1A);
                            calByte3 = virtualRegister.Read(0x1B);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x1B, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x1A, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x19, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x18, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbCalY.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbCalY.Text = fData.f.ToString("F1");
                            }
                            _tempCurrMeasVal._cal_XYZ[1] = fData.f;

                            // Read the values for Z
                            calByte0 = virtualRegister.Read(0x1C);
                            calByte1 = virtualRegister.Read(0x1D);
                            calByte2 = virtualRegister.Read(0x1E);
                            calByte3 = virtualRegister.Read(0x1F);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x1F, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x1E, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x1D, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x1C, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbCalZ.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbCalZ.Text = fData.f.ToString("F1");
                            }
                            _tempCurrMeasVal._cal_XYZ[2] = fData.f;

                            debugStopWatch.Restart();
                        }

                        // Read the values for 1931 x and y
                        if (chk1931x.Checked)
                        {
                            // The first three raw counts are normalised into x and y, used only to
                            // check the device's own xy values. For example, raw values 100, 200
                            // and 300 give x = 100/600 ≈ 0.1667 and y = 200/600 ≈ 0.3333. With all
                            // three counts at 0, the float division yields NaN.
                            float x = (float)_tempCurrMeasVal._rawValues[0] / (_tempCurrMeasVal._rawValues[0] + _tempCurrMeasVal._rawValues[1] + _tempCurrMeasVal._rawValues[2]);
                            float y = (float)_tempCurrMeasVal._rawValues[1] / (_tempCurrMeasVal._rawValues[0] + _tempCurrMeasVal._rawValues[1] + _tempCurrMeasVal._rawValues[2]);

                            // Registers 0x20–0x23 hold the device's CIE 1931 x, and 0x24–0x27 hold
                            // its y, each shown with three decimals (F3).
                            calByte0 = virtualRegister.Read(0x20);
                            calByte1 = virtualRegister.Read(0x21);
                            calByte2 = virtualRegister.Read(0x22);
                            calByte3 = virtualRegister.Read(0x23);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x23, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x22, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x21, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x20, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tb1931x.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tb1931x.Text = fData.f.ToString("F3");
                            }
                            _tempCurrMeasVal._cal_xy1931[0] = fData.f;

                            calByte0 = virtualRegister.Read(0x24);
                            calByte1 = virtualRegister.Read(0x25);
                            calByte2 = virtualRegister.Read(0x26);
                            calByte3 = virtualRegister.Read(0x27);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x27, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x26, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x25, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x24, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tb1931y.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tb1931y.Text = fData.f.ToString("F3");
                            }
                            _tempCurrMeasVal._cal_xy1931[1] = fData.f;

                            // The absolute difference between the raw-count estimate and the
                            // device value is taken per coordinate. For example, 0.3333 against
                            // 0.3100 gives 0.0233. If either difference exceeds
                            // AS7261_XY_MAX_DIFF, calDataWarning is set. A NaN difference compares
                            // false, so it never raises the warning.
                            xCalDiff = Math.Abs(x - _tempCurrMeasVal._cal_xy1931[0]);
                            yCalDiff = Math.Abs(y - _tempCurrMeasVal._cal_xy1931[1]);

                            if (xCalDiff > AS7261_XY_MAX_DIFF || yCalDiff > AS7261_XY_MAX_DIFF)
                            {
                                calDataWarning = true;
                            }

                            debugStopWatch.Restart();
                        }

                        // Read the values for 1976 u' and v'
                        if (chk1976upvp.Checked)
                        {
                            // u′ comes from 0x28–0x2B and v′ from 0x2C–0x2F, in the same four-byte
                            // layout and with the same out-of-range test as above.
                            calByte0 = virtualRegister.Read(0x28);
                            calByte1 = virtualRegister.Read(0x29);
                            calByte2 = virtualRegister.Read(0x2A);
                            calByte3 = virtualRegister.Read(0x2B);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x2B, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x2A, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x29, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x28, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbup.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbup.Text = fData.f.ToString("F3");
                            }
                            _tempCurrMeasVal._cal_uvpri[0] = fData.f;

                            calByte0 = virtualRegister.Read(0x2C);
                            calByte1 = virtualRegister.Read(0x2D);
                            calByte2 = virtualRegister.Read(0x2E);
                            calByte3 = virtualRegister.Read(0x2F);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x2F, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x2E, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x2D, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x2C, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbvp.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbvp.Text = fData.f.ToString("F3");
                            }
                            _tempCurrMeasVal._cal_uvpri[1] = fData.f;

                            debugStopWatch.Restart();
                        }

                        // Read the values for Lux and CCT
                        if (chkCalLuxCCT.Checked)
                        {
                            // The lux and CCT layout depends on firmware. Before major version 11,
                            // each value is a four-byte float at 0x3C–0x3F and 0x40–0x43. From 11
                            // on, each is a 16-bit integer at 0x3C/0x3D and 0x3E/0x3F.
                            if (sensor.FwMajor < 11)
                            {
                                calByte0 = virtualRegister.Read(0x3C);
                                calByte1 = virtualRegister.Read(0x3D);
                                calByte2 = virtualRegister.Read(0x3E);
                                calByte3 = virtualRegister.Read(0x3F);

                                fData.f = 0.0f;             // Prepare the float for the extraction
                                fData.b0 = calByte0;
                                fData.b1 = calByte1;
                                fData.b2 = calByte2;
                                fData.b3 = calByte3;
                                RegisterTable.UpdateRegisterValueAndTable(0x3F, calByte3, false);
                                RegisterTable.UpdateRegisterValueAndTable(0x3E, calByte2, false);
                                RegisterTable.UpdateRegisterValueAndTable(0x3D, calByte1, false);
                                RegisterTable.UpdateRegisterValueAndTable(0x3C, calByte0, false);
                                if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                                {
                                    tbCalLux.Text = "n.n.";
                                    calDataError = true;
                                }
                                else
                                {
                                    // Lux and CCT are shown without decimals (F0), so 512.7 is
                                    // displayed as 513.
                                    tbCalLux.Text = fData.f.ToString("F0");
                                }
                                _tempCurrMeasVal._cal_LUX[0] = fData.f;

                                calByte0 = virtualRegister.Read(0x40);
                                calByte1 = virtualRegister.Read(0x41);
                                calByte2 = virtualRegister.Read(0x42);
                                calByte3 = virtualRegister.Read(0x43);

                                fData.f = 0.0f;             // Prepare the float for the extraction
                                fData.b0 = calByte0;
                                fData.b1 = calByte1;
                                fData.b2 = calByte2;
                                fData.b3 = calByte3;
                                RegisterTable.UpdateRegisterValueAndTable(0x43, calByte3, false);
                                RegisterTable.UpdateRegisterValueAndTable(0x42, calByte2, false);
                                RegisterTable.UpdateRegisterValueAndTable(0x41, calByte1, false);
                                RegisterTable.UpdateRegisterValueAndTable(0x40, calByte0, false);
                                if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                                {
                                    tbCalCCT.Text = "n.n.";
                                    calDataError = true;
                                }
                                else
                                {
                                    tbCalCCT.Text = fData.f.ToString("F0");
                                }
                                _tempCurrMeasVal._cal_CCT[0] = fData.f;
                            }
                            else
                            {
                                    // The high byte comes first here. This branch also writes the
                                    // high byte to the register table first, unlike the raw
                                    // channel reads.
                                    regVal = virtualRegister.Read(0x3C);
                                    regLSB = virtualRegister.Read(0x3D);
                                    RegisterTable.UpdateRegisterValueAndTable(0x3C, regVal, false);
                                    RegisterTable.UpdateRegisterValueAndTable(0x3D, regLSB, false);
                                    // The 16-bit integer is stored as a float, so it can be
                                    // compared with the same AS7261_CALIB_OUT_OF_RANGE limit. For
                                    // example, 0x01 and 0xF4 give 500, shown as "500".
                                    _tempCurrMeasVal._cal_LUX[0] = (UInt16)((regVal << 8) + regLSB);
                                    if (_tempCurrMeasVal._cal_LUX[0] >= AS7261_CALIB_OUT_OF_RANGE)
                                    {
                                        tbCalLux.Text = "n.n.";
                                        calDataError = true;
                                    }
                                    else
                                    {
                                        tbCalLux.Text = _tempCurrMeasVal._cal_LUX[0].ToString("F0");
                                    }

                                    regVal = virtualRegister.Read(0x3E);
                                    regLSB = virtualRegister.Read(0x3F);
                                    RegisterTable.UpdateRegisterValueAndTable(0x3E, regVal, false);
                                    RegisterTable.UpdateRegisterValueAndTable(0x3F, regLSB, false);
                                    _tempCurrMeasVal._cal_CCT[0] = (UInt16)((regVal << 8) + regLSB);
                                    if (_tempCurrMeasVal._cal_CCT[0] >= AS7261_CALIB_OUT_OF_RANGE)
                                    {
                                        tbCalCCT.Text = "n.n.";
                                        calDataError = true;
                                    }
                                    else
                                    {
                                        tbCalCCT.Text = _tempCurrMeasVal._cal_CCT[0].ToString("F0");
                                    }
                            }

                            debugStopWatch.Restart();
                        }

                        // Read the values for 1960 u and v
                        if (chk1960uv.Checked)
                        {
                            // CIE 1960 u comes from 0x30–0x33 and v from 0x34–0x37, each shown
                            // with three decimals.
                            calByte0 = virtualRegister.Read(0x30);
                            calByte1 = virtualRegister.Read(0x31);
                            calByte2 = virtualRegister.Read(0x32);
                            calByte3 = virtualRegister.Read(0x33);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x33, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x32, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x31, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x30, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbu.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbu.Text = fData.f.ToString("F3");
                            }
                            _tempCurrMeasVal._cal_uv[0] = fData.f;

                            calByte0 = virtualRegister.Read(0x34);
                            calByte1 = virtualRegister.Read(0x35);
                            calByte2 = virtualRegister.Read(0x36);
                            calByte3 = virtualRegister.Read(0x37);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x37, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x36, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x35, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x34, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbv.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbv.Text = fData.f.ToString("F3");
                            }
                            _tempCurrMeasVal._cal_uv[1] = fData.f;

                            debugStopWatch.Restart();
                        }

                        // Read the values for Duv
                        if (chkCalLuxCCT.Checked)
                        {
                            // Duv is controlled by the lux/CCT check box, not a check box of its
                            // own. It is read as a four-byte float from 0x38–0x3B whatever the
                            // firmware version, and shown with four decimals (F4).
                            calByte0 = virtualRegister.Read(0x38);
                            calByte1 = virtualRegister.Read(0x39);
                            calByte2 = virtualRegister.Read(0x3A);
                            calByte3 = virtualRegister.Read(0x3B);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x3B, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x3A, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x39, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x38, calByte0, false);
                            if (fData.f >= AS7261_CALIB_OUT_OF_RANGE)
                            {
                                tbDupvp.Text = "n.n.";
                                calDataError = true;
                            }
                            else
                            {
                                tbDupvp.Text = fData.f.ToString("F4");
                            }
                            _tempCurrMeasVal._cal_DUV[0] = fData.f;

                            debugStopWatch.Restart();
                        }

                        // Check for calibration errors and inform user if necessary.
                        if (lblCalibDataOutOfRange.Text.Contains("["))
                        {
                            // This removes a " [dx=…; dy=…]" suffix appended by an earlier pass,
                            // cutting from the character before "[" to the end. For example, "abc
                            // [dx=0.0100; dy=0.0020]" becomes "abc". Without this the suffixes
                            // would pile up on every warning pass.
                            lblCalibDataOutOfRange.Text = lblCalibDataOutOfRange.Text.Remove(lblCalibDataOutOfRange.Text.IndexOf("[") - 1);
                        }

                        // An out-of-range value takes precedence: the label turns red and no
                        // differences are appended. Only a pure xy warning shows the label in
                        // black with the two differences, each to four decimals. If neither flag
                        // is set, the label is hidden.
                        if (calDataError)
                        {
                            lblCalibDataOutOfRange.Visible = true;
                            lblCalibDataOutOfRange.ForeColor = Color.Red;
                        }
                        else if (calDataWarning)
                        {
                            lblCalibDataOutOfRange.Visible = true;
                            lblCalibDataOutOfRange.ForeColor = Color.Black;
                            lblCalibDataOutOfRange.Text += " [dx=" + xCalDiff.ToString("F4") + "; dy=" + yCalDiff.ToString("F4") + "]";
                        }
                        else
                        {
                            lblCalibDataOutOfRange.Visible = false;
                        }

                        break;

                    case DeviceNames.AS7262:
                        // The AS7262 stores six calibrated values next to the raw counts and reads
                        // channels from 6 down to 1. Unlike the AS7261 branch, calibrated values
                        // here get no out-of-range check or "n.n." marker. The text box always
                        // shows the number with one decimal.
                        _tempCurrMeasVal._calValues = new float[6];

                        if (rbBANK3.Checked) //one shot
                        {
                            IsDataReady();
                            Set1Shot();
                        }

                        stopWatch.Start();

                        do
                        {
                            dataRdy = IsDataReady();

                            // The timeout is one second longer than the integration time, without
                            // the doubling used for the AS7261. For example, IntTime 100 gives
                            // 1100 ms.
                            if (stopWatch.ElapsedMilliseconds > sensor.IntTime + 1000f)
                            {
                                noDrdy = true;
                            }
                        } while (!dataRdy && !noDrdy);

                        stopWatch.Stop();

                        if (noDrdy)
                        {
                            MessageBox.Show("An error occured during measurement.\nTimeout while reading data ready bit.\nData ready bit was not set.", "Measurement error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                            tmrSensorDataRead.Stop();
                            tmrSensorDataRead.Enabled = true;

                            // On timeout this branch toggles continuous reading through
                            // btnSensorDataReadCont_Click, not the AS7261 button handler.
                            btnSensorDataReadCont_Click(null, null);

                            return;
                        }

                        // Check the data sample of AS7262 or T-board
                        if (rbBANK0.Checked)
                        {
                            // In BANK0 the AS7262 omits channels 5 and 6. Their raw and calibrated
                            // boxes are blanked and their raw slots and register entries set to 0.
                            // The calibrated slots keep the 0 the new array started with.
                            rawVal[5] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x13, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, 0, false);
                            txtSensorData6.Text = "";
                            txtSensorCdata6.Text = "";
                        }
                        else
                        {
                            regVal = virtualRegister.Read(0x12);
                            regLSB = virtualRegister.Read(0x13);
                            rawVal[5] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x13, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, regVal, false);
                            txtSensorData6.Text = rawVal[5].ToString();

                            // Channel 6's calibrated value is at 0x28–0x2B. Each channel n's
                            // calibrated float starts at 0x14 + 4 × (n − 1), so channel 6 gives
                            // 0x14 + 20 = 0x28.
                            calByte0 = virtualRegister.Read(0x28);
                            calByte1 = virtualRegister.Read(0x29);
                            calByte2 = virtualRegister.Read(0x2A);
                            calByte3 = virtualRegister.Read(0x2B);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x2B, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x2A, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x29, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x28, calByte0, false);
                            txtSensorCdata6.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[5] = fData.f;
                        }
                       
                        // The same BANK0 rule applies to channel 5, whose calibrated float sits at
                        // 0x24–0x27.
                        if (rbBANK0.Checked)
                        {
                            rawVal[4] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x11, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, 0, false);
                            txtSensorCdata5.Text = "";
                            txtSensorData5.Text = "";
                        }
                        else
                        {
                            regVal = 0;
                            regVal = virtualRegister.Read(0x10);
                            regLSB = virtualRegister.Read(0x11);
                            rawVal[4] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x11, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, regVal, false);
                            txtSensorData5.Text = rawVal[4].ToString();

                            calByte0 = virtualRegister.Read(0x24);
                            calByte1 = virtualRegister.Read(0x25);
                            calByte2 = virtualRegister.Read(0x26);
                            calByte3 = virtualRegister.Read(0x27);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x27, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x26, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x25, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x24, calByte0, false);
                            txtSensorCdata5.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[4] = fData.f;
                        }

                        // Channels 3 and 4 are read in every bank mode for the AS7262. Assigning 0
                        // to regVal before the read has no effect, because the read overwrites it.
                        regVal = 0;
                        regVal = virtualRegister.Read(0x0E);
                        regLSB = virtualRegister.Read(0x0F);
                        rawVal[3] = (UInt16)((regVal << 8) + regLSB);
                        RegisterTable.UpdateRegisterValueAndTable(0x0F, regLSB, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0E, regVal, false);
                        txtSensorData4.Text = rawVal[3].ToString();

                        calByte0 = virtualRegister.Read(0x20);
                        calByte1 = virtualRegister.Read(0x21);
                        calByte2 = virtualRegister.Read(0x22);
                        calByte3 = virtualRegister.Read(0x23);

                        fData.f = 0.0f;             // Prepare the float for the extraction
                        fData.b0 = calByte0;
                        fData.b1 = calByte1;
                        fData.b2 = calByte2;
                        fData.b3 = calByte3;
                        RegisterTable.UpdateRegisterValueAndTable(0x23, calByte3, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x22, calByte2, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x21, calByte1, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x20, calByte0, false);
                        txtSensorCdata4.Text = fData.f.ToString("F1");
                        _tempCurrMeasVal._calValues[3] = fData.f;

                        // Channel 3 raw counts come from 0x0C/0x0D and its calibrated float from
                        // 0x1C–0x1F.
                        regVal = 0;
                        regVal = virtualRegister.Read(0x0C);
                        regLSB = virtualRegister.Read(0x0D);
                        rawVal[2] = (UInt16)((regVal << 8) + regLSB);
                        RegisterTable.UpdateRegisterValueAndTable(0x0D, regLSB, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0C, regVal, false);
                        txtSensorData3.Text = rawVal[2].ToString();

                        calByte0 = virtualRegister.Read(0x1C);
                        calByte1 = virtualRegister.Read(0x1D);
                        calByte2 = virtualRegister.Read(0x1E);
                        calByte3 = virtualRegister.Read(0x1F);

                        fData.f = 0.0f;             // Prepare the float for the extraction
                        fData.b0 = calByte0;
                        fData.b1 = calByte1;
                        fData.b2 = calByte2;
                        fData.b3 = calByte3;
                        RegisterTable.UpdateRegisterValueAndTable(0x1F, calByte3, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x1E, calByte2, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x1D, calByte1, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x1C, calByte0, false);
                        txtSensorCdata3.Text = fData.f.ToString("F1");
                        _tempCurrMeasVal._calValues[2] = fData.f;

                        // In BANK1 the AS7262 omits channels 1 and 2 instead. In BANK2 and BANK3
                        // none of the four conditions applies, so all six channels are read.
                        if (rbBANK1.Checked)
                        {
                            rawVal[1] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, 0, false);
                            txtSensorData2.Text = "";
                            txtSensorCdata2.Text = "";
                        }
                        else
                        {
                            regVal = 0;
                            regLSB = 0;
                            regVal = virtualRegister.Read(0x0A);
                            regLSB = virtualRegister.Read(0x0B);
                            rawVal[1] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, regVal, false);
                            txtSensorData2.Text = rawVal[1].ToString();

                            calByte0 = virtualRegister.Read(0x18);
                            calByte1 = virtualRegister.Read(0x19);
                            calByte2 = virtualRegister.Read(0x1A);
                            calByte3 = virtualRegister.Read(0x1B);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x1B, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x1A, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x19, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x18, calByte0, false);
                            txtSensorCdata2.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[1] = fData.f;
                        }

                        if (rbBANK1.Checked)
                        {
                            rawVal[0] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x09, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, 0, false);
                            txtSensorData1.Text = "";
                            txtSensorCdata1.Text = "";
                        }
                        else
                        {
                            regVal = 0;
                            regLSB = 0;
                            regVal = virtualRegister.Read(0x08);
                            regLSB = virtualRegister.Read(0x09);
                            rawVal[0] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x09, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, regVal, false);
                            txtSensorData1.Text = rawVal[0].ToString();

                            calByte0 = virtualRegister.Read(0x14);
                            calByte1 = virtualRegister.Read(0x15);
                            calByte2 = virtualRegister.Read(0x16);
                            calByte3 = virtualRegister.Read(0x17);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x17, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x16, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x15, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x14, calByte0, false);
                            txtSensorCdata1.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[0] = fData.f;
                        }

                        // The raw array is attached only after all six slots are settled, whether
                        // read or zeroed.
                        _tempCurrMeasVal._rawValues = rawVal;

                        break;

                    case DeviceNames.AS7263:
                        // The AS7263 reads channels in ascending order, with the same raw and
                        // calibrated register addresses as the AS7262. Its omitted channels differ
                        // per bank, and again the calibrated values get no range check.
                        _tempCurrMeasVal._calValues = new float[6];

                        if (rbBANK3.Checked) //one shot
                        {
                            IsDataReady();
                            Set1Shot();
                        }

                        stopWatch.Start();

                        do
                        {
                            dataRdy = IsDataReady();

                            if (stopWatch.ElapsedMilliseconds > sensor.IntTime + 1000f)
                            {
                                noDrdy = true;
                            }
                        } while (!dataRdy && !noDrdy);

                        stopWatch.Stop();

                        if (noDrdy)
                        {
                            MessageBox.Show("An error occured during measurement.\nTimeout while reading data ready bit.\nData ready bit was not set.", "Measurement error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                            tmrSensorDataRead.Stop();
                            tmrSensorDataRead.Enabled = true;

                            btnSensorDataReadCont_Click(null, null);

                            return;
                        }

                        // Read the raw and calibrated values for Chn1
                        if (rbBANK0.Checked)
                        {
                            // In BANK0 the AS7263 omits channel 1. Together with channel 6 below,
                            // this makes the outer two channels of this device the ones omitted in
                            // BANK0.
                            rawVal[0] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x09, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, 0, false);
                            txtSensorData1.Text = "";
                            txtSensorCdata1.Text = "";
                        }
                        else
                        {
                            regLSB = 0;
                            regVal = 0;
                            regVal = virtualRegister.Read(0x08);
                            regLSB = virtualRegister.Read(0x09);
                            rawVal[0] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x09, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x08, regVal, false);
                            txtSensorData1.Text = rawVal[0].ToString();

                            calByte0 = virtualRegister.Read(0x14);
                            calByte1 = virtualRegister.Read(0x15);
                            calByte2 = virtualRegister.Read(0x16);
                            calByte3 = virtualRegister.Read(0x17);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x17, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x16, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x15, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x14, calByte0, false);
                            txtSensorCdata1.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[0] = fData.f;
                        }

                        // Read the raw and calibrated values for Chn2
                        if (rbBANK1.Checked)
                        {
                            // In BANK1 the AS7263 omits channel 2, and channel 5 further down.
                            rawVal[1] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, 0, false);
                            txtSensorData2.Text = "";
                            txtSensorCdata2.Text = "";
                        }
                        else
                        {
                            regLSB = 0;
                            regVal = 0;
                            regVal = virtualRegister.Read(0x0A);
                            regLSB = virtualRegister.Read(0x0B);
                            rawVal[1] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x0B, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x0A, regVal, false);
                            txtSensorData2.Text = rawVal[1].ToString();

                            calByte0 = virtualRegister.Read(0x18);
                            calByte1 = virtualRegister.Read(0x19);
                            calByte2 = virtualRegister.Read(0x1A);
                            calByte3 = virtualRegister.Read(0x1B);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x1B, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x1A, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x19, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x18, calByte0, false);
                            txtSensorCdata2.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[1] = fData.f;
                        }

                        // Read the raw and calibrated values for Chn3
                        regLSB = 0;
                        // Channels 3 and 4 have no bank condition here and are read in every mode.
                        regVal = 0;
                        regVal = virtualRegister.Read(0x0C);
                        regLSB = virtualRegister.Read(0x0D);
                        rawVal[2] = (UInt16)((regVal << 8) + regLSB);
                        RegisterTable.UpdateRegisterValueAndTable(0x0D, regLSB, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0C, regVal, false);
                        txtSensorData3.Text = rawVal[2].ToString();

                        calByte0 = virtualRegister.Read(0x1C);
                        calByte1 = virtualRegister.Read(0x1D);
                        calByte2 = virtualRegister.Read(0x1E);
                        calByte3 = virtualRegister.Read(0x1F);

                        fData.f = 0.0f;             // Prepare the float for the extraction
                        fData.b0 = calByte0;
                        fData.b1 = calByte1;
                        fData.b2 = calByte2;
                        fData.b3 = calByte3;
                        RegisterTable.UpdateRegisterValueAndTable(0x1F, calByte3, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x1E, calByte2, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x1D, calByte1, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x1C, calByte0, false);
                        txtSensorCdata3.Text = fData.f.ToString("F1");
                        _tempCurrMeasVal._calValues[2] = fData.f;

                        // Read the raw and calibrated values for Chn4
                        regLSB = 0;
                        regVal = 0;
                        regVal = virtualRegister.Read(0x0E);
                        regLSB = virtualRegister.Read(0x0F);
                        rawVal[3] = (UInt16)((regVal << 8) + regLSB);
                        RegisterTable.UpdateRegisterValueAndTable(0x0F, regLSB, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x0E, regVal, false);
                        txtSensorData4.Text = rawVal[3].ToString();

                        calByte0 = virtualRegister.Read(0x20);
                        calByte1 = virtualRegister.Read(0x21);
                        calByte2 = virtualRegister.Read(0x22);
                        calByte3 = virtualRegister.Read(0x23);

                        fData.f = 0.0f;             // Prepare the float for the extraction
                        fData.b0 = calByte0;
                        fData.b1 = calByte1;
                        fData.b2 = calByte2;
                        fData.b3 = calByte3;
                        RegisterTable.UpdateRegisterValueAndTable(0x23, calByte3, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x22, calByte2, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x21, calByte1, false);
                        RegisterTable.UpdateRegisterValueAndTable(0x20, calByte0, false);
                        txtSensorCdata4.Text = fData.f.ToString("F1");
                        _tempCurrMeasVal._calValues[3] = fData.f;

                        // Read the raw and calibrated values for Chn5
                        if (rbBANK1.Checked)
                        {
                            // Channel 5 is omitted in BANK1, the pair partner of channel 2.
                            rawVal[4] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x11, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, 0, false);
                            txtSensorData5.Text = "";
                            txtSensorCdata5.Text = "";
                        }
                        else
                        {
                            regLSB = 0;
                            regVal = 0;
                            regVal = virtualRegister.Read(0x10);
                            regLSB = virtualRegister.Read(0x11);
                            rawVal[4] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x11, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x10, regVal, false);
                            txtSensorData5.Text = rawVal[4].ToString();

                            calByte0 = virtualRegister.Read(0x24);
                            calByte1 = virtualRegister.Read(0x25);
                            calByte2 = virtualRegister.Read(0x26);
                            calByte3 = virtualRegister.Read(0x27);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x27, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x26, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x25, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x24, calByte0, false);
                            txtSensorCdata5.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[4] = fData.f;
                        }

                        // Read the raw and calibrated values for Chn6
                        if (rbBANK0.Checked)
                        {
                            // Channel 6 is omitted in BANK0, the pair partner of channel 1.
                            rawVal[5] = 0;
                            RegisterTable.UpdateRegisterValueAndTable(0x13, 0, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, 0, false);
                            txtSensorData6.Text = "";
                            txtSensorCdata6.Text = "";
                        }
                        else
                        {
                            regLSB = 0;
                            regVal = 0;
                            regVal = virtualRegister.Read(0x12);
                            regLSB = virtualRegister.Read(0x13);
                            rawVal[5] = (UInt16)((regVal << 8) + regLSB);
                            RegisterTable.UpdateRegisterValueAndTable(0x13, regLSB, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x12, regVal, false);
                            txtSensorData6.Text = rawVal[5].ToString();

                            calByte0 = virtualRegister.Read(0x28);
                            calByte1 = virtualRegister.Read(0x29);
                            calByte2 = virtualRegister.Read(0x2A);
                            calByte3 = virtualRegister.Read(0x2B);

                            fData.f = 0.0f;             // Prepare the float for the extraction
                            fData.b0 = calByte0;
                            fData.b1 = calByte1;
                            fData.b2 = calByte2;
                            fData.b3 = calByte3;
                            RegisterTable.UpdateRegisterValueAndTable(0x2B, calByte3, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x2A, calByte2, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x29, calByte1, false);
                            RegisterTable.UpdateRegisterValueAndTable(0x28, calByte0, false);
                            txtSensorCdata6.Text = fData.f.ToString("F1");
                            _tempCurrMeasVal._calValues[5] = fData.f;
                        }

                        // As in the other branches, rawVal becomes the measurement's raw array by
                        // reference.
                        _tempCurrMeasVal._rawValues = rawVal;

                        break;

                    // For an unlisted device no registers are read and _rawValues keeps whatever
                    // the fresh CurrentMeasVal held. The basic-value step below still runs with
                    // it.
                    default:
                        break;
                }

                // calculateBasicValues returns 0 on success. Code 3 is handled specially below,
                // and every other non-zero code only leads to NaN results.
                byte retVal = 0;

                if (expanderIsAvailable)
                {
                     // The basic values are computed with the temperature from the external sensor
                     // when the expander is present, otherwise with the internal one. This is the
                     // same distinction that decided which refresh handlers ran at the top.
                     retVal = calculateBasicValues(_tempCurrMeasVal._rawValues, out _tempCurrMeasVal._basicValues, sensor.ExtTemp);
                }
                else
                {
                     retVal = calculateBasicValues(_tempCurrMeasVal._rawValues, out _tempCurrMeasVal._basicValues, sensor.IntTemp);
                }

                // Corrected values are computed only when the expander is present. Without it,
                // _correctedValues is not set here, which is why the NTU test below checks for
                // null.
                if (retVal == 0)
                {
                    if (expanderIsAvailable)
                    {
                        calculateCorrValues(_tempCurrMeasVal._basicValues, out _tempCurrMeasVal._correctedValues);
                    }

                    // Passing null as the second argument means no channels are marked saturated
                    // at this point. The AS7261 may get a second call with a real mask after the
                    // saturation check.
                    updateBasicAndCorrValGui(_tempCurrMeasVal, null);
                }
                else
                {
                    // Code 3 means the measured temperature is outside the compensation sheet.
                    // Besides the error box, measIsRunning is set to false, while the rest of this
                    // pass still runs.
                    if (retVal == 3)
                    {
                        MessageBox.Show("Measured temperature is out of range, that is given in the temperature compensation sheet.\n\nThe measurement is aborted.", "Temperature out of range", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        measIsRunning = false;
                    }

                    // Both arrays are sized to the raw array and every element set to NaN. For six
                    // raw values, both arrays hold six NaN entries, so later steps see "no value"
                    // rather than stale numbers or zeros.
                    _tempCurrMeasVal._basicValues = new float[_tempCurrMeasVal._rawValues.Length];
                    _tempCurrMeasVal._correctedValues = new float[_tempCurrMeasVal._rawValues.Length];

                    for (int i = 0; i < _tempCurrMeasVal._correctedValues.Length; i++)
                    {
                        _tempCurrMeasVal._correctedValues[i] = float.NaN;
                        _tempCurrMeasVal._basicValues[i] = float.NaN;
                    }
                }

                // Calculate NTU
                if (currentDevice == DeviceNames.AS7261 && _tempCurrMeasVal._correctedValues != null && !float.IsNaN(_tempCurrMeasVal._correctedValues[5]))
                {
                    // NTU is derived only for the AS7261, from the sixth corrected value (index
                    // 5). A false return from calculateNtu, a missing corrected array or a NaN in
                    // that slot all show "n.v." and store NaN.
                    if (calculateNtu(_tempCurrMeasVal._correctedValues[5], out _tempCurrMeasVal._ntu))
                    {
                        tbxNtu.Text = _tempCurrMeasVal._ntu.ToString("F2");
                    }
                    else
                    {
                        _tempCurrMeasVal._ntu = Double.NaN;
                        tbxNtu.Text = "n.v.";
                    }
                }
                else
                {
                    tbxNtu.Text = "n.v.";
                    _tempCurrMeasVal._ntu = Double.NaN;
                }

                // Switch user LED off if it was on.
                if (userLEDon)
                {
                    // The LED is switched off only if this routine switched it on. The user's own
                    // LED setting is left alone.
                    chkLED_on.Checked = false;
                    debugStopWatch.Restart();
                }

                //Update sensor values
                sensor.CurrentMeasVal = _tempCurrMeasVal;
                // From here the measurement becomes visible to the rest of the program. The same
                // object is both the current value and the newest entry in the history list.
                sensor.CurrentMeasValList.Add(sensor.CurrentMeasVal);

                // Calling the three check box handlers directly with null arguments redraws the
                // line graph, spectrum and AS7261 colour-space views from the measurement just
                // stored.
                cbxLineGraph_CheckedChanged(null, null);
                cbxSpectrum_CheckedChanged(null, null);
                cbxColorSpaceAs7261_CheckedChanged(null, null);

                // Check if measured values are saturated and update gui.
                int intTimeVal = calculateIntTimeRegVal((float)nudIntTime.Value);
                // The integration time for the saturation test comes from the numeric control's
                // current value, converted to a register value. The mask allocated here has one
                // flag per raw value and is replaced by the out parameter.
                bool[] exceededMask = new bool[sensor.CurrentMeasVal._rawValues.Length];

                // calculateSaturation returns true if any channel exceeds its limit. The AS7261
                // gets per-channel treatment, while the other devices only show a general
                // saturation indicator.
                if (calculateSaturation(sensor.CurrentMeasVal._rawValues, intTimeVal, out exceededMask))
                {
                    if (currentDevice == DeviceNames.AS7261)
                    {
                        panSaturationAS7261.Visible = true;
                        lblAttSaturationAS7261.Visible = true;
                        lblSaturationAS7261.Visible = true;

                        // Each saturated AS7261 channel has its raw text box replaced with "n.n.".
                        // The stored raw number is left unchanged.
                        if (exceededMask[0])
                        {
                            tbCh1.Text = "n.n.";
                        }
                        if (exceededMask[1])
                        {
                            tbCh2.Text = "n.n.";
                        }
                        if (exceededMask[2])
                        {
                            tbCh3.Text = "n.n.";
                        }
                        if (exceededMask[3])
                        {
                            tbCh4.Text = "n.n.";
                        }
                        if (exceededMask[4])
                        {
                            tbCh5.Text = "n.n.";
                        }
                        if (exceededMask[5])
                        {
                            tbCh6.Text = "n.n.";
                        }

                        // The GUI update is repeated with the mask, so the derived values of
                        // saturated channels can be marked as well. The first call made earlier
                        // had no mask.
                        updateBasicAndCorrValGui(_tempCurrMeasVal, exceededMask);
                    }
                    else
                    {
                        // For devices other than the AS7261, only the general indicator is shown.
                        // The individual raw text boxes keep their numbers.
                        panSaturation.Visible = true;
                        lblAttSaturation.Visible = true;
                        lblSaturation.Visible = true;
                    }
                }
                else
                {
                    // With no saturation, both indicator sets are hidden, so a warning from an
                    // earlier pass disappears whichever device is connected now.
                    panSaturation.Visible = false;
                    lblAttSaturation.Visible = false;
                    lblSaturation.Visible = false;

                    panSaturationAS7261.Visible = false;
                    lblAttSaturationAS7261.Visible = false;
                    lblSaturationAS7261.Visible = false;
                }

                debugStopWatch.Restart();

                // Update number of sample counter for AS7261
                numSensorSamplesTaken++;
                // Every pass that reaches this point raises the counter by one, whatever the
                // device, and the new count is copied to sensor.NbrSamples.
                sensor.NbrSamples = numSensorSamplesTaken;

                // Update number of sample counter for AS7262, AS7263 and AS7261N
                if (currentDevice == DeviceNames.AS7261)
                {
                    // The AS7261 shows the count in its own text box, and every other device uses
                    // txtSampleNumber.
                    txtAS7261samplesTaken.Text = Convert.ToString(numSensorSamplesTaken);
                    sensor.NbrSamples = numSensorSamplesTaken;
                }
                else
                {
                    txtSampleNumber.Text = Convert.ToString(numSensorSamplesTaken);
                }

                if (sensorSampleContinuousMode)
                {
                    // A separate counter grows only while the continuous sampling mode flag is
                    // set. numSensorSamplesTaken counts every successful pass regardless.
                    numSensorSamplesTakenCont++;
                }

                // Save sample values to log
                if (logSamples)
                {
                    // A log line is built from the sensor's stored measurement together with this
                    // pass's saturation mask, so saturated channels can appear in the log.
                    sensorDataSamples.Add(createMeasValStr(sensor, exceededMask));
                    debugStopWatch.Restart();
                }
            }
            catch (Exception e)
            {
                // Every exception ends up here. Without enableErrMsgBx it is ignored and the pass
                // ends quietly; with it, the message goes to handleCommunicationError.
                if (enableErrMsgBx) // Only show message box or the messages are written to the log file if enabled. (Enable message while measuring if device is unplugged.)
                {
                    handleCommunicationError(e.Message);
                }
            }
        }
        #endregion
    }
}
