/*
 * Holds the form's connection and measurement state and the helpers that turn register readings
 * into shown values. btnFTDIConnect_Click opens the I2C bridge, builds the virtual register access
 * for the device and hands both to RegisterTable. readFWversion and readSensorTemperature read
 * through them, and the close handler disconnects the bridge. Raw counts give a saturation mask
 * and gain- and time-normalised basic values, which updateBasicAndCorrValGui shows next to the
 * corrected values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AS726x_iSPI_GUI;
using FTDI_I2C;

namespace AS726x_GUI
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// This flag is set only once a connect attempt has fully succeeded; readFWversion returns
        /// 255 while it is false.
        /// </summary>
        private bool ftdiConnected = false;
        private I2CBridge myI2C;
        private VirtualRegister virtualRegister;
        private Sensor sensor;
        private DeviceNames currentDevice = DeviceNames.AS7262;

        private bool initializingWidgets = false;
        private bool measIsRunning = false;
        private bool DeviceInitialized = false;
        private int numSensorSamplesTaken = 0;
        private int numSensorSamplesTakenCont = 0;
        private bool sensorSampleContinuousMode = false;

        private bool logSamples = false;
        /// <summary>
        /// Lines of the open log. btnSaveLogFile_Click counts all but the first as samples, the
        /// first being the header.
        /// </summary>
        private List<string> sensorDataSamples = new List<string>();

        private bool expanderIsAvailable = false;
        private bool UsingTempComp = false;
        private bool enableDetOptSettings = false;
        private bool enableErrMsgBx = true;
        private int[] channelSelection = new int[6];

        private byte[] ScottyHWVersion;

        // Calibrated AS7261 values at or above this are out of the calibrated range
        private const float AS7261_CALIB_OUT_OF_RANGE = 65535.0f;
        // Largest difference of the calibrated x, y from the x, y of the raw values before a warning
        private const float AS7261_XY_MAX_DIFF = 0.05f;

        public Form1()
        {
            InitializeComponent();
            // RegisterTable's static members get the form and grid before any register access.
            RegisterTable.parentForm = this;
            RegisterTable.SetDataGrid(dataGridViewRegs);
            // The sensor model starts as AS7262. Assigning SelectedIndex below can raise
            // SelectedIndexChanged, which then finds sensor already created.
            sensor = new Sensor(currentDevice);
            cmbDeviceSelect.SelectedIndex = 0;
        }

        private void btnFTDIConnect_Click(object sender, EventArgs e)
        {
            try
            {
                if (myI2C != null)
                {
                    myI2C.Disconnect();
                }
                // The flag is cleared before the attempt so that a failure leaves the form marked
                // as disconnected.
                ftdiConnected = false;
                myI2C = new I2CBridge();
                myI2C.Connect();
                // The virtual register access is bound to the device ID read here, and
                // DetectDeviceType gets the ID from a second read.
                virtualRegister = new VirtualRegister(ReadMainDevID(), myI2C);
                RegisterTable.SetI2C(myI2C);
                RegisterTable.SetVirtualRegister(virtualRegister);
                DetectDeviceType(ReadMainDevID());
                ftdiConnected = true;
                cmbDeviceSelect.SelectedItem = currentDevice.ToString();
                btnDevInit.Enabled = true;
                writeStatus("FTDI device connected, device: " + currentDevice);
            }
            catch (Exception ex)
            {
                myI2C.Disconnect();
                writeStatus("Connection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the header and the samples collected since the log was opened to its file and ends logging.
        /// </summary>
        private void btnSaveLogFile_Click(object sender, EventArgs e)
        {
            if (!logSamples)
            {
                writeStatus("No log file opened: open one before measuring");
                return;
            }
            try
            {
                // Writes every collected line, header included. Logging stays on if the write
                // throws, so the save can be retried.
                File.WriteAllLines(txtLogFilePath.Text, sensorDataSamples);
                logSamples = false;
                writeStatus("Log saved to " + txtLogFilePath.Text + ": " + (sensorDataSamples.Count - 1) + " samples");
            }
            catch (Exception ex)
            {
                writeStatus("Cannot save the log: " + ex.Message);
            }
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (myI2C != null)
            {
                myI2C.Disconnect();
            }
        }

        /// <summary>
        /// Reads the firmware version of a virtual register device: major in 0x02, minor and sub in 0x03.
        /// </summary>
        /// <returns>0 if success, 1 on I2C errors, 255 if FTDI is not connected</returns>
        private byte readFWversion(out ushort fwMajor, out ushort fwMinor, out ushort fwSub)
        {
            // The outputs are zeroed first, so callers see 0.0.0 on every failure path.
            fwMajor = fwMinor = fwSub = 0;
            if (!ftdiConnected)
            {
                return 255;
            }
            try
            {
                fwMajor = virtualRegister.Read(0x02);
                byte minorSub = virtualRegister.Read(0x03);
                // The high nibble of register 0x03 is the minor version and the low nibble is the
                // sub version: 0x23 gives 2 and 3.
                fwMinor = (ushort)(minorSub >> 4);
                fwSub = (ushort)(minorSub & 0x0F);
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Reads the sensor temperature: whole degrees from DEVICE_TEMP, tenths from TMPH/TMPL on the N types.
        /// </summary>
        private bool readSensorTemperature(out double temperature)
        {
            temperature = 0;
            try
            {
                if (currentDevice == DeviceNames.AS7261N || currentDevice == DeviceNames.AS7264N)
                {
                    byte devAddr = ReadMainDevID(), high, low;
                    myI2C.ReadSingleReg(devAddr, 0xD1, out high);
                    myI2C.ReadSingleReg(devAddr, 0xD2, out low);
                    // The value is in signed tenths of a degree: 0x01, 0x0F gives 271, or 27.1
                    // degrees. 0xFF, 0xF6 gives -10 through the short cast, or -1.0 degrees.
                    temperature = (short)((high << 8) | low) / 10.0;
                }
                else
                {
                    temperature = virtualRegister.Read(0x06);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void clearMeasurementValues()
        {
            // Only read-only TextBoxes placed directly in these containers are cleared. Editable
            // boxes and boxes in nested containers keep their text.
            foreach (Control page in new Control[] { gbSensorData, panCorrData, tpgAs7261Cal, panCorrDataAS7261 })
            {
                foreach (Control box in page.Controls)
                {
                    if (box is TextBox && ((TextBox)box).ReadOnly)
                    {
                        box.Text = "";
                    }
                }
            }
            numSensorSamplesTaken = 0;
        }

        /// <summary>
        /// Stops a running measurement and reports the error in the status box.
        /// </summary>
        private void handleCommunicationError(string message)
        {
            // The timer is stopped first so its ticks end. The flags and both button captions then
            // return to the idle state.
            tmrSensorDataRead.Enabled = false;
            measIsRunning = false;
            sensorSampleContinuousMode = false;
            btnSensorDataReadCont.Text = "Read Continuous";
            btnAS7261ReadContinuous.Text = "Read Continuous";
            writeStatus("Communication error: " + message);
        }

        private int calculateIntTimeRegVal(float intTime)
        {
            // Rounds to the nearest register step: 50 ms with a BaseTime of 2.8 ms gives 17.86, so
            // the register value is 18.
            return (int)Math.Round(intTime / sensor.BaseTime);
        }

        /// <summary>
        /// A channel saturates at 65535 counts, or earlier at StepsPerBaseTime counts a base time of integration.
        /// </summary>
        /// <returns>true if any channel is saturated</returns>
        private bool calculateSaturation(ushort[] rawValues, int intTimeRegVal, out bool[] exceededMask)
        {
            // The limit is the smaller of 65535 and register value x StepsPerBaseTime. With a
            // StepsPerBaseTime of 1024, a register value of 10 gives 10240, while 100 gives
            // 102400, which is capped at 65535.
            float maxCounts = Math.Min(65535f, intTimeRegVal * sensor.StepsPerBaseTime);
            exceededMask = rawValues.Select(raw => raw >= maxCounts).ToArray();
            return exceededMask.Contains(true);
        }

        /// <summary>
        /// Basic values: counts per ms at gain 1x, times the compensation factor at the rounded temperature
        /// once the temperature compensation sheet is read.
        /// </summary>
        /// <returns>0 if success, 3 if the temperature is outside the compensation sheet</returns>
        private byte calculateBasicValues(ushort[] rawValues, out float[] basicValues, float temperature)
        {
            basicValues = new float[rawValues.Length];
            TempCompensation comp = sensor.TempComp;
            // Row index into compValue, one row per degree from tempMin upward. With a tempMin of
            // 15 and 24.6 degrees, the row is 10. Math.Round rounds halves to even, so 24.5 gives
            // 24 and 25.5 gives 26.
            int row = (int)Math.Round(temperature) - comp.tempMin;
            // The range only matters once a sheet has been read. Without a sheet, row is computed
            // but unused and no factor is applied.
            if (comp.isTempComp && (row < 0 || row > comp.tempMax - comp.tempMin))
            {
                return 3;
            }
            for (int i = 0; i < rawValues.Length; i++)
            {
                // Example: 1200 counts at gain 16 and 50 ms give 1200 / 800 = 1.5 counts per ms at
                // gain 1x.
                basicValues[i] = rawValues[i] / (sensor.GainList[sensor.GainLevel] * sensor.IntTime);
                if (comp.isTempComp)
                {
                    basicValues[i] *= comp.compValue[row, i];
                }
            }
            return 0;
        }

        private void updateBasicAndCorrValGui(CurrentMeasVal measVal, bool[] exceededMask)
        {
            TextBox[] basicBoxes = currentDevice == DeviceNames.AS7261
                ? new[] { tbBasicCh1, tbBasicCh2, tbBasicCh3, tbBasicCh4, tbBasicCh5, tbBasicCh6 }
                : new[] { txtSensorBdata1, txtSensorBdata2, txtSensorBdata3, txtSensorBdata4, txtSensorBdata5, txtSensorBdata6 };
            TextBox[] corrBoxes = currentDevice == DeviceNames.AS7261
                ? new[] { tbCorrCh1, tbCorrCh2, tbCorrCh3, tbCorrCh4, tbCorrCh5, tbCorrCh6 }
                : new[] { txtSensorCorrData1, txtSensorCorrData2, txtSensorCorrData3, txtSensorCorrData4, txtSensorCorrData5, txtSensorCorrData6 };
            for (int i = 0; i < basicBoxes.Length; i++)
            {
                // A null mask means no saturation check. A set entry shows "n.n." instead of the
                // value.
                bool saturated = exceededMask != null && exceededMask[i];
                basicBoxes[i].Text = saturated ? "n.n." : measVal._basicValues[i].ToString("F2");
                // The corrected boxes keep their text when no corrected values were calculated.
                if (measVal._correctedValues != null)
                {
                    corrBoxes[i].Text = saturated ? "n.n." : measVal._correctedValues[i].ToString("F3");
                }
            }
        }
    }
}
