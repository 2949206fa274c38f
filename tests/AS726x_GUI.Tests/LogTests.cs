/*
 * Checks the CSV log. A file is chosen through the open dialog, then one single and two continuous
 * readings are logged. Saving writes a header and one semicolon-separated line per sample, with
 * the last line matching the form; without an opened log, nothing is written.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class LogTests
    {
        /// <summary>
        /// The column argument is the field of a log line that holds the shown box's value: the
        /// sixth raw count for AS7262 and the CCT for AS7261.
        /// </summary>
        [Theory]
        [InlineData("AS7262", "btnSensorDataReadOnce", "btnSensorDataReadCont", "chkContSampleStop", "txtContSampleStopVal", "txtSensorData6", 6)]
        [InlineData("AS7261", "btnAS7261ReadOnce", "btnAS7261ReadContinuous", "chkAS7261ContSampleStop", "txtAS7261ContSampleStopVal", "tbCalCCT", 23)]
        public void SavedLogHoldsTheHeaderAndTheSamples(string device, string once, string continuous, string stop, string stopAfter, string shown, int column)
        {
            string path = Path.Combine(Path.GetTempPath(), "as726x-log-" + device + ".csv");
            // Deleting first stops a file from an earlier run from adding lines.
            File.Delete(path);
            using (App app = new App(device, "10;20;30;40;50;60").Init(device))
            {
                app.AnswerFileDialog(path, () => app.Click("btnOpenLogFile"));
                Assert.Equal(path, app.Text("txtLogFilePath"));
                app.Click(once);
                app.Get<CheckBox>(stop).Checked = true;
                app.Get<TextBox>(stopAfter).Text = "2";
                app.Click(continuous);
                // Pump waits until the button text returns to Read Continuous, which happens after
                // the two continuous samples.
                Assert.True(app.Pump(() => app.Text(continuous) == "Read Continuous"));
                app.Click("btnSaveLogFile");

                string[] lines = File.ReadAllLines(path);
                // One header line plus samples 1, 2 and 3.
                Assert.Equal(4, lines.Length);
                Assert.StartsWith("Sample num;", lines[0]);
                Assert.Equal(new[] { "1", "2", "3" }, lines.Skip(1).Select(l => l.Split(';')[0]));
                Assert.Equal(app.Text(shown), lines[3].Split(';')[column]);
                Assert.Contains("Log saved to " + path + ": 3 samples", app.Status);
            }
        }

        [Fact]
        public void SavingWithoutAnOpenedLogWritesNothing()
        {
            using (App app = new App("AS7263").Init("AS7263"))
            {
                app.Click("btnSensorDataReadOnce");
                app.Click("btnSaveLogFile");
                Assert.Contains("No log file opened", app.Status);
                Assert.Equal("", app.Text("txtLogFilePath"));
            }
        }
    }
}
