/*
 * Checks device init: status text, hardware id, firmware version, the default gain, bank and
 * integration time in the virtual registers, and the filled register grid. It also covers a
 * repeated init as Reset, init after an earlier error, refusal of old firmware and the quick init
 * of an N type through direct registers.
 */
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class DeviceInitTests
    {
        [Fact]
        public void DeviceInitShowsIdAndFirmwareAndSetsTheDefaults()
        {
            using (App app = new App("AS7262", fw: "12.3.4").Init("AS7262"))
            {
                Assert.Contains("Device init successfully", app.Status);
                // The low byte 0x3E of this id is what the grid later shows for HW_VERSION_LO.
                Assert.Equal("Device HW ID: 0x403E", ((ToolStripStatusLabel)app.Field("toolStripStatusLabel3")).Text);
                Assert.Equal("12.3.4", app.Text("lblFwVersion"));
                Assert.Equal(0x18, app.Virtual(0x04) & 0x3C); // gain 3.7x, bank 2
                Assert.Equal(65, app.Virtual(0x05));          // 182 ms
                // the register table is filled and read from the device
                Assert.Equal((byte)0x3E, app.GridValue("HW_VERSION_LO"));
                Assert.Equal((byte)65, app.GridValue("INT_T"));
            }
        }

        [Fact]
        public void ResetKeepsTheSettingsForTheNextMeasurement()
        {
            using (App app = new App("AS7262", "10;20;30;40;50;60").Init("AS7262"))
            {
                // After the first init the same button reads Reset. Pressing it must keep what the
                // next read needs, so light 10 still gives the basic value 10.00.
                app.Click("btnDevInit");
                Assert.Equal("Reset", app.Text("btnDevInit"));
                app.Click("btnSensorDataReadOnce");
                Assert.Equal("10.00", app.Text("txtSensorBdata1"));
                Assert.DoesNotContain("error", app.Status);
            }
        }

        [Fact]
        public void ResetAfterAnEarlierErrorIsReportedAsSuccessful()
        {
            using (App app = new App("AS7264N").Init("AS7264N"))
            {
                app.Get<TextBox>("txtScottyDevID").Text = "48"; // a typo: nobody answers there
                app.Get<ComboBox>("cmbALSGain").SelectedIndex = 2;
                // The gain write goes to the wrong id, fails, and is reported in the status.
                Assert.Contains("An error occurred during setting gain", app.Status);
                app.Get<TextBox>("txtScottyDevID").Text = "49";
                // CloseMessageBox returns the caption of the box it closes. Null means the reset
                // raised none, and the status must not call the init unsuccessful despite the
                // earlier error.
                Assert.Null(app.CloseMessageBox(() => app.Click("btnDevInit")));
                Assert.DoesNotContain("Device init unsuccessfully", app.Status);
            }
        }

        [Fact]
        public void FirmwareBelowElevenEndsTheProgram()
        {
            using (App app = new App("AS7262", fw: "10.0.0").Connect("AS7262"))
            {
                // Firmware 10.0.0 is below 11, so init shows this message box and then the form
                // closes.
                Assert.Equal("Firmware is out of date", app.CloseMessageBox(() => app.Click("btnDevInit")));
                Assert.False(app.Form.Visible);
            }
        }

        [Fact]
        public void QuickInitOfAnNTypeMeasuresOnce()
        {
            using (App app = new App("AS7261N").Connect("AS7261N"))
            {
                // The quick-init button both initialises and starts one conversion, leaving gain
                // index 3 in the low bits of direct register 0xB9.
                app.Click("btnRichardTest");
                Assert.Contains("Device init successful", app.Status);
                Assert.Equal(0x80, app.Direct(0xDB)); // bank 1
                Assert.Equal(0x04, app.Direct(0xF8)); // the conversion it started is complete
                Assert.Equal(0x03, app.Direct(0xB9) & 0x03);
            }
        }
    }
}
