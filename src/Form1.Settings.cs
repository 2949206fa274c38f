/*
 * Loads configuration from two files beside the executable and tunes the measurement settings.
 * readInitFile fills flags, count limits, black and white references and NTU segments, and
 * readTempCompSheet builds the per-degree table in sensor.TempComp; both rely on parseNumbers,
 * which demands an exact count of values. cbxCh_CheckedChanged keeps channelSelection in step with
 * the six checkboxes. detectOptimizedSettings combines that selection with the MinCounts and
 * MaxCounts limits loaded from the init file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AS726x_iSPI_GUI;

namespace AS726x_GUI
{
    public partial class Form1 : Form
    {
        private Label[] ChannelLabels
        {
            // A new array is built on each get, in channel order; index 0 is channel 1.
            get { return new[] { lblCh1, lblCh2, lblCh3, lblCh4, lblCh5, lblCh6 }; }
        }

        /// <summary>';'-separated numbers, exactly count of them.</summary>
        private static float[] parseNumbers(string text, int count)
        {
            // InvariantCulture makes '.' the decimal separator on every locale. An empty entry,
            // such as the one after a trailing ';', fails float.Parse with a FormatException.
            float[] numbers = text.Split(';').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            // Example: "1;2;3" with a count of 4 parses three numbers and throws here.
            if (numbers.Length != count)
            {
                throw new FormatException("Expected " + count + " values: " + text);
            }
            return numbers;
        }

        /// <summary>
        /// Reads init_file.txt beside the program: Key=Value lines, # comments.
        /// </summary>
        /// <returns>0 if success, 1 if the file is missing, 2 if a line is malformed</returns>
        private int readInitFile()
        {
            string path = Path.Combine(Application.StartupPath, "init_file.txt");
            if (!File.Exists(path))
            {
                return 1;
            }
            // NTU segments are gathered locally and stored only after the whole file has been
            // read, so a failing file keeps the previous list. Settings from lines before the
            // failing one are already applied.
            List<NtuCalcParam> ntuCalcParams = new List<NtuCalcParam>();
            try
            {
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    // A line without '=' has no keyValue[1] and throws IndexOutOfRangeException,
                    // which the catch turns into 2. Only the text between the first and second '='
                    // is taken as the value.
                    string[] keyValue = line.Split('=');
                    string value = keyValue[1].Trim();
                    switch (keyValue[0].Trim())
                    {
                        case "UsingTempComp":
                            UsingTempComp = bool.Parse(value);
                            break;
                        case "DetectOptimizedSettings":
                            enableDetOptSettings = bool.Parse(value);
                            break;
                        case "MaxCounts":
                            sensor.MaxCounts = int.Parse(value);
                            break;
                        case "MinCounts":
                            sensor.MinCounts = int.Parse(value);
                            break;
                        case "BlackRef":
                            sensor.BlackRefVal = parseNumbers(value, 6);
                            break;
                        case "WhiteRef":
                            sensor.WhiteRefVal = parseNumbers(value, 6);
                            break;
                        case "Ntu":
                            // Each Ntu line adds one segment, in file order. calculateNtu takes
                            // the first segment whose range holds the value, so overlapping
                            // segments resolve to the earlier line.
                            float[] ntu = parseNumbers(value, 4);
                            ntuCalcParams.Add(new NtuCalcParam { min = ntu[0], max = ntu[1], slope = ntu[2], offset = ntu[3] });
                            break;
                        default:
                            return 2;
                    }
                }
            }
            catch (Exception)
            {
                return 2;
            }
            sensor.NtuCalcParamList = ntuCalcParams;
            return 0;
        }

        /// <summary>
        /// Reads temperature_compensation_sheet.csv beside the program: one row a whole degree,
        /// temperature;f1;..;f6. Its first and last rows bound the range.
        /// </summary>
        /// <returns>0 if success, 1 if the file is missing, 2 if a row is malformed</returns>
        private int readTempCompSheet()
        {
            string path = Path.Combine(Application.StartupPath, "temperature_compensation_sheet.csv");
            if (!File.Exists(path))
            {
                return 1;
            }
            try
            {
                // Blank lines are skipped. Every other row must have exactly seven numbers: the
                // temperature, then six channel factors.
                float[][] rows = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => parseNumbers(l, 7)).ToArray();
                TempCompensation comp = new TempCompensation();
                // The cast truncates, so a temperature written as 24.9 becomes 24.
                comp.temperature = rows.Select(row => (int)row[0]).ToArray();
                comp.compValue = new float[rows.Length, 6];
                for (int i = 0; i < rows.Length; i++)
                {
                    for (int ch = 0; ch < 6; ch++)
                    {
                        comp.compValue[i, ch] = rows[i][ch + 1];
                    }
                }
                // The bounds come from the first and last rows, not from a search. The rows must
                // therefore run in ascending whole degrees without gaps, because
                // calculateBasicValues maps a temperature to row temperature - tempMin. An empty
                // sheet fails First() and returns 2.
                comp.tempMin = comp.temperature.First();
                comp.tempMax = comp.temperature.Last();
                comp.isTempComp = true;
                // TempComp is assigned only after the table is complete, so a malformed sheet
                // leaves the previous TempComp in place.
                sensor.TempComp = comp;
            }
            catch (Exception)
            {
                return 2;
            }
            return 0;
        }

        private void cbxCh_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox[] boxes = { cbxCh1, cbxCh2, cbxCh3, cbxCh4, cbxCh5, cbxCh6 };
            for (int i = 0; i < boxes.Length; i++)
            {
                channelSelection[i] = boxes[i].Checked ? 1 : 0;
            }
        }

        /// <summary>
        /// Measures and steps the gain, then the integration time, down while the highest selected channel is
        /// above MaxCounts and up while it is below MinCounts. The widgets follow and write the registers.
        /// </summary>
        /// <returns>0 if the value lies between, 1 if a measurement fails, 2 if a limit is hit</returns>
        private int detectOptimizedSettings(Sensor sensor, int[] channelSelection)
        {
            // At most 20 adjustments are made. If the window is not reached by then, the loop ends
            // and returns 2, the same as when a limit is hit.
            for (int step = 0; step < 20; step++)
            {
                ushort[] rawValues;
                if (measure(true) > 0 || getRawMeasVal(out rawValues) > 0)
                {
                    writeStatus("Automatic settings: measurement failed");
                    return 1;
                }
                // Takes the highest raw count among the selected channels only. At least one
                // channel must be selected, or Max has no element.
                int highest = rawValues.Where((raw, ch) => channelSelection[ch] > 0).Max();
                int intTimeRegVal = hScrIntTime.Value + 1;
                if (highest >= sensor.MinCounts && highest <= sensor.MaxCounts)
                {
                    return 0;
                }
                if (highest > sensor.MaxCounts)
                {
                    if (cmbALSGain.SelectedIndex > 0)
                    {
                        cmbALSGain.SelectedIndex--;
                    }
                    else if (intTimeRegVal > sensor.MinIntTime)
                    {
                        // The gain is lowered first, down to index 0, and only then is the time
                        // halved, never below MinIntTime. With a register value of 10 and a
                        // MinIntTime of 1, the time becomes 5 x BaseTime.
                        nudIntTime.Value = (decimal)(Math.Max(intTimeRegVal / 2, sensor.MinIntTime) * sensor.BaseTime);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    if (cmbALSGain.SelectedIndex < sensor.MaxGain)
                    {
                        cmbALSGain.SelectedIndex++;
                    }
                    else if (intTimeRegVal < sensor.MaxIntTime)
                    {
                        // The gain is raised first until its index reaches MaxGain, and only then
                        // is the register value doubled, capped at MaxIntTime.
                        nudIntTime.Value = (decimal)(Math.Min(intTimeRegVal * 2, sensor.MaxIntTime) * sensor.BaseTime);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            writeStatus("Automatic settings: no gain and integration time bring the selected channels between " +
                sensor.MinCounts + " and " + sensor.MaxCounts);
            return 2;
        }

        /// <summary>
        /// The coefficients tab: one row a channel with its black and white reference.
        /// </summary>
        private void initDgvCoefficients()
        {
            dgvCoefficients.Rows.Clear();
            for (int ch = 0; ch < 6; ch++)
            {
                // Row i shows channel i's label with BlackRefVal[i] and WhiteRefVal[i], so both
                // arrays need six entries.
                dgvCoefficients.Rows.Add(ChannelLabels[ch].Text, sensor.BlackRefVal[ch], sensor.WhiteRefVal[ch]);
            }
        }
    }
}
