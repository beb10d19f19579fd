/*
 * Reduces WKT geometry to a single point. Points pass through unchanged, and polygons are
 * flattened into one coordinate sequence whose area centroid GetCentroid computes with the
 * shoelace formula. Other geometry types yield null.
 */
using TORLATIX.WinCan.MQData;
using System;
using System.Linq;

namespace TORLATIX.Data
{
    public static class WKTExtensions
    {
        public static WKTPoint ToWKTPoint(this WKT wkt)
        {
            if (wkt == null)
                return null;

            if (wkt is WKTPoint)
            {
                return (WKTPoint)wkt;
            }

            if (wkt is WKTPolygon)
            {
                WKTPolygon wktPoly = (WKTPolygon)wkt;

                WKTCoord[] wktCoords = wktPoly.lineList
                                        .SelectMany(x => x.pointList)
                                        .ToArray();

                return GetCentroid(wktCoords);
            }

            return null;
        }


        public static WKTPoint GetCentroid(WKTCoord[] points)
        {
            double accumulatedArea = 0.0f;
            double centerX = 0.0f;
            double centerY = 0.0f;

            if (points.Length == 0)
                return new WKTPoint(WKTCoordType.wkt2dm, new WKTCoord(0.0, 0.0, 0.0, 0.0));

            if (points.Length == 1)
                return new WKTPoint(WKTCoordType.wkt2dm, points[0]);

            WKTCoord offset = points[0];

            // j trails i, so each pass handles the edge from j to i, and the first pass closes the
            // ring from the last point to the first. Coordinates are shifted by the first point to
            // keep the products small.
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                double xi = points[i].X - offset.X;
                double yi = points[i].Y - offset.Y;

                double xj = points[j].X - offset.X;
                double yj = points[j].Y - offset.Y;

                double f = xi * yj - xj * yi;
                accumulatedArea += f;
                centerX += (xi + xj) * f;
                centerY += (yi + yj) * f;
            }

            WKTCoord center;
            // Collinear or zero-area input returns the origin, not the offset point.
            if (Math.Abs(accumulatedArea) < 1E-7f)
            {
                center = new WKTCoord(0.0f, 0.0f, 0, 0.0f);
            }
            else
            {
                // The sum is twice the signed area, so multiplying by 3 gives the 6A divisor. For
                // the square (0,0),(1,0),(1,1),(0,1) the sums are area -2 and X and Y -3 each,
                // giving (0.5, 0.5).
                accumulatedArea *= 3f;
                center = new WKTCoord(offset.X + centerX / accumulatedArea, offset.Y + centerY / accumulatedArea, offset.Z, ((WKT)offset).M);
            }

            return new WKTPoint(WKTCoordType.wkt2dm, center);
        }
    }
} // TORLATIX.Data
