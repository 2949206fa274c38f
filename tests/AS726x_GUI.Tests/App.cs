using System;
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
        private static readonly string[] Settings = { "AS726X_SENSOR", "AS726X_LIGHT", "AS726X_TEMP", "AS726X_FW", "AS726X_AQUASENSOR", "AS726X_EXT_TEMP" };
        public readonly Form1 Form;

        public App(string sensor = "AS7262", string light = null, string fw = null, string temp = null)
        {
            foreach (string name in Settings)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            Environment.SetEnvironmentVariable("AS726X_SENSOR", sensor);
            Environment.SetEnvironmentVariable("AS726X_LIGHT", light);
            Environment.SetEnvironmentVariable("AS726X_FW", fw);
            Environment.SetEnvironmentVariable("AS726X_TEMP", temp);
            Form = new Form1();
            Form.Show();
        }

        public T Get<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true)[0];
        }

        public string Text(string name)
        {
            return Get<Control>(name).Text;
        }

        public object Field(string name)
        {
            return typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        public void Click(string button)
        {
            Get<Button>(button).PerformClick();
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
            Get<TextBox>("txtScottyDevID").Text = id;
            Click("btnFTDIConnect");
            return this;
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
