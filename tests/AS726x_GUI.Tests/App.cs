using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using AS726x_GUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AS726x_GUI.Tests
{
    /// <summary>The program's main window as Program starts it, on the stand-in board the settings describe.</summary>
    internal sealed class App : IDisposable
    {
        public readonly Form1 Form;

        /// <summary>
        /// Settings reach Form1 only through process-wide environment variables, so they must be
        /// set before it is built. A null argument removes the variable, so no setting carries over
        /// from an earlier test. Tests run one at a time for this reason.
        /// </summary>
        public App(string sensor = "AS7262", string light = null, string fw = null, string temp = null, string extTemp = null, bool aquaSensor = false)
        {
            Environment.SetEnvironmentVariable("AS726X_SENSOR", sensor);
            Environment.SetEnvironmentVariable("AS726X_LIGHT", light);
            Environment.SetEnvironmentVariable("AS726X_FW", fw);
            Environment.SetEnvironmentVariable("AS726X_TEMP", temp);
            Environment.SetEnvironmentVariable("AS726X_EXT_TEMP", extTemp);
            Environment.SetEnvironmentVariable("AS726X_AQUASENSOR", aquaSensor ? "1" : null);
            // Show raises Load, so the form is in the state a user first sees before any test step
            // runs.
            Form = new Form1();
            Form.Show();
        }

        public T Get<T>(string name) where T : Control
        {
            // Find also searches nested containers. An unknown name throws on [0], and a control
            // of another type throws on the cast.
            return (T)Form.Controls.Find(name, true)[0];
        }

        public string Text(string name)
        {
            return Get<Control>(name).Text;
        }

        public object Field(string name)
        {
            // Private fields are reached by name, so a renamed field makes GetField return null
            // and this throws.
            return typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        /// <summary>The control, with its tab page brought to the front.</summary>
        public T Shown<T>(string name) where T : Control
        {
            // PerformClick does nothing on a button that cannot be selected, which includes one on
            // a tab page that is not shown. Every tab page around the control is selected, from
            // the inside outwards.
            for (Control parent = Get<T>(name).Parent; parent != null; parent = parent.Parent)
            {
                if (parent is TabPage)
                {
                    ((TabControl)parent.Parent).SelectedTab = (TabPage)parent;
                }
            }
            return Get<T>(name);
        }

        /// <summary>Clicks a button as a user does: on its tab page.</summary>
        public void Click(string button)
        {
            Shown<Button>(button).PerformClick();
            // Lets queued messages, such as posted updates, run before the test checks the result.
            Application.DoEvents();
        }

        public string Status
        {
            get { return Text("rtbStatus"); }
        }

        /// <summary>Picks the device in the combo box and connects to the cable.</summary>
        public App Connect(string device, string id = "49")
        {
            Get<ComboBox>("cmbDeviceSelect").SelectedItem = device;
            // The ID is entered as text. "49" is the ID the board answers; ConnectTests shows that
            // another ID gets no acknowledge.
            Get<TextBox>("txtScottyDevID").Text = id;
            Click("btnFTDIConnect");
            return this;
        }

        /// <summary>Connects and clicks Device Init.</summary>
        public App Init(string device)
        {
            Connect(device);
            Click("btnDevInit");
            return this;
        }

        /// <summary>A virtual register of the board, read the way the program reads it.</summary>
        public byte Virtual(byte addr)
        {
            // Reads through the form's own VirtualRegister, so the read uses the same bridge and
            // protocol as the program.
            return ((VirtualRegister)Field("virtualRegister")).Read(addr);
        }

        /// <summary>A direct register of the board (N types), or of the device at that I2C address.</summary>
        public byte Direct(byte addr, byte device = 0x49)
        {
            // Reads the register directly over the bridge, without the virtual register protocol.
            byte value;
            ((FTDI_I2C.I2CBridge)Field("myI2C")).ReadSingleReg(device, addr, out value);
            return value;
        }

        /// <summary>The value the register grid shows for the register of that name.</summary>
        public object GridValue(string register)
        {
            foreach (DataGridViewRow row in Get<DataGridView>("dataGridViewRegs").Rows)
            {
                // Column 1 holds the register name and column 3 its value. A name missing from the
                // grid gives null.
                if ((string)row.Cells[1].Value == register)
                {
                    return row.Cells[3].Value;
                }
            }
            return null;
        }

        /// <summary>Runs the action, closing the message box it opens; returns the box's caption.</summary>
        public string CloseMessageBox(Action action)
        {
            // The caption is null when no other form opened while the action ran. This is how a
            // test asserts that no message box appeared.
            return Answer(action, dialog => dialog.Close());
        }

        /// <summary>Runs the action, typing the path into the file dialog it opens and accepting it.</summary>
        public void AnswerFileDialog(string path, Action action)
        {
            Answer(action, dialog =>
            {
                // This relies on the dialog's focused control being the file name box.
                dialog.ActiveControl.Text = path;
                dialog.AcceptButton.PerformClick();
            });
        }

        private string Answer(Action action, Action<Form> answer)
        {
            string caption = null;
            // A modal dialog runs its own message loop inside action(). The Windows Forms timer
            // ticks in that loop, so the box is answered on the same thread.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // Any open form other than the main window counts as the dialog. Only the
                        // first one is answered: once caption is set, later ticks do nothing.
                        if (form != Form && caption == null)
                        {
                            caption = form.Text;
                            answer(form);
                            break;
                        }
                    }
                };
                timer.Start();
                // This blocks until the dialog closes. The timer is disposed when the using block
                // ends, so it never fires during later tests.
                action();
            }
            return caption;
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public bool Pump(Func<bool> done, int ms = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked once more after the loop, so a condition that becomes true
            // at the deadline still returns true. The 10 ms sleep keeps the loop from spinning.
            while (!done() && watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return done();
        }

        public void Dispose()
        {
            // Close comes before Dispose so the form's closing handlers run.
            Form.Close();
            Form.Dispose();
        }
    }
}
