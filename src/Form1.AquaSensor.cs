using System;
using System.Linq;
using System.Windows.Forms;
using AS726x_iSPI_GUI;

namespace AS726x_GUI
{
    public partial class Form1 : Form
    {
        /// <summary>I2C address of the AquaSensor board's IO expander</summary>
        private const byte IoExpanderAddr = 0x20;

        /// <summary>
        /// Reads the firmware version of the AquaSensor IO expander.
        /// </summary>
        /// <returns>false when nothing acknowledges at the expander's address</returns>
        private bool initIoExpander(out string fwVersion)
        {
            fwVersion = "";
            try
            {
                byte major, minor, sub;
                myI2C.ReadSingleReg(IoExpanderAddr, 0x00, out major);
                myI2C.ReadSingleReg(IoExpanderAddr, 0x01, out minor);
                myI2C.ReadSingleReg(IoExpanderAddr, 0x02, out sub);
                fwVersion = major + "." + minor + "." + sub;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Enables what the AquaSensor board adds: LED choice, external temperature, corrected values and NTU.
        /// </summary>
        private void initialize_GUI(bool aquaSensor)
        {
            foreach (Control control in new Control[] { gbxLedControl, txtExtTempSensorData, btnExtTempSensorRefresh, panCorrData, panCorrDataAS7261, tbxNtu })
            {
                control.Enabled = aquaSensor;
            }
        }

        private void btnExtTempSensorRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                byte high, low;
                myI2C.ReadSingleReg(IoExpanderAddr, 0x04, out high);
                myI2C.ReadSingleReg(IoExpanderAddr, 0x05, out low);
                sensor.ExtTemp = (short)((high << 8) | low) / 10.0f;
                txtExtTempSensorData.Text = sensor.ExtTemp.ToString("F1");
            }
            catch (Exception)
            {
                writeStatus("An error occured during reading external temperature.");
            }
        }

        /// <summary>
        /// Writes the chosen LED (0 off, 1 LED1, 2 LED2, 3 VIS 90, 4 NIR 90) to the expander.
        /// </summary>
        private void rbLed_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton[] leds = { rbLedOff, rbLed1, rbLed2, rbLedVis90, rbLedNir90 };
            if (!expanderIsAvailable || !((RadioButton)sender).Checked)
            {
                return;
            }
            try
            {
                myI2C.WriteSingleReg(IoExpanderAddr, 0x03, (byte)Array.IndexOf(leds, sender));
            }
            catch (Exception ex)
            {
                writeStatus("An error occurred during selecting the LED.\nMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// Corrected values: (basic - black) / (white - black) with the init file's references.
        /// </summary>
        private void calculateCorrValues(float[] basicValues, out float[] correctedValues)
        {
            correctedValues = basicValues.Select((basic, ch) =>
                (basic - sensor.BlackRefVal[ch]) / (sensor.WhiteRefVal[ch] - sensor.BlackRefVal[ch])).ToArray();
        }

        /// <summary>
        /// NTU from the segment of the init file that holds the value.
        /// </summary>
        /// <returns>false when no segment holds the value</returns>
        private bool calculateNtu(float value, out double ntu)
        {
            foreach (NtuCalcParam segment in sensor.NtuCalcParamList)
            {
                if (value >= segment.min && value <= segment.max)
                {
                    ntu = segment.slope * value + segment.offset;
                    return true;
                }
            }
            ntu = double.NaN;
            return false;
        }
    }
}
