/*
 * Draws three optional charts from the measurement data held in sensor. Each checkbox handler
 * shows or hides its chart and, when checked, rebuilds the chart's series from scratch. A chart
 * therefore shows the data as it stood at the moment its box was checked.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using AS726x_iSPI_GUI;

namespace AS726x_GUI
{
    public partial class Form1 : Form
    {
        /// <summary>The raw values of the samples taken, one line a channel.</summary>
        private void cbxLineGraph_CheckedChanged(object sender, EventArgs e)
        {
            chartLineGraph.Visible = cbxLineGraph.Checked;
            if (!cbxLineGraph.Checked)
            {
                return;
            }
            // There is one series per channel, named after the channel label's text, so the series
            // count follows ChannelLabels (six).
            Label[] channels = ChannelLabels;
            chartLineGraph.Series.Clear();
            for (int ch = 0; ch < channels.Length; ch++)
            {
                Series series = new Series(channels[ch].Text) { ChartType = SeriesChartType.Line };
                foreach (CurrentMeasVal measVal in sensor.CurrentMeasValList)
                {
                    // The x value is the point's position, 1 for the first sample. With three
                    // stored samples, a channel's line runs over x = 1, 2 and 3.
                    series.Points.AddXY(series.Points.Count + 1, measVal._rawValues[ch]);
                }
                chartLineGraph.Series.Add(series);
            }
        }

        /// <summary>The current raw values, one column a channel.</summary>
        private void cbxSpectrum_CheckedChanged(object sender, EventArgs e)
        {
            chartSpectrum.Visible = cbxSpectrum.Checked;
            if (!cbxSpectrum.Checked)
            {
                return;
            }
            Label[] channels = ChannelLabels;
            chartSpectrum.Series.Clear();
            for (int ch = 0; ch < channels.Length; ch++)
            {
                Series series = new Series(channels[ch].Text) { ChartType = SeriesChartType.Column };
                // Each channel is its own one-point series at x = ch + 1, so channel 1 sits at x =
                // 1.
                series.Points.AddXY(ch + 1, sensor.CurrentMeasVal._rawValues[ch]);
                chartSpectrum.Series.Add(series);
            }
        }

        /// <summary>The current CIE 1931 x, y of an AS7261.</summary>
        private void cbxColorSpaceAs7261_CheckedChanged(object sender, EventArgs e)
        {
            chartColorSpaceAs7261.Visible = cbxColorSpaceAs7261.Checked;
            if (!cbxColorSpaceAs7261.Checked)
            {
                return;
            }
            chartColorSpaceAs7261.Series.Clear();
            float[] xy = sensor.CurrentMeasVal._cal_xy1931;
            // Without calibrated x, y values, the chart is left empty after the Clear above.
            if (xy != null)
            {
                Series series = new Series("x, y") { ChartType = SeriesChartType.Point };
                series.Points.AddXY(xy[0], xy[1]);
                chartColorSpaceAs7261.Series.Add(series);
            }
        }
    }
}
