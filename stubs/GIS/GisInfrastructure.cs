// Stand-in for the maker's SDK.GIS.Infrastructure shape types, which are not available here.
// Written from the calls in src/ShapeWKTHelper.cs; the text is parsed by NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace TORLATIX.WinCan.SDK.GIS.Infrastructure
{
    /// <summary>
    /// The code that the M of a shape's first vertex carries.
    /// </summary>
    public enum MeasurementType
    {
        NotMeasured = 0,
        Measured = 1,
        Calculated = 2
    }

    public struct ShapePoint
    {
        public double X;
        public double Y;
        public double Z;
        public double M;
    }

    /// <summary>
    /// A POINT, MULTIPOINT, LINESTRING or POLYGON shape as parts of vertices.
    /// </summary>
    public class ShapeWKT
    {
        protected string m_tag;
        protected List<List<ShapePoint>> m_parts;

        public IEnumerable<ShapePoint> Points => m_parts.SelectMany(p => p);

        public MeasurementType Measurement => (MeasurementType)(int)Points.FirstOrDefault().M;

        /// <summary>
        /// The shape of the text; null for text that does not parse and for other geometries.
        /// </summary>
        public static ShapeWKT Parse(string wkt)
        {
            Geometry geometry;
            try
            {
                geometry = new WKTReader().Read(wkt);
            }
            catch (Exception)
            {
                return null;
            }
            ShapeWKT shape = geometry is LineString ? new ShapeArc() : new ShapeWKT();
            shape.m_tag = geometry.GeometryType.ToUpperInvariant();
            switch (geometry)
            {
                case Point _:
                case LineString _:
                case MultiPoint _:
                    shape.m_parts = new List<List<ShapePoint>> { ToPoints(geometry.Coordinates) };
                    break;
                case Polygon polygon:
                    shape.m_parts = new[] { polygon.Shell }.Concat(polygon.Holes).Select(r => ToPoints(r.Coordinates)).ToList();
                    break;
                default:
                    return null;
            }
            return shape;
        }

        private static List<ShapePoint> ToPoints(Coordinate[] coordinates)
        {
            return coordinates.Select(c => new ShapePoint { X = c.X, Y = c.Y, Z = double.IsNaN(c.Z) ? 0 : c.Z, M = double.IsNaN(c.M) ? 0 : c.M }).ToList();
        }

        public void Move(double dx, double dy, double dz)
        {
            m_parts = m_parts.Select(part => part.Select(p => new ShapePoint { X = p.X + dx, Y = p.Y + dy, Z = p.Z + dz, M = p.M }).ToList()).ToList();
        }

        /// <summary>
        /// The shape as ZM text, its first vertex carrying the measurement type.
        /// </summary>
        public string ToWKTString(MeasurementType measurement)
        {
            bool first = true;
            var parts = m_parts.Select(part => string.Join(", ", part.Select(p =>
            {
                double m = first ? (int)measurement : p.M;
                first = false;
                return string.Format(CultureInfo.InvariantCulture, "{0:0.########} {1:0.########} {2:0.########} {3:0.########}", p.X, p.Y, p.Z, m);
            })));
            return m_tag + " ZM(" + (m_tag == "POLYGON" ? "(" + string.Join("), (", parts) + ")" : parts.Single()) + ")";
        }
    }

    public class ShapeArc : ShapeWKT
    {
        public double GetLength()
        {
            var points = Points.ToList();
            return points.Skip(1).Select((p, i) => Math.Sqrt(Math.Pow(p.X - points[i].X, 2) + Math.Pow(p.Y - points[i].Y, 2) + Math.Pow(p.Z - points[i].Z, 2))).Sum();
        }

        public double GetLength2D()
        {
            var points = Points.ToList();
            return points.Skip(1).Select((p, i) => Math.Sqrt(Math.Pow(p.X - points[i].X, 2) + Math.Pow(p.Y - points[i].Y, 2))).Sum();
        }
    }
}
