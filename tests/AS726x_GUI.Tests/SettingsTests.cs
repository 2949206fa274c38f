/*
 * Checks that each setting control reaches the chip. Gain, integration time, bank and LED current
 * go through the virtual registers on AS7262 and the direct registers on AS7261N. It also covers
 * the NIR LED current limit, temperature display and the INT pin.
 */
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsReachTheVirtualRegisters()
        {
            using (App app = new App("AS7262").Init("AS7262"))
            {
                app.Get<ComboBox>("cmbALSGain").SelectedIndex = 3;
                // Gain index 3 lands in bits 4 and 5 of register 0x04.
                Assert.Equal(0x30, app.Virtual(0x04) & 0x30);

                // 100.8 ms is 36 steps of 2.8 ms; the register holds 36 and the scroll bar one
                // less, 35.
                app.Get<NumericUpDown>("nudIntTime").Value = 100.8m;
                Assert.Equal(35, app.Get<HScrollBar>("hScrIntTime").Value);
                Assert.Equal(36, app.Virtual(0x05));
                app.Get<HScrollBar>("hScrIntTime").Value = 99;
                // Setting Value in code raises no Scroll event, so the handler is called directly;
                // position 99 means 100 steps, which is 280 ms.
                app.Call("hScrIntTime_Scroll", null, null);
                Assert.Equal(280m, app.Get<NumericUpDown>("nudIntTime").Value);
                Assert.Equal(100, app.Virtual(0x05));

                app.Get<RadioButton>("rbBANK1").Checked = true;
                // The bank sits in bits 2 and 3, so bank 1 gives 0x04.
                Assert.Equal(0x04, app.Virtual(0x04) & 0x0C);
                app.Get<RadioButton>("rbBANK3").Checked = true;
                // Bank 3 is checked after a read, which must leave it at 0x0C.
                app.Click("btnSensorDataReadOnce");
                Assert.Equal(0x0C, app.Virtual(0x04) & 0x0C);
                Assert.Equal("1", app.Text("txtSampleNumber"));

                app.Get<CheckBox>("chkLED_on").Checked = true;
                app.Get<ComboBox>("cmbLEDCurrent").SelectedIndex = 2;
                // Current index 2 puts 0x20 in bits 4 and 5, and LED on adds bit 3 (0x08), making
                // 0x28; switching off clears only bit 3.
                Assert.Equal(0x28, app.Virtual(0x07) & 0x38);
                app.Get<CheckBox>("chkLED_on").Checked = false;
                Assert.Equal(0x20, app.Virtual(0x07) & 0x38);
            }
        }

        [Fact]
        public void SettingsReachTheDirectRegisters()
        {
            using (App app = new App("AS7261N").Init("AS7261N"))
            {
                app.Get<ComboBox>("cmbALSGain").SelectedIndex = 2;
                Assert.Equal(0x02, app.Direct(0xB9) & 0x03);
                app.Get<NumericUpDown>("nudIntTime").Value = 28m;
                // The direct integration register counts down from 256, so 28 ms, which is 10
                // steps, gives 246.
                Assert.Equal(256 - 10, app.Direct(0xD9));
                app.Get<RadioButton>("rbBANK1").Checked = true;
                Assert.Equal(0x80, app.Direct(0xDB));
                app.Get<CheckBox>("chkLED_on").Checked = true;
                Assert.Equal(0x04, app.Direct(0xEA));
                app.Get<ComboBox>("cmbLEDCurrent").SelectedIndex = 3;
                // Current index 3 shows up in bits 2 and 3 of register 0x84.
                Assert.Equal(0x0C, app.Direct(0x84) & 0x0C);
            }
        }

        [Fact]
        public void HundredMilliampereForTheNirLedIsRefused()
        {
            using (App app = new App("AS7261").Init("AS7261"))
            {
                app.Get<RadioButton>("rbLedNir90").Checked = true;
                // For the NIR LED, index 3 is refused with a warning, the box falls back to 2, and
                // register 0x07 keeps 0x20.
                string caption = app.CloseMessageBox(() => app.Get<ComboBox>("cmbLEDCurrent").SelectedIndex = 3);
                Assert.Equal("Warning: limited LED current", caption);
                Assert.Equal(2, app.Get<ComboBox>("cmbLEDCurrent").SelectedIndex);
                Assert.Equal(0x20, app.Virtual(0x07) & 0x30);
            }
        }

        /// <summary>
        /// AS7262 rounds 31.6 to whole degrees, while AS7264N keeps one decimal and the sign.
        /// </summary>
        [Theory]
        [InlineData("AS7262", "31.6", "32")]
        [InlineData("AS7264N", "-5.3", "-5.3")]
        public void TemperatureRefreshReadsTheSensor(string device, string temperature, string shown)
        {
            using (App app = new App(device, temp: temperature).Init(device))
            {
                app.Click("btnTempSensorRefresh");
                Assert.Equal(shown, app.Text("txtTempSensorData"));
            }
        }

        [Fact]
        public void IntPinGoesLowWhenAConversionIsReady()
        {
            using (App app = new App("AS7264N").Init("AS7264N"))
            {
                app.Get<NumericUpDown>("nudIntTime").Value = 28m;
                app.Click("btnReadInt");
                // Before any conversion INT reads 1; after a read once it reads 0.
                Assert.Equal("1", app.Text("txtIntValue"));
                app.Click("btnSensorDataReadOnce");
                app.Click("btnReadInt");
                Assert.Equal("0", app.Text("txtIntValue"));
            }
        }
    }
}
