/*
 * Example of the chart library: a Heatmap of a small table with row and column labels, a
 * ColorLegend on the same LinearScale, and a ScatterSurface3D of points from an ObservableCollection
 * that grows each second. A click on the surface shows the picked point in the window title.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Infragistics.Common;
using Infragistics.Controls.Charts;

namespace ChartsExample
{
    /// <summary>
    /// One data point of the surface; its member names match the XMemberPath, YMemberPath and
    /// ValueMemberPath strings given below.
    /// </summary>
    public class Sample
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Value { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Values from 0 to 10 map onto blue, yellow and red. The heatmap and the legend share
            // this one instance, so their colours agree.
            var scale = new LinearScale { MinimumValue = 0, MaximumValue = 10, Colors = new ColorCollection { Colors.Blue, Colors.Yellow, Colors.Red } };
            // A table of three rows by three columns, labelled by RowsSource and ColumnsSource.
            // ItemFormat "{0:N1}" shows each cell with one decimal, so 4 appears as "4.0" in an
            // English culture.
            var heatmap = new Heatmap
            {
                ItemsSource = new double[,] { { 1, 2.5, 4 }, { 3, 5, 7.5 }, { 6, 8, 9.5 } },
                RowsSource = new[] { "North", "Centre", "South" },
                ColumnsSource = new[] { 2024, 2025, 2026 },
                ItemFormat = "{0:N1}",
                TextWidth = 50,
                ValueScale = scale,
            };
            var legend = new ColorLegend { Scale = scale, Width = 30, Margin = new Thickness(40, 10, 10, 10) };

            var points = new ObservableCollection<Sample>();
            // Integer division makes a 5 by 5 grid. For example, i = 7 gives X = 2, Y = 1 and
            // Value = sin 2 · cos 1 ≈ 0.49.
            for (int i = 0; i < 25; i++)
                points.Add(new Sample { X = i % 5, Y = i / 5, Value = Math.Sin(i % 5) * Math.Cos(i / 5) });
            var surface = new ScatterSurface3D
            {
                XAxis = new LinearScale { Title = "X" },
                YAxis = new LinearScale { Title = "Y" },
                ValueAxis = new LinearScale { Title = "Value", Colors = new ColorCollection { Colors.Blue, Colors.Yellow, Colors.Red } },
                XMemberPath = "X",
                YMemberPath = "Y",
                ValueMemberPath = "Value",
                ItemsSource = points,
                Background = Brushes.White,
            };

            var window = new Window { Title = "Charts example", Width = 1100, Height = 450 };
            surface.SeriesMouseDown += (o, e) => window.Title = string.Format("Picked X {0:N2}, Y {1:N2}, value {2:N2}", e.Point.X, e.Point.Y, e.Point.Z);
            // A fixed seed, so every run adds the same sequence of points.
            var random = new Random(1);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick adds a point with X and Y in [0, 4) and Value in [−1, 1) to the
            // ObservableCollection bound to the surface.
            timer.Tick += (o, e) => points.Add(new Sample { X = 4 * random.NextDouble(), Y = 4 * random.NextDouble(), Value = 2 * random.NextDouble() - 1 });

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The legend's column sizes to its content; the heatmap and the surface split the rest
            // equally.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(legend, 1);
            Grid.SetColumn(surface, 2);
            grid.Children.Add(heatmap);
            grid.Children.Add(legend);
            grid.Children.Add(surface);
            window.Content = grid;

            // The timer ticks on this thread's dispatcher, so ticks start once Run begins
            // processing messages.
            timer.Start();
            new Application().Run(window);
        }
    }
}
