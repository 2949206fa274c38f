using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AS726x_iSPI_GUI;
using FTDI_I2C;

namespace AS726x_GUI
{
    public partial class Form1 : Form
    {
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
            RegisterTable.parentForm = this;
            RegisterTable.SetDataGrid(dataGridViewRegs);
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
                ftdiConnected = false;
                myI2C = new I2CBridge();
                myI2C.Connect();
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

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (myI2C != null)
            {
                myI2C.Disconnect();
            }
        }

        private byte readFWversion(out ushort fwMajor, out ushort fwMinor, out ushort fwSub)
        {
            fwMajor = fwMinor = fwSub = 0;
            return 1;
        }

        private bool readSensorTemperature(out double temperature)
        {
            temperature = 0;
            return false;
        }

        private void clearMeasurementValues() { }

        private void handleCommunicationError(string message) { }

        private int calculateIntTimeRegVal(float intTime) { return 0; }

        private bool calculateSaturation(ushort[] rawValues, int intTimeRegVal, out bool[] exceededMask)
        {
            exceededMask = new bool[rawValues.Length];
            return false;
        }

        private byte calculateBasicValues(ushort[] rawValues, out float[] basicValues, float temperature)
        {
            basicValues = new float[rawValues.Length];
            return 1;
        }

        private void updateBasicAndCorrValGui(CurrentMeasVal measVal, bool[] exceededMask) { }

        private int readInitFile() { return 1; }

        private int readTempCompSheet() { return 1; }

        private int detectOptimizedSettings(Sensor sensor, int[] channelSelection) { return 1; }

        private void initDgvCoefficients() { }

        private bool initIoExpander(out string fwVersion)
        {
            fwVersion = "";
            return false;
        }

        private void initialize_GUI(bool enable) { }

        private void btnExtTempSensorRefresh_Click(object sender, EventArgs e) { }

        private void calculateCorrValues(float[] basicValues, out float[] correctedValues)
        {
            correctedValues = new float[basicValues.Length];
        }

        private bool calculateNtu(float value, out double ntu)
        {
            ntu = double.NaN;
            return false;
        }

        private void cbxLineGraph_CheckedChanged(object sender, EventArgs e) { }

        private void cbxSpectrum_CheckedChanged(object sender, EventArgs e) { }

        private void cbxColorSpaceAs7261_CheckedChanged(object sender, EventArgs e) { }
    }
}
