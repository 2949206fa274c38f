/*
 * Checks the automatic search for gain and integration time that DetectOptimizedSettings turns on.
 * Each test writes that init file through SettingsFiles and builds an App on a board with fixed
 * light levels. It then reads once and checks the gain box, the integration time, register 0x04
 * and the counts shown.
 */
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class AutoSettingsTests
    {
        /// <summary>
        /// Counts are light × gain × integration ms: 1000 × 1 × 44.8 = 44800, and 0.05 × 64 × 364 =
        /// 1164.8, shown as 1165. Times are whole 2.8 ms steps, so halving 65 steps gives 32 and
        /// then 16, which is 44.8 ms.
        /// </summary>
        [Theory]
        // too bright: gain 3.7x to 1x, then 182 ms halved twice to 44.8 ms; only channel 2 is selected
        [InlineData("1;1000;1;1;1;1", 0, 44.8, "44800")]
        // too dark: gain up to 64x, then 182 ms doubled to 364 ms
        [InlineData("0.05;0.05;0.05;0.05;0.05;0.05", 3, 364, "1165")]
        public void GainAndIntegrationTimeAreSteppedUntilTheSelectedChannelsFit(string light, int gain, decimal intTime, string ch2)
        {
            using (new SettingsFiles("DetectOptimizedSettings=true\n"))
            using (App app = new App("AS7262", light).Init("AS7262"))
            {
                app.Get<CheckBox>("cbxCh2").Checked = true;
                app.Click("btnSensorDataReadOnce");
                Assert.Equal(gain, app.Get<ComboBox>("cmbALSGain").SelectedIndex);
                Assert.Equal(intTime, app.Get<NumericUpDown>("nudIntTime").Value);
                // The gain index sits in bits 4 and 5 of virtual register 0x04, so index 3 reads
                // back as 0x30.
                Assert.Equal(gain << 4, app.Virtual(0x04) & 0x30);
                Assert.Equal(ch2, app.Text("txtSensorData2"));
            }
        }

        [Fact]
        public void NoLightHitsTheLimitAndIsReported()
        {
            using (new SettingsFiles("DetectOptimizedSettings=true\n"))
            using (App app = new App("AS7264N", "0;0;0;0;0;0").Init("AS7264N"))
            {
                // With zero light no setting fits, so the search stops at gain index 3 and 256
                // steps of 2.8 ms (716.8 ms), and no count is displayed.
                app.Click("btnSensorDataReadOnce");
                Assert.Contains("Automatic settings: no gain and integration time", app.Status);
                Assert.Equal(3, app.Get<ComboBox>("cmbALSGain").SelectedIndex);
                Assert.Equal(716.8m, app.Get<NumericUpDown>("nudIntTime").Value);
                Assert.True(app.Get<CheckBox>("cbxCh6").Checked); // nothing selected: all channels count
                Assert.Equal("", app.Text("txtSensorData1"));
            }
        }
    }
}
