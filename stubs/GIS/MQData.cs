// Stand-in for the maker's MQData WKT types, which are not available here. Written from the calls
// in src/WKTExtensions.cs and src/ShapeWKTHelper.cs; the text is parsed by NetTopologySuite.
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace TORLATIX.WinCan.MQData
{
    public enum WKTCoordType
    {
        wkt2d,
        wkt2dm,
        wkt3d,
        wkt3dm
    }

    /// <summary>
    /// A parsed WKT geometry: a point or a polygon. M is the measure of a coordinate.
    /// </summary>
    public class WKT
    {
        public double M;

        /// <summary>
        /// POINT and POLYGON text, with Z, M or ZM; null for any other geometry.
        /// </summary>
        public static WKT Parse(string wkt)
        {
            Geometry geometry = new WKTReader().Read(wkt);
            if (geometry is Point point)
            {
                var type = point.Coordinate is CoordinateZ || point.Coordinate is CoordinateZM
                    ? (double.IsNaN(point.Coordinate.M) ? WKTCoordType.wkt3d : WKTCoordType.wkt3dm)
                    : (double.IsNaN(point.Coordinate.M) ? WKTCoordType.wkt2d : WKTCoordType.wkt2dm);
                return new WKTPoint(type, ToCoord(point.Coordinate));
            }
            if (geometry is Polygon polygon)
            {
                var rings = new[] { polygon.Shell }.Concat(polygon.Holes);
                return new WKTPolygon { lineList = rings.Select(r => new WKTLine { pointList = r.Coordinates.Select(ToCoord).ToList() }).ToList() };
            }
            return null;
        }

        private static WKTCoord ToCoord(Coordinate c)
        {
            return new WKTCoord(c.X, c.Y, double.IsNaN(c.Z) ? 0 : c.Z, double.IsNaN(c.M) ? 0 : c.M);
        }
    }

    public class WKTCoord : WKT
    {
        public double X;
        public double Y;
        public double Z;

        public WKTCoord(double x, double y, double z, double m)
        {
            X = x;
            Y = y;
            Z = z;
            M = m;
        }
    }

    public class WKTPoint : WKT
    {
        public WKTCoordType type;
        public WKTCoord coord;

        public WKTPoint(WKTCoordType type, WKTCoord coord)
        {
            this.type = type;
            this.coord = coord;
            M = coord.M;
        }
    }

    public class WKTLine
    {
        public List<WKTCoord> pointList;
    }

    public class WKTPolygon : WKT
    {
        public List<WKTLine> lineList;
    }
}
