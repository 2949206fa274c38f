/*
 * Checks the register grid. It shows values as of its last refresh and accepts hex edits only for
 * writable registers. Update writes the edits and moves the integration-time controls to match.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace AS726x_GUI.Tests
{
    public class RegisterTableTests
    {
        /// <summary>Types text into the value cell of a register as a user does.</summary>
        private static DataGridViewCell Type(App app, string register, string text)
        {
            // Finds the row whose column 1 holds the register name and edits column 3 through the
            // editing control, so the grid's own checks run; returns null when no row matches.
            DataGridView grid = app.Get<DataGridView>("dataGridViewRegs");
            foreach (DataGridViewRow row in grid.Rows)
            {
                if ((string)row.Cells[1].Value == register)
                {
                    grid.CurrentCell = row.Cells[3];
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = text;
                    grid.EndEdit();
                    return row.Cells[3];
                }
            }
            return null;
        }

        [Fact]
        public void RefreshReadsTheRegisters()
        {
            using (App app = new App("AS7263").Init("AS7263"))
            {
                ((VirtualRegister)app.Field("virtualRegister")).Write(0x05, 0x22);
                // Writing the register directly leaves the grid at the init value 65 until Refresh
                // reads it again.
                Assert.Equal((byte)65, app.GridValue("INT_T"));
                app.Click("btnRegTableRefresh");
                Assert.Equal((byte)0x22, app.GridValue("INT_T"));
            }
        }

        [Fact]
        public void EditsAreCheckedAndUpdateWritesThem()
        {
            using (App app = new App("AS7263").Init("AS7263"))
            {
                DataGridViewCell intTime = Type(app, "INT_T", "1D");
                Assert.Equal((byte)0x1D, intTime.Value);
                // An accepted edit turns the cell SkyBlue.
                Assert.Equal(Color.SkyBlue, intTime.Style.BackColor);
                Assert.Equal(65, app.Virtual(0x05)); // not written before Update

                Assert.Equal((byte)0x3F, Type(app, "HW_VERSION_LO", "12").Value); // read-only
                Assert.Equal((byte)0x00, Type(app, "LED_CONTROL", "G7").Value);   // no hex

                app.Click("btnRegTableUpdate");
                // 0x1D is 29 steps of 2.8 ms, which is 81.2 ms; the scroll bar holds steps minus
                // one, 28.
                Assert.Equal(0x1D, app.Virtual(0x05));
                // HW_VERSION_LO keeps its read value 0x3F after Update.
                Assert.Equal(0x3F, app.Virtual(0x01));
                Assert.Equal(28, app.Get<HScrollBar>("hScrIntTime").Value);
                Assert.Equal(81.2m, app.Get<NumericUpDown>("nudIntTime").Value);
            }
        }
    }
}
