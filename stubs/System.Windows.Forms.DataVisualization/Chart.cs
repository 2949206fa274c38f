// STAND-IN for System.Windows.Forms.DataVisualization, used off Windows: Mono's assembly of that name throws
// NotImplementedException on every collection Add. A small chart control that paints the series of its chart
// area with GDI+ (axes scaled to the points unless Minimum/Maximum are set; line, column and point types).
// Only the members the AS726x GUI calls are here.
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Only these three chart types exist in this stub, while the library's SeriesChartType enum
    /// has many more.
    /// </summary>
    public enum SeriesChartType { Point, Line, Column }

    public class Axis
    {
        public double Minimum = double.NaN;
        public double Maximum = double.NaN;
    }

    public class ChartArea
    {
        public string Name { get; set; }
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint { XValue = xValue, YValues = new[] { yValue } });
            return Count - 1;
        }
    }

    public class Series
    {
        public Series(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class ChartAreaCollection : Collection<ChartArea> { }

    /// <summary>The series of a chart; a change repaints the chart.</summary>
    public class SeriesCollection : Collection<Series>
    {
        private readonly Chart chart;

        internal SeriesCollection(Chart chart)
        {
            this.chart = chart;
        }

        protected override void InsertItem(int index, Series item)
        {
            base.InsertItem(index, item);
            chart.Invalidate();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            chart.Invalidate();
        }
    }

    public class Chart : Control
    {
        /// <summary>
        /// Series colours cycle through this fixed list of six, not through the library's default
        /// palette.
        /// </summary>
        private static readonly Color[] Palette = { Color.SteelBlue, Color.Orange, Color.Green, Color.Red, Color.Purple, Color.Brown };

        public Chart()
        {
            Series = new SeriesCollection(this);
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();
        public SeriesCollection Series { get; }

        private static void Range(Axis axis, double[] values, double autoMin, out double min, out double max)
        {
            min = !double.IsNaN(axis.Minimum) ? axis.Minimum : Math.Min(autoMin, values.DefaultIfEmpty(autoMin).Min());
            max = !double.IsNaN(axis.Maximum) ? axis.Maximum : values.DefaultIfEmpty(min + 1).Max();
            if (max <= min)
            {
                max = min + 1;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0)
            {
                return;
            }
            Graphics g = e.Graphics;
            DataPoint[] points = Series.SelectMany(s => s.Points).ToArray();
            double xMin, xMax, yMin, yMax;
            bool columns = Series.Any(s => s.ChartType == SeriesChartType.Column);
            // Every series is scaled against the axes of ChartAreas[0] only, since this stub's
            // Series has no ChartArea property for choosing another area.
            Range(ChartAreas[0].AxisX, points.Select(p => p.XValue).ToArray(), points.Select(p => p.XValue).DefaultIfEmpty(0).Min(), out xMin, out xMax);
            Range(ChartAreas[0].AxisY, points.Select(p => p.YValues[0]).ToArray(), 0, out yMin, out yMax);
            if (columns)
            {
                xMin -= 0.5;
                xMax += 0.5;
            }

            Rectangle plot = new Rectangle(50, 10, Math.Max(1, Width - 140), Math.Max(1, Height - 35));
            Func<double, float> px = x => (float)(plot.Left + (x - xMin) / (xMax - xMin) * plot.Width);
            Func<double, float> py = y => (float)(plot.Bottom - (y - yMin) / (yMax - yMin) * plot.Height);
            g.DrawRectangle(Pens.Black, plot);
            for (int i = 0; i <= 4; i++)
            {
                double y = yMin + (yMax - yMin) * i / 4, x = xMin + (xMax - xMin) * i / 4;
                g.DrawString(y.ToString("G5"), Font, Brushes.Black, 2, py(y) - 6);
                g.DrawString(x.ToString("G4"), Font, Brushes.Black, px(x) - 10, plot.Bottom + 4);
            }

            float columnWidth = plot.Width / (float)(xMax - xMin) * 0.6f;
            for (int s = 0; s < Series.Count; s++)
            {
                Color color = Palette[s % Palette.Length];
                using (Pen pen = new Pen(color, 2))
                using (Brush brush = new SolidBrush(color))
                {
                    PointF[] line = Series[s].Points.Select(p => new PointF(px(p.XValue), py(p.YValues[0]))).ToArray();
                    foreach (PointF p in line)
                    {
                        if (Series[s].ChartType == SeriesChartType.Column)
                        {
                            float bottom = py(Math.Max(yMin, 0));
                            g.FillRectangle(brush, p.X - columnWidth / 2, Math.Min(p.Y, bottom), columnWidth, Math.Abs(bottom - p.Y));
                        }
                        else if (Series[s].ChartType == SeriesChartType.Point)
                        {
                            g.FillEllipse(brush, p.X - 4, p.Y - 4, 8, 8);
                        }
                    }
                    if (Series[s].ChartType == SeriesChartType.Line && line.Length > 1)
                    {
                        g.DrawLines(pen, line);
                    }
                    // A legend entry is always drawn at the right for each series, whereas the
                    // library shows a legend only when one has been added to Chart.Legends, which
                    // this stub lacks.
                    g.FillRectangle(brush, plot.Right + 10, plot.Top + 16 * s + 3, 10, 10);
                    g.DrawString(Series[s].Name, Font, Brushes.Black, plot.Right + 24, plot.Top + 16 * s);
                }
            }
        }
    }
}
