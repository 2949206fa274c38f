/*
 * Checks single and continuous measurements on boards with fixed light levels. It covers raw
 * counts, calibrated and basic values, and the AS7261 colour values with lux and CCT. It also
 * covers marking of out-of-range and saturated values, the channels each N-type bank reads, and
 * how a continuous run stops, pauses or ends on a lost connection.
 */
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class MeasurementTests
    {
        /// <summary>
        /// Reads the six boxes named prefix1 to prefix6, in channel order.
        /// </summary>
        private static string[] Texts(App app, string prefix)
        {
            string[] texts = new string[6];
            for (int i = 0; i < 6; i++)
            {
                texts[i] = app.Text(prefix + (i + 1));
            }
            return texts;
        }

        [Fact]
        public void ReadOnceShowsRawCalibratedAndBasicValues()
        {
            // 182 ms at gain 3.7x: raw = light x 673.4
            using (App app = new App("AS7262", "10;20;30;40;50;60").Init("AS7262"))
            {
                app.Click("btnSensorDataReadOnce");
                // 10 × 673.4 = 6734 and so on. Calibrated values show one decimal and basic values
                // two, both equal to the light level.
                Assert.Equal(new[] { "6734", "13468", "20202", "26936", "33670", "40404" }, Texts(app, "txtSensorData"));
                Assert.Equal(new[] { "10.0", "20.0", "30.0", "40.0", "50.0", "60.0" }, Texts(app, "txtSensorCdata"));
                Assert.Equal(new[] { "10.00", "20.00", "30.00", "40.00", "50.00", "60.00" }, Texts(app, "txtSensorBdata"));
                Assert.Equal("1", app.Text("txtSampleNumber"));
                Assert.False(app.Get<Panel>("panSaturation").Visible);
            }
        }

        [Fact]
        public void ReadOnceOfAnAs7261ShowsItsColourValues()
        {
            using (App app = new App("AS7261", "40;50;30;5;1;90").Init("AS7261"))
            {
                app.Click("btnAS7261ReadOnce");
                // Again 673.4 counts per unit of light: 5 gives 3367, 1 gives 673.4 shown as 673,
                // and 90 gives 60606.
                Assert.Equal(new[] { "26936", "33670", "20202", "3367", "673", "60606" }, Texts(app, "tbCh"));
                // The calibrated X, Y and Z are the first three light levels.
                Assert.Equal(new[] { "40.0", "50.0", "30.0" }, new[] { app.Text("tbCalX"), app.Text("tbCalY"), app.Text("tbCalZ") });
                // With X + Y + Z = 120, x = 40 / 120 and y = 50 / 120.
                Assert.Equal(new[] { "0.333", "0.417" }, new[] { app.Text("tb1931x"), app.Text("tb1931y") });
                // u' = 4X / (X + 15Y + 3Z) = 160 / 880 and v' = 9Y / 880 = 450 / 880.
                Assert.Equal(new[] { "0.182", "0.511" }, new[] { app.Text("tbup"), app.Text("tbvp") });
                // The 1960 u equals u', and v = 6Y / 880 = 300 / 880, two thirds of v'.
                Assert.Equal(new[] { "0.182", "0.341" }, new[] { app.Text("tbu"), app.Text("tbv") });
                // Lux equals Y, which is 50; McCamy's formula on x 0.333 and y 0.417 gives about
                // 5481 K.
                Assert.Equal(new[] { "50", "5481" }, new[] { app.Text("tbCalLux"), app.Text("tbCalCCT") });
                Assert.Equal("90.00", app.Text("tbBasicCh6"));
                Assert.False(app.Get<Label>("lblCalibDataOutOfRange").Visible);
                // firmware 11 on: lux and CCT are 16-bit, high byte in the lower register, as the register grid shows
                Assert.Equal((byte)(5481 >> 8), app.GridValue("CAL_CCT_HIGH"));
                Assert.Equal((byte)(5481 & 0xFF), app.GridValue("CAL_CCT_LOW"));
                Assert.Equal((byte)50, app.GridValue("CAL_LUX_LOW"));
            }
        }

        [Fact]
        public void CalibratedValuesOutOfRangeAreMarked()
        {
            // x 0.5, y 0.18: McCamy's CCT is far beyond the 16-bit register
            using (App app = new App("AS7261", "50;18;32;1;1;1").Init("AS7261"))
            {
                app.Click("btnAS7261ReadOnce");
                Assert.Equal("n.n.", app.Text("tbCalCCT"));
                Assert.True(app.Get<Label>("lblCalibDataOutOfRange").Visible);
                Assert.Equal(System.Drawing.Color.Red, app.Get<Label>("lblCalibDataOutOfRange").ForeColor);
            }
        }

        [Fact]
        public void SaturatedChannelsShowNotANumber()
        {
            // Channel 6 at 900 means 900 × 673.4 = 606060 counts, far past 16 bits, so only
            // channel 6 shows n.n. and channel 5 keeps its values.
            using (App app = new App("AS7261", "40;50;30;5;1;900").Init("AS7261"))
            {
                app.Click("btnAS7261ReadOnce");
                Assert.True(app.Get<Panel>("panSaturationAS7261").Visible);
                Assert.Equal("n.n.", app.Text("tbCh6"));
                Assert.Equal("n.n.", app.Text("tbBasicCh6"));
                Assert.Equal("673", app.Text("tbCh5"));
                Assert.Equal("1.00", app.Text("tbBasicCh5"));
            }
        }

        [Fact]
        public void ShortIntegrationSaturatesBelowFullScale()
        {
            // 10 steps of 2.8 ms saturate at 10 x 1024 counts
            using (App app = new App("AS7262", "100;1;1;1;1;1").Init("AS7262"))
            {
                app.Get<NumericUpDown>("nudIntTime").Value = 28m;
                app.Click("btnSensorDataReadOnce");
                // 100 × 3.7 × 28 = 10360 is above the 10240 limit, so the count is still shown and
                // the saturation panel appears as well.
                Assert.Equal("10360", app.Text("txtSensorData1"));
                Assert.True(app.Get<Panel>("panSaturation").Visible);
            }
        }

        /// <summary>
        /// Each count is about 716.8 × the light level, and an empty box marks a channel the chosen
        /// bank does not read. For AS7261N, bank 0 skips channels 3 and 5, and bank 1 skips 4 and
        /// 6.
        /// </summary>
        [Theory]
        // the N types put channels in their four data registers by bank; all channels takes both banks
        [InlineData("AS7261N", "rbBANK0", "717;1434;;2867;;4301")]
        [InlineData("AS7261N", "rbBANK1", "717;1434;2150;;3584;")]
        [InlineData("AS7264N", "rbBANK0", "717;1434;;2867;3584;")]
        [InlineData("AS7264N", "rbBANK2", "717;1434;2150;2867;3584;4301")]
        public void NTypesReadTheChannelsOfTheBank(string device, string bank, string expected)
        {
            using (App app = new App(device, "1;2;3;4;5;6").Init(device))
            {
                app.Get<RadioButton>(bank).Checked = true;
                app.Click("btnSensorDataReadOnce");
                Assert.Equal(expected, string.Join(";", Texts(app, "txtSensorData")));
            }
        }

        [Fact]
        public void ReadContinuousStopsAfterNSamples()
        {
            using (App app = new App("AS7263").Init("AS7263"))
            {
                // At 28 ms each sample is short, so three samples pass quickly.
                app.Get<NumericUpDown>("nudIntTime").Value = 28m;
                app.Get<CheckBox>("chkContSampleStop").Checked = true;
                app.Get<TextBox>("txtContSampleStopVal").Text = "3";
                app.Click("btnSensorDataReadCont");
                // While the run is going, the button offers Pause.
                Assert.Equal("Pause", app.Text("btnSensorDataReadCont"));
                Assert.True(app.Pump(() => app.Text("btnSensorDataReadCont") == "Read Continuous"));
                Assert.Equal("3", app.Text("txtSampleNumber"));
            }
        }

        [Fact]
        public void UnpluggingTheCableStopsAContinuousMeasurement()
        {
            using (App app = new App("AS7262").Init("AS7262"))
            {
                // Disconnecting the bridge under a running measurement has to end the run and
                // report the error.
                app.Click("btnSensorDataReadCont");
                ((FTDI_I2C.I2CBridge)app.Field("myI2C")).Disconnect();
                Assert.True(app.Pump(() => app.Text("btnSensorDataReadCont") == "Read Continuous"));
                Assert.Contains("Communication error: ", app.Status);
            }
        }

        [Fact]
        public void ReadContinuousPausesAndAStopValueThatIsNoNumberBecomesOne()
        {
            using (App app = new App("AS7261").Init("AS7261"))
            {
                app.Get<NumericUpDown>("nudIntTime").Value = 28m;
                app.Click("btnAS7261ReadContinuous");
                // Clicking the running button pauses; the sample count must then stay the same
                // while 300 ms of messages are pumped.
                Assert.True(app.Pump(() => app.Text("txtAS7261samplesTaken") == "2"));
                app.Click("btnAS7261ReadContinuous");
                Assert.Equal("Read Continuous", app.Text("btnAS7261ReadContinuous"));
                string taken = app.Text("txtAS7261samplesTaken");
                app.Pump(() => false, 300);
                Assert.Equal(taken, app.Text("txtAS7261samplesTaken"));

                app.Get<CheckBox>("chkAS7261ContSampleStop").Checked = true;
                // A stop value that is not a number is replaced by 1, so the run ends after one
                // sample.
                app.Get<TextBox>("txtAS7261ContSampleStopVal").Text = "x";
                app.Click("btnAS7261ReadContinuous");
                Assert.True(app.Pump(() => app.Text("btnAS7261ReadContinuous") == "Read Continuous"));
                Assert.Equal("1", app.Text("txtAS7261ContSampleStopVal"));
            }
        }
    }
}
