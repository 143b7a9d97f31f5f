/*
 * Checks the data layer the charts read items through: Property reads a dotted member path from
 * any item, and FastItemsSource fills registered FastDoubleColumns from its ItemsSource. The
 * columns, with their Minimum and Maximum, follow collection changes. Point links to further
 * Points through Next, while Other has only X, so the tests show what reads give when a member is
 * missing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Infragistics.Common;
using Infragistics.Common.DataSource;
using Xunit;

namespace Charts.Tests
{
    public class DataTests
    {
        public class Point
        {
            public double X { get; set; }
            public int Y { get; set; }
            public Point Next { get; set; }
        }

        public class Other
        {
            public double X { get; set; }
        }

        [Fact]
        public void PropertyReadsDottedPath()
        {
            var property = new Property { PropertyPath = "Next.Next.X" };
            var item = new Point { Next = new Point { Next = new Point { X = 4.5 } } };

            Assert.Equal(4.5, property.GetValue(item));
            // When a link part-way along the path is null, the read gives null rather than
            // throwing.
            Assert.Null(property.GetValue(new Point { Next = new Point() }));
            Assert.Null(property.GetValue(new Other { X = 1 }));
            // The first item still reads 4.5 after an item of another type was read.
            Assert.Equal(4.5, property.GetValue(item));
            Assert.Equal(2.0, new Property { PropertyPath = "X" }.GetValue(new Other { X = 2 }));
            // With no path, the item itself comes back.
            Assert.Equal(7, new Property().GetValue(7));
        }

        [Fact]
        public void ColumnsReadMembersAndSkipMissingValues()
        {
            var source = new FastItemsSource
            {
                ItemsSource = new object[] { new Point { X = 3, Y = -2 }, new Other { X = 9 }, new Point { X = -1, Y = 5 }, null },
            };
            // Deregistering null must not throw.
            source.DeregisterColumn(null);

            FastDoubleColumn x = source.RegisterDoubleColumn("X");
            FastDoubleColumn y = source.RegisterDoubleColumn("Y");

            Assert.Equal(4, source.Count);
            // Other has no Y and the null item has neither member, so those slots hold NaN.
            // Other's X of 9 still counts.
            Assert.Equal(new[] { 3, 9, -1, double.NaN }, x);
            Assert.Equal(new[] { -2, double.NaN, 5, double.NaN }, y);
            // Minimum and Maximum skip the NaN slots, so y spans −2 to 5.
            Assert.Equal(-1, x.Minimum);
            Assert.Equal(9, x.Maximum);
            Assert.Equal(-2, y.Minimum);
            Assert.Equal(5, y.Maximum);

            // Clearing the source empties the column and puts Minimum and Maximum back at +∞ and
            // −∞.
            source.ItemsSource = null;
            Assert.Equal(0, x.Count);
            Assert.Equal(double.PositiveInfinity, x.Minimum);
            Assert.Equal(double.NegativeInfinity, x.Maximum);
        }

        [Fact]
        public void CollectionChangesUpdateColumnsBeforeEvent()
        {
            var items = new ObservableCollection<Point> { new Point { X = 1 }, new Point { X = 2 } };
            var source = new FastItemsSource();
            FastDoubleColumn x = source.RegisterDoubleColumn("X");
            FastDoubleColumn dropped = source.RegisterDoubleColumn("Y");
            var seen = new List<string>();
            // Each entry records x's values and Maximum as the handler sees them, so it shows that
            // the columns are updated before the event fires.
            source.Event += (o, e) => seen.Add(e.Action + " " + string.Join(" ", x) + " max " + x.Maximum);

            source.ItemsSource = items;
            // dropped stops following the source here, after it was filled from the first two
            // items.
            source.DeregisterColumn(dropped);
            items.Add(new Point { X = 5 });
            items.RemoveAt(0);
            items[0] = new Point { X = -3 };
            items.Clear();
            // Swapping in a new collection gives one more Reset. The later Add to the old
            // collection must raise nothing, so seen ends with six entries.
            source.ItemsSource = new ObservableCollection<Point>();
            items.Add(new Point { X = 8 });

            Assert.Equal(new[]
            {
                "Reset 1 2 max 2",
                "Insert 1 2 5 max 5",
                "Remove 2 5 max 5",
                "Replace -3 5 max 5",
                "Reset  max -Infinity",
                "Reset  max -Infinity",
            }, seen);
            // dropped keeps the two values it had when it was deregistered.
            Assert.Equal(2, dropped.Count);
        }
    }
}
