/*
 * Checks the charts after measurements. The line graph keeps one point per reading in each of six
 * colour series, and the spectrum holds one column per channel. The AS7261 colour-space chart
 * plots the CIE 1931 point.
 */
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class ChartTests
    {
        [Fact]
        public void LineGraphAndSpectrumShowTheRawValues()
        {
            using (App app = new App("AS7262", "10;20;30;40;50;60").Init("AS7262"))
            {
                app.Get<CheckBox>("cbxLineGraph").Checked = true;
                app.Get<CheckBox>("cbxSpectrum").Checked = true;
                app.Click("btnSensorDataReadOnce");
                // The second reading uses 92.4 ms, which is 33 steps, so green gives 30 × 3.7 ×
                // 92.4 = 10256 after the first reading's 20202 at 182 ms.
                app.Get<NumericUpDown>("nudIntTime").Value = 92.4m;
                app.Click("btnSensorDataReadOnce");

                Chart line = app.Shown<Chart>("chartLineGraph");
                Assert.True(line.Visible);
                Assert.Equal(new[] { "V", "B", "G", "Y", "O", "R" }, line.Series.Select(s => s.Name));
                Assert.Equal(new[] { 20202.0, 10256 }, line.Series[2].Points.Select(p => p.YValues[0]));
                Chart spectrum = app.Get<Chart>("chartSpectrum");
                Assert.Equal(SeriesChartType.Column, spectrum.Series[5].ChartType);
                // The spectrum holds only the latest reading, so violet is 10 × 3.7 × 92.4 =
                // 3418.8, shown as 3419.
                Assert.Equal(new[] { 3419.0, 6838, 10256, 13675, 17094, 20513 }, spectrum.Series.Select(s => s.Points.Single().YValues[0]));

                // Unchecking the box hides the same chart object that was shown before.
                app.Get<CheckBox>("cbxLineGraph").Checked = false;
                Assert.False(line.Visible);
            }
        }

        [Fact]
        public void ColourSpaceShowsTheCie1931Point()
        {
            using (App app = new App("AS7261", "60;50;20;5;1;90").Init("AS7261"))
            {
                app.Click("btnAS7261ReadOnce");
                app.Get<CheckBox>("cbxColorSpaceAs7261").Checked = true;
                DataPoint point = app.Get<Chart>("chartColorSpaceAs7261").Series.Single().Points.Single();
                // The calibrated X, Y and Z follow the first three light levels, so x = 60 / (60 +
                // 50 + 20) and y = 50 / 130, compared to four decimals.
                Assert.Equal(60.0 / 130, point.XValue, 4);
                Assert.Equal(50.0 / 130, point.YValues[0], 4);
            }
        }
    }
}
