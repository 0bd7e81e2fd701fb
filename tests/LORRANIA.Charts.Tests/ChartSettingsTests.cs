using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Media;
using LORRANIA.Charts.Wpf;
using OxyPlot;
using Xunit;

namespace LORRANIA.Charts.Tests
{
    public class ChartSettingsTests
    {
        /// <summary>
        /// WPF controls need an STA thread. The failure is caught there and thrown again on the
        /// test thread with its stack kept; left uncaught, it would end the process.
        /// </summary>
        private static void RunOnSta(Action body)
        {
            Exception error = null;
            var thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        [WpfFact]
        public void MountingChartSettingsReadFromXmlApplyToTheChartsModel()
        {
            RunOnSta(() =>
            {
                var stored = new MountingChartSettings { RotateChart = true };
                stored.ForceAxis.Title = "kN";
                stored.ForceAxis.Maximum = 900;
                stored.ForceAxis.StringFormat = "{0:0}";
                stored.ActualForce.PenColor = Colors.Orange;
                var settings = MountingChartSettings.FromXml(stored.ToXml());

                // AarMinForce gives the force of the minimum line: two points at 100, from
                // distance 0 to 8.
                var chart = new MountingChart { AarMinForce = 100 };
                settings.ApplyChartSettings(chart);

                // Rotated: force runs along X, with the force axis' settings.
                Assert.Equal("Force", chart.ChartDataSeries.DataFieldX);
                // Rotated, the template series also puts distance on Y.
                Assert.Equal("Distance", chart.TemplateDataSeries.DataFieldY);
                Assert.Equal("kN", chart.XAxis.Title);
                Assert.Equal(900, chart.XAxis.Maximum);
                Assert.Equal("0.#", chart.XAxis.StringFormat);
                // Only the force axis was set, so the distance axis keeps its own title.
                Assert.Equal("Inches", chart.YAxis.Title);
                // The WPF colour comes through as the matching OxyPlot colour.
                Assert.Equal(OxyColors.Orange, chart.ChartDataSeries.Color);
                // The cursor style is applied to the textX element of the chart.
                Assert.Same(chart.DataCursorStyle, ((System.Windows.Controls.TextBlock)chart.FindName("textX")).Style);
                // The minimum force line spans the distance axis.
                Assert.Equal(new[] { "0/100", "8/100" }, chart.MinimumForceData.Select(p => $"{p.Distance}/{p.Force}"));
            });
        }

        [WpfFact]
        public void TrendChartSettingsReadFromXmlApplyToTheChart()
        {
            RunOnSta(() =>
            {
                // PenColor is read from ARGB bytes: 255, 0, 0, 255 is opaque blue. Settings
                // missing from the XML keep their defaults.
                var settings = TrendChartSettings.FromXml(
                    "<TrendChartSettings><XAxis><Title>Axles</Title><Maximum>50</Maximum></XAxis>" +
                    "<MaximumForce><PenColor><A>255</A><R>0</R><G>0</G><B>255</B></PenColor><Thickness>3</Thickness></MaximumForce></TrendChartSettings>");

                var chart = new TrendChart();
                settings.ApplyChartSettings(chart);

                Assert.Equal("Axles", chart.XAxisText);
                Assert.Equal(50, chart.XAxisMaximum);
                Assert.Equal(Colors.Blue, ((SolidColorBrush)chart.MaxForceColor).Color);
                Assert.Equal(3, chart.MaxForceThickness);
                Assert.Equal(200, chart.YAxisMaximum);
            });
        }
    }
}
