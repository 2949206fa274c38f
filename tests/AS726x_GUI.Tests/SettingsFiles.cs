/*
 * Writes init_file.txt and temperature_compensation_sheet.csv in the program's startup folder for
 * one test and puts the earlier contents back afterwards. Tests create it before the App and
 * dispose it after the App.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace AS726x_GUI.Tests
{
    /// <summary>Puts an init file and a compensation sheet beside the program; restores the shipped ones.</summary>
    internal sealed class SettingsFiles : IDisposable
    {
        /// <summary>
        /// Maps each full path to its content before the test, or to null when the file did not
        /// exist.
        /// </summary>
        private readonly Dictionary<string, string> shipped = new Dictionary<string, string>();

        /// <summary>
        /// A null argument means the file is absent during the test.
        /// </summary>
        public SettingsFiles(string initFile, string sheet = null)
        {
            Put("init_file.txt", initFile);
            Put("temperature_compensation_sheet.csv", sheet);
        }

        private void Put(string name, string content)
        {
            string path = Path.Combine(Application.StartupPath, name);
            // The earlier content is saved before any overwrite so that Dispose can restore it.
            shipped[path] = File.Exists(path) ? File.ReadAllText(path) : null;
            if (content == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, content);
            }
        }

        /// <summary>
        /// Writes each saved content back, or deletes the file when there was none before.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, string> file in shipped)
            {
                if (file.Value == null)
                {
                    File.Delete(file.Key);
                }
                else
                {
                    File.WriteAllText(file.Key, file.Value);
                }
            }
        }
    }
}
