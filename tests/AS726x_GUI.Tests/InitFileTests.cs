/*
 * Checks how init_file.txt and temperature_compensation_sheet.csv, both placed by SettingsFiles,
 * are read. Count limits, black and white references and NTU segments reach the Sensor object and
 * the coefficient grid. A missing or malformed init file is reported, and the sheet's factors
 * either scale the basic values or stop a read whose temperature has no row.
 */
using System.Linq;
using System.Windows.Forms;
using AS726x_iSPI_GUI;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class InitFileTests
    {
        /// <summary>
        /// Six values each, one per channel; the sixth pair, 6 and 16, appears in row 5 of the
        /// coefficient grid as W.
        /// </summary>
        private const string References = "BlackRef=1;2;3;4;5;6\nWhiteRef=11;12;13;14;15;16\n";

        [Fact]
        public void InitFileSetsLimitsReferencesAndNtuSegments()
        {
            using (new SettingsFiles("# test\nMaxCounts=40000\nMinCounts=2000\n" + References + "Ntu=0;1;100;0\nNtu=1;2;50;50\n"))
            using (App app = new App("AS7263").Init("AS7263"))
            {
                Sensor sensor = (Sensor)app.Field("sensor");
                Assert.Equal(40000, sensor.MaxCounts);
                Assert.Equal(2000, sensor.MinCounts);
                // Each Ntu line is one segment whose first field is its min, so the two lines give
                // 0 and 1.
                Assert.Equal(new[] { 0f, 1f }, sensor.NtuCalcParamList.Select(p => p.min));
                DataGridView coefficients = app.Get<DataGridView>("dgvCoefficients");
                Assert.Equal(new object[] { "W", 6f, 16f }, coefficients.Rows[5].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                Assert.DoesNotContain("Cannot read init file", app.Status);
            }
        }

        /// <summary>
        /// Null deletes the file; the other cases give only three reference values instead of six,
        /// and a line without '='.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("MaxCounts=40000\nBlackRef=1;2;3\n")]
        [InlineData("MaxCounts 40000\n")]
        public void MissingOrMalformedInitFileIsReported(string initFile)
        {
            using (new SettingsFiles(initFile))
            using (App app = new App("AS7262").Init("AS7262"))
            {
                Assert.Contains("Cannot read init file (init_file.txt)", app.Status);
            }
        }

        [Fact]
        public void CompensationSheetScalesTheBasicValues()
        {
            // Each row holds a temperature followed by six channel factors.
            string sheet = "24;1;1;1;1;1;1\n25;2;1;0.5;1;1;1\n26;1;1;1;1;1;1\n";
            using (new SettingsFiles("UsingTempComp=true\n", sheet))
            using (App app = new App("AS7262", "10;20;30;40;50;60").Init("AS7262"))
            {
                app.Click("btnSensorDataReadOnce");
                // The row for 25 is applied: 10 × 2, 20 × 1 and 30 × 0.5 give 20, 20 and 15.
                Assert.Equal(new[] { "20.00", "20.00", "15.00" }, new[] { app.Text("txtSensorBdata1"), app.Text("txtSensorBdata2"), app.Text("txtSensorBdata3") });
            }
        }

        [Fact]
        public void TemperatureOutsideTheSheetAbortsTheMeasurement()
        {
            using (new SettingsFiles("UsingTempComp=true\n", "24;1;1;1;1;1;1\n25;1;1;1;1;1;1\n"))
            using (App app = new App("AS7262", temp: "40").Init("AS7262"))
            {
                // 40 degrees lies beyond the sheet's rows for 24 and 25, so a message box stops
                // the read and no basic value is shown.
                Assert.Equal("Temperature out of range", app.CloseMessageBox(() => app.Click("btnSensorDataReadOnce")));
                Assert.Equal("", app.Text("txtSensorBdata1"));
            }
        }
    }
}
