/*
 * Checks that Connect identifies the device and reports it in the status bar, the device box and
 * the currentDevice field. It also checks that an I2C id nobody answers leaves the form
 * unconnected.
 */
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class ConnectTests
    {
        [Theory]
        [InlineData("AS7264N", "AS7264N", DeviceNames.AS7264N)] // CHIP_ID, the name chosen tells the N types apart
        [InlineData("AS7263", "AS7262", DeviceNames.AS7263)]    // HW_VERSION names the virtual types, whatever was chosen
        public void ConnectDetectsTheDeviceType(string board, string chosen, DeviceNames detected)
        {
            using (App app = new App(board).Connect(chosen))
            {
                Assert.True((bool)app.Field("ftdiConnected"));
                Assert.Contains("FTDI device connected, device: " + detected, app.Status);
                Assert.Equal(detected, app.Field("currentDevice"));
                Assert.Equal(detected.ToString(), app.Get<ComboBox>("cmbDeviceSelect").SelectedItem);
                Assert.True(app.Get<Button>("btnDevInit").Enabled);
            }
        }

        [Fact]
        public void ConnectToAnIdNobodyAcknowledgesReportsIt()
        {
            // The second Connect argument is the device id typed in; nothing answers at 48, so
            // ftdiConnected stays false and the status says why.
            using (App app = new App("AS7262").Connect("AS7262", "48"))
            {
                Assert.False((bool)app.Field("ftdiConnected"));
                Assert.Contains("no i2c acknowledge", app.Status);
            }
        }
    }
}
