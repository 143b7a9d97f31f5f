/*
 * Checks the nice-number and geometry helpers and the Heatmap's StringFormatter. The tests cover
 * axis steps for sample ranges, the 1-2-5 boundaries, the winding and Delaunay property of
 * triangulations, cancelling part-way, and formatting with and without a format string.
 */
using System;
using System.Linq;
using System.Windows;
using Infragistics.Common.Util;
using Research.Windows.Util;
using Xunit;

namespace Charts.Tests
{
    public class UtilTests
    {
        [Theory]
        [InlineData(3, 98, 10)]
        [InlineData(0, 5, 0.5)]
        [InlineData(-0.02, 0.13, 0.02)]
        [InlineData(0, 1000, 100)]
        public void AxisStepsAreNice(double minimum, double maximum, double step)
        {
            // For 3 to 98, the range is 95, NiceCeiling gives 100, 100 / 11 is 9.09, and NiceRound
            // gives 10. Precision 12 absorbs floating error such as 0.13 − (−0.02).
            Assert.Equal(step, MathUtil.NiceRound((maximum - minimum).NiceCeiling() / 11), 12);
        }

        [Fact]
        public void NiceNumbersPickOneTwoOrFiveTimesAPowerOfTen()
        {
            // A boundary value stays put and anything just above it moves up, so 10 gives 10 and
            // 1.1 gives 2.
            Assert.Equal(new double[] { 1, 2, 2, 5, 5, 10, 10 }, new[] { 1, 1.1, 2, 2.1, 5, 5.1, 10 }.Select(v => v.NiceCeiling()));
            // NiceRound switches at 1.5, 3 and 7.
            Assert.Equal(new double[] { 1, 2, 2, 5, 5, 10 }, new[] { 1.49, 1.5, 2.99, 3, 6.99, 7 }.Select(MathUtil.NiceRound));
            // 0.031 has power 0.01 and fraction 3.1, which gives 0.05. Precision 15 allows for the
            // inexact power.
            Assert.Equal(0.05, 0.031.NiceCeiling(), 15);
        }

        private static GeometryUtil.Triangle[] Triangulate(Point[] points)
        {
            return GeometryUtil.PointsTriangulation(points.Length, i => points[i], () => false).ToArray();
        }

        private static string Name(GeometryUtil.Triangle t)
        {
            // Sorted indices name a triangle whatever its winding or starting vertex.
            return string.Join(",", new[] { t.v0, t.v1, t.v2 }.OrderBy(v => v));
        }

        [Fact]
        public void TriangulatesSquareAroundCentre()
        {
            var points = new[] { new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1), new Point(0.5, 0.5) };

            var triangles = Triangulate(points);

            // The centre lies inside the circle through the four corners, so the only Delaunay
            // result is the fan of four triangles around point 4.
            Assert.Equal(new[] { "0,1,4", "0,3,4", "1,2,4", "2,3,4" }, triangles.Select(Name).OrderBy(n => n));
            Assert.All(triangles, t => Assert.True(GeometryUtil.SignedArea(points[t.v0], points[t.v1], points[t.v2]) < 0));
        }

        [Fact]
        public void TriangulationIsDelaunayAndUsesEveryPoint()
        {
            // A fixed seed keeps the 60 points, spread over a 10 by 3 area, the same on each run.
            var random = new Random(7);
            var points = Enumerable.Range(0, 60).Select(i => new Point(random.NextDouble() * 10, random.NextDouble() * 3)).ToArray();

            var triangles = Triangulate(points);

            // Every input index must appear in some triangle.
            Assert.Equal(Enumerable.Range(0, points.Length), triangles.SelectMany(t => new[] { t.v0, t.v1, t.v2 }).Distinct().OrderBy(v => v));
            Assert.All(triangles, t => Assert.True(GeometryUtil.SignedArea(points[t.v0], points[t.v1], points[t.v2]) < 0));
            foreach (var t in triangles)
            {
                Point a = points[t.v0], b = points[t.v1], c = points[t.v2];
                // d is four times the SignedArea of a, b and c, and centre is their circumcentre.
                double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
                var centre = new Point(
                    ((a.X * a.X + a.Y * a.Y) * (b.Y - c.Y) + (b.X * b.X + b.Y * b.Y) * (c.Y - a.Y) + (c.X * c.X + c.Y * c.Y) * (a.Y - b.Y)) / d,
                    ((a.X * a.X + a.Y * a.Y) * (c.X - b.X) + (b.X * b.X + b.Y * b.Y) * (a.X - c.X) + (c.X * c.X + c.Y * c.Y) * (b.X - a.X)) / d);
                double radius = (a - centre).Length;
                // Within 1e-9, no point may lie strictly inside the circle, so points on the
                // circle pass.
                Assert.DoesNotContain(points, p => (p - centre).Length < radius - 1e-9);
            }
        }

        [Fact]
        public void TriangulationStopsWhenCancelled()
        {
            int asked = 0;
            // Cancel is asked once before each point is inserted. The fourth call returns true
            // after three points were placed, so the result is null.
            Assert.Null(GeometryUtil.PointsTriangulation(10, i => new Point(i, i * i), () => ++asked > 3));
            Assert.Equal(4, asked);
        }

        [Fact]
        public void StringFormatterUsesFormatOrItemText()
        {
            var formatter = new StringFormatter();
            Assert.Equal("2.5", formatter.Format(2.5));
            Assert.Equal(string.Empty, formatter.Format(null));
            formatter.FormatString = "Row {0:000}";
            // The format 000 pads 7 to three digits, and null still gives an empty string below.
            Assert.Equal("Row 007", formatter.Format(7));
            Assert.Equal(string.Empty, formatter.Format(null));
        }
    }
}
