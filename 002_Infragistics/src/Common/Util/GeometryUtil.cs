/*
 * Plane geometry of the 3-D charts: SignedArea tells how a projected triangle winds, and
 * PointsTriangulation builds the Delaunay triangulation of scattered points (Bowyer-Watson: each
 * point in turn removes the triangles whose circumcircle holds it and joins the hole's rim to it).
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Infragistics.Common.Util
{
    public static class GeometryUtil
    {
        /// <summary>
        /// The vertex indices of one triangle of a triangulation.
        /// </summary>
        public class Triangle
        {
            public int v0;
            public int v1;
            public int v2;

            public Triangle(int v0, int v1, int v2)
            {
                this.v0 = v0;
                this.v1 = v1;
                this.v2 = v2;
            }
        }

        /// <summary>
        /// Half the cross product of (b − a) and (c − a): positive when a, b, c turn from X towards
        /// Y, negative the other way, and zero on a line.
        /// </summary>
        public static double SignedArea(Point a, Point b, Point c)
        {
            return 0.5 * ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X));
        }

        /// <summary>
        /// Delaunay triangulation of the points 0 to count − 1. Every triangle has a negative
        /// SignedArea, so it turns counter-clockwise on a screen whose Y runs down. Returns null
        /// once cancel returns true.
        /// </summary>
        public static List<Triangle> PointsTriangulation(int count, Func<int, Point> point, Func<bool> cancel)
        {
            // The points, then the three corners of a triangle that holds them all by far.
            var points = new Point[count + 3];
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                points[i] = point(i);
                minX = Math.Min(minX, points[i].X);
                minY = Math.Min(minY, points[i].Y);
                maxX = Math.Max(maxX, points[i].X);
                maxY = Math.Max(maxY, points[i].Y);
            }
            double size = 1000 * Math.Max(maxX - minX, maxY - minY);
            double midX = 0.5 * (minX + maxX), midY = 0.5 * (minY + maxY);
            points[count] = new Point(midX - size, midY - size);
            points[count + 1] = new Point(midX + size, midY - size);
            points[count + 2] = new Point(midX, midY + size);

            var triangles = new List<Triangle> { Wound(points, count, count + 1, count + 2) };
            var rim = new Dictionary<Tuple<int, int>, int>();
            for (int i = 0; i < count; i++)
            {
                if (cancel())
                    return null;

                // Edges of the removed triangles: those two of them share lie inside the hole.
                rim.Clear();
                triangles.RemoveAll(t =>
                {
                    if (!InCircumcircle(points[t.v0], points[t.v1], points[t.v2], points[i]))
                        return false;
                    foreach (var edge in new[] { Edge(t.v0, t.v1), Edge(t.v1, t.v2), Edge(t.v2, t.v0) })
                    {
                        int n;
                        rim.TryGetValue(edge, out n);
                        rim[edge] = n + 1;
                    }
                    return true;
                });
                foreach (var edge in rim)
                {
                    if (edge.Value == 1)
                        triangles.Add(Wound(points, edge.Key.Item1, edge.Key.Item2, i));
                }
            }

            triangles.RemoveAll(t => t.v0 >= count || t.v1 >= count || t.v2 >= count);
            return triangles;
        }

        private static Tuple<int, int> Edge(int a, int b)
        {
            return a < b ? Tuple.Create(a, b) : Tuple.Create(b, a);
        }

        private static Triangle Wound(Point[] points, int a, int b, int c)
        {
            return SignedArea(points[a], points[b], points[c]) < 0 ? new Triangle(a, b, c) : new Triangle(a, c, b);
        }

        /// <summary>
        /// Whether p lies strictly inside the circle through a, b and c, wound either way.
        /// </summary>
        private static bool InCircumcircle(Point a, Point b, Point c, Point p)
        {
            double ax = a.X - p.X, ay = a.Y - p.Y;
            double bx = b.X - p.X, by = b.Y - p.Y;
            double cx = c.X - p.X, cy = c.Y - p.Y;
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                - (bx * bx + by * by) * (ax * cy - cx * ay)
                + (cx * cx + cy * cy) * (ax * by - bx * ay);
            return SignedArea(a, b, c) < 0 ? det < 0 : det > 0;
        }
    }
}
