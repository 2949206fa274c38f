/*
 * Tests the AquaSensor features on a simulated AS7261 board that carries the IO expander at 0x20.
 * Each test sets the simulated board through App's environment settings, runs Device Init, then
 * clicks controls and checks the shown text or the register values over I2C.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class AquaSensorTests
    {
        /// <summary>
        /// Passing null for light keeps the simulator's default counts; Init both connects and runs
        /// Device Init.
        /// </summary>
        private static App AquaSensor(string light = null, string extTemp = null)
        {
            return new App("AS7261", light, extTemp: extTemp, aquaSensor: true).Init("AS7261");
        }

        [Fact]
        public void DeviceInitFindsTheExpander()
        {
            // The expander stores -3.4 as tenths, -34. The refresh handler casts the high and low
            // bytes to short and divides by 10, which gives "-3.4".
            using (App app = AquaSensor(extTemp: "-3.4"))
            {
                Assert.EndsWith(" ~ AquaSensor", app.Form.Text);
                Assert.Contains("Device is an AquaSensor", app.Status);
                Assert.True(app.Get<GroupBox>("gbxLedControl").Enabled);
                app.Click("btnExtTempSensorRefresh");
                Assert.Equal("-3.4", app.Text("txtExtTempSensorData"));
            }
        }

        [Fact]
        public void WithoutTheExpanderTheLedGroupStaysDisabled()
        {
            using (App app = new App("AS7261").Init("AS7261"))
            {
                Assert.False(app.Get<GroupBox>("gbxLedControl").Enabled);
                Assert.False(app.Get<Button>("btnExtTempSensorRefresh").Enabled);
                Assert.DoesNotContain("AquaSensor", app.Form.Text);
            }
        }

        [Fact]
        public void TheChosenLedReachesTheExpanderAndAMeasurementSwitchesTheSensorLed()
        {
            using (App app = AquaSensor())
            {
                // VIS 90 is the fourth radio button in rbLed_CheckedChanged's list, so its index 3
                // goes to expander register 0x03.
                app.Get<RadioButton>("rbLedVis90").Checked = true;
                Assert.Equal(3, app.Direct(0x03, 0x20));
                List<bool> ledStates = new List<bool>();
                app.Get<CheckBox>("chkLED_on").CheckedChanged += (s, e) => ledStates.Add(app.Get<CheckBox>("chkLED_on").Checked);
                app.Click("btnAS7261ReadOnce");
                // The sensor LED goes on, then off, once per measurement, and bit 3 of LED_CONTROL
                // is clear afterwards.
                Assert.Equal(new[] { true, false }, ledStates);
                Assert.Equal(0, app.Virtual(0x07) & 0x08);
            }
        }

        [Theory]
        // clear: basic 60, black 1, white 91: corrected 0.656, in the second segment: 40 x 0.656 + 30
        [InlineData("Ntu=0;0.5;100;0\nNtu=0.5;1;40;30\n", "56.22")]
        [InlineData("Ntu=0;0.5;100;0\n", "n.v.")]
        public void CorrectedValuesAndNtuFollowTheInitFile(string segments, string ntu)
        {
            // Channel 1 gets basic 30, black 1 and white 41, so (30 - 1) / (41 - 1) = 0.725.
            using (new SettingsFiles("BlackRef=1;1;1;1;1;1\nWhiteRef=41;51;31;6;2;91\n" + segments))
            using (App app = AquaSensor("30;40;20;3;1;60"))
            {
                app.Click("btnAS7261ReadOnce");
                Assert.Equal("0.725", app.Text("tbCorrCh1"));
                Assert.Equal("0.656", app.Text("tbCorrCh6"));
                // With only the first segment (0 to 0.5), 0.656 lies in no segment, so
                // calculateNtu returns false and the box shows "n.v.".
                Assert.Equal(ntu, app.Text("tbxNtu"));
            }
        }
    }
}
