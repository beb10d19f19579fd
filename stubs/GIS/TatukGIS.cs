// Stand-in for the TatukGIS Developer Kernel (TatukGIS.NDK), which is not available here. Only
// the shape members that src/ShapeWKTHelper.cs calls; WKT import and centroids are handed on to
// NetTopologySuite.
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace TatukGIS.NDK
{
    public enum TGIS_DimensionType
    {
        /// <summary>
        /// This stub has XYZM only; the TatukGIS dimension type also names lower dimensions such as
        /// XY and XYZ.
        /// </summary>
        XYZM
    }

    public struct TGIS_Point
    {
        public double X;
        public double Y;
    }

    public struct TGIS_Point3D
    {
        public double X;
        public double Y;
        public double Z;
        public double M;

        public TGIS_Point3D(double x, double y, double z, double m)
        {
            X = x;
            Y = y;
            Z = z;
            M = m;
        }
    }

    /// <summary>
    /// A shape made of parts, each a list of vertices.
    /// </summary>
    public abstract class TGIS_Shape
    {
        protected readonly List<List<TGIS_Point3D>> m_parts = new List<List<TGIS_Point3D>>();

        public void AddPart()
        {
            m_parts.Add(new List<TGIS_Point3D>());
        }

        public void AddPoint3D(TGIS_Point3D point)
        {
            m_parts.Last().Add(point);
        }

        /// <summary>
        /// Adds the parts of a LINESTRING, MULTILINESTRING, POLYGON or MULTIPOLYGON text.
        /// </summary>
        public void ImportFromWKT(string wkt)
        {
            Geometry geometry = new WKTReader().Read(wkt);
            for (int i = 0; i < geometry.NumGeometries; i++)
            {
                Geometry part = geometry.GetGeometryN(i);
                IEnumerable<LineString> lines = part is Polygon polygon ? new[] { polygon.Shell }.Concat(polygon.Holes) : new[] { (LineString)part };
                foreach (LineString line in lines)
                {
                    AddPart();
                    foreach (Coordinate c in line.Coordinates)
                    {
                        AddPoint3D(new TGIS_Point3D(c.X, c.Y, double.IsNaN(c.Z) ? 0 : c.Z, double.IsNaN(c.M) ? 0 : c.M));
                    }
                }
            }
        }

        public int GetNumPoints()
        {
            return m_parts.Sum(p => p.Count);
        }

        public TGIS_Point3D GetFirstPoint3D()
        {
            return m_parts.SelectMany(p => p).First();
        }

        public TGIS_Point Centroid()
        {
            Point centroid = ToGeometry(new GeometryFactory()).Centroid;
            return new TGIS_Point { X = centroid.X, Y = centroid.Y };
        }

        protected Coordinate[] Coordinates(int part)
        {
            return m_parts[part].Select(p => new Coordinate(p.X, p.Y)).ToArray();
        }

        protected abstract Geometry ToGeometry(GeometryFactory factory);
    }

    public class TGIS_ShapePoint : TGIS_Shape
    {
        /// <summary>
        /// The dimension argument is ignored here, so every vertex keeps Z and M, whereas TatukGIS
        /// builds the shape with the given dimension.
        /// </summary>
        public TGIS_ShapePoint(TGIS_DimensionType dimension)
        {
        }

        protected override Geometry ToGeometry(GeometryFactory factory)
        {
            return factory.CreateMultiPointFromCoords(m_parts.SelectMany((p, i) => Coordinates(i)).ToArray());
        }
    }

    public class TGIS_ShapeArc : TGIS_Shape
    {
        public TGIS_ShapeArc(TGIS_DimensionType dimension)
        {
        }

        protected override Geometry ToGeometry(GeometryFactory factory)
        {
            return factory.CreateMultiLineString(m_parts.Select((p, i) => factory.CreateLineString(Coordinates(i))).ToArray());
        }
    }

    public class TGIS_ShapePolygon : TGIS_Shape
    {
        public TGIS_ShapePolygon(TGIS_DimensionType dimension)
        {
        }

        protected override Geometry ToGeometry(GeometryFactory factory)
        {
            var rings = m_parts.Select((p, i) => factory.CreateLinearRing(Coordinates(i))).ToArray();
            return factory.CreatePolygon(rings[0], rings.Skip(1).ToArray());
        }
    }
}
