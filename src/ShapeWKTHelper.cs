/*
 * Converts geometry between WKT text, TatukGIS shapes, nullable decimal coordinate arrays and
 * string-based WktPoint records. On the reading side, GetShapeFromWKT builds TGIS shapes, parsing
 * the point tags by hand and passing lines and polygons to ImportFromWKT, while FromWKTPoint and
 * the Update methods use the WKT and ShapeWKT parsers. On the writing side, the code produces
 * "POINT ZM", "LINESTRING ZM", "POLYGON ZM" and multipoint text with the invariant culture and the
 * "0.########" pattern; the point and line writers return null when X or Y is zero unless
 * allowMissingXy is set. The list readers share ExtractData and ExtractPointsFromSingleLine, which
 * strip brackets and place each point into four value slots.
 */
namespace TORLATIX.Data
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using TORLATIX.Core;
    using TORLATIX.WinCan.MQData;
    using TORLATIX.WinCan.SDK.GIS.Infrastructure;
    using TatukGIS.NDK;

    /// <summary>
    /// Every member is static and the class holds only constants, so the helpers can be called in
    /// any order.
    /// </summary>
    public class ShapeWKTHelper
    {
        #region Constants

        /// <summary>
        /// The three ZM tags serve as exact switch labels in GetShapeFromWKT, as the prefix written
        /// by ToPolygon, and as the text searched for by GetShapeTypeFromString.
        /// </summary>
        private const string POLYGON = "POLYGON ZM";
        private const string LINESTRING = "LINESTRING ZM";
        private const string POINT = "POINT ZM";

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds an XYZM TatukGIS shape from WKT, choosing the class by the exact tag before the
        /// first "(". Point tags are parsed here, line and polygon tags go to ImportFromWKT, and a
        /// multipoint keeps only its first point. Any other tag, including a lower-case one or one
        /// with extra inner spaces, falls through the switch and returns null. The point cases fill
        /// a missing Z and M with 0.
        /// </summary>
        public static TGIS_Shape GetShapeFromWKT(string wktstring)
        {
            // Null input and text shorter than eight characters are rejected before any index is
            // taken.
            if (wktstring == null || wktstring.Length < 8)
            {
                return null;
            }

            TGIS_Shape shape = null;
            int indexOpenBracket = wktstring.IndexOf("(", StringComparison.Ordinal);
            // Only the point cases use this first ")". They need one after the "(", because a -1
            // here gives Substring a negative length and it throws ArgumentOutOfRangeException.
            int indexCloseBracket = wktstring.IndexOf(")", StringComparison.Ordinal);
            // The text before the first "(" is the geometry tag, so "POINT ZM (1 2 3 4)" gives
            // "POINT ZM". A text without "(", such as "POINT EMPTY", returns null.
            if (indexOpenBracket < 0)
            {
                return null;
            }
            string geometryTag = wktstring.Substring(0, indexOpenBracket).Trim();
            switch (geometryTag)
            {
                case POINT:
                    shape = new TGIS_ShapePoint(TGIS_DimensionType.XYZM);
                    shape.AddPart();
                    wktstring = wktstring.Substring(indexOpenBracket + 1, indexCloseBracket - indexOpenBracket - 1);
                    string[] coord = wktstring.Split(' ');
                    // Any of the four values written with an "E", such as "1.5E-07", is replaced
                    // by "0" before conversion, so exponent-form values come out as zero instead
                    // of being parsed.
                    if (wktstring.IndexOf("E") != -1)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            if (coord[i].IndexOf("E") != -1)
                            {
                                coord[i] = "0";
                            }
                        }
                    }

                    shape.AddPoint3D(
                        new TGIS_Point3D(
                            Convert.ToDouble(coord[0], CultureInfo.InvariantCulture),
                            Convert.ToDouble(coord[1], CultureInfo.InvariantCulture),
                            Convert.ToDouble(coord[2], CultureInfo.InvariantCulture),
                            Convert.ToDouble(coord[3], CultureInfo.InvariantCulture)));
                    break;

                case "POINT Z":
                    shape = new TGIS_ShapePoint(TGIS_DimensionType.XYZM);
                    shape.AddPart();
                    // Same parsing as the ZM case, but only three values are read and M is fixed
                    // at 0, so "POINT Z(1 2 3)" becomes X 1, Y 2, Z 3, M 0.
                    wktstring = wktstring.Substring(indexOpenBracket + 1, indexCloseBracket - indexOpenBracket - 1);
                    string[] coord2 = wktstring.Split(' ');

                    if (wktstring.IndexOf("E") != -1)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            if (coord2[i].IndexOf("E") != -1)
                            {
                                coord2[i] = "0";
                            }
                        }
                    }

                    shape.AddPoint3D(
                        new TGIS_Point3D(
                            Convert.ToDouble(coord2[0], CultureInfo.InvariantCulture),
                            Convert.ToDouble(coord2[1], CultureInfo.InvariantCulture),
                            Convert.ToDouble(coord2[2], CultureInfo.InvariantCulture),
                            0));
                    break;

                case "POINT":
                    shape = new TGIS_ShapePoint(TGIS_DimensionType.XYZM);
                    shape.AddPart();
                    // Two values only: "POINT(5 6)" yields X 5 and Y 6 with Z and M set to 0, and
                    // only the first two entries go through the "E" replacement.
                    wktstring = wktstring.Substring(indexOpenBracket + 1, indexCloseBracket - indexOpenBracket - 1);
                    string[] coord3 = wktstring.Split(' ');

                    if (wktstring.IndexOf("E") != -1)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            if (coord3[i].IndexOf("E") != -1)
                            {
                                coord3[i] = "0";
                            }
                        }
                    }

                    shape.AddPoint3D(
                        new TGIS_Point3D(
                            Convert.ToDouble(coord3[0], CultureInfo.InvariantCulture),
                            Convert.ToDouble(coord3[1], CultureInfo.InvariantCulture),
                            0,
                            0));
                    break;

                // All three line tags, and the three polygon tags below, pass the whole original
                // text, nested brackets included, to TatukGIS ImportFromWKT.
                case LINESTRING:
                case "LINESTRING Z":
                case "LINESTRING":
                    shape = new TGIS_ShapeArc(TGIS_DimensionType.XYZM);
                    shape.ImportFromWKT(wktstring);
                    break;

                case "POLYGON":
                case "POLYGON Z":
                case POLYGON:
                    shape = new TGIS_ShapePolygon(TGIS_DimensionType.XYZM);
                    shape.ImportFromWKT(wktstring);
                    break;

                case "MULTIPOINT": // 2D
                case "MULTIPOINT Z": // 3D
                case "MULTIPOINT ZM": // 4D
                    // A multipoint becomes a single-point shape holding only the first parsed
                    // point. Its M comes from the parsed shape's Measurement value cast to int,
                    // not from the point. When the parser returns null or no points, the shape
                    // keeps its empty part and no point, and GetPointFromShape treats that as no
                    // result.
                    shape = new TGIS_ShapePoint(TGIS_DimensionType.XYZM);
                    shape.AddPart();
                    var parsedMultiPoint = ShapeWKT.Parse(wktstring);
                    var firstPoint = parsedMultiPoint?.Points?.FirstOrDefault();
                    if (firstPoint != null)
                    {
                        shape.AddPoint3D(new TGIS_Point3D
                        {
                            X = firstPoint.Value.X,
                            Y = firstPoint.Value.Y,
                            Z = firstPoint.Value.Z,
                            M = (int)parsedMultiPoint.Measurement
                        });
                    }

                    break;
            }

            return shape;
        }

        /// <summary>
        /// Gets point from wkt.
        /// </summary>
        /// <param name="wktstring">WKT string.</param>
        /// <returns></returns>
        public static TGIS_Point3D? GetPointFromShape(string wktstring)
        {
            // Returns null for anything GetShapeFromWKT rejects and for a multipoint that produced
            // no point.
            var shape = GetShapeFromWKT(wktstring);
            if (shape == null || shape.GetNumPoints() == 0)
            {
                return null;
            }

            // Z and M are taken from the first vertex, while X and Y are overwritten by the shape
            // centroid. For a point the two agree, but for a line or polygon the result mixes the
            // centroid's position with the first vertex's height and measure.
            var pt = shape.GetFirstPoint3D();
            var centroid = shape.Centroid();
            pt.X = centroid.X;
            pt.Y = centroid.Y;

            return pt;
        }

        /// <summary>
        /// Converts point values to WKT format.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="z">The z.</param>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        public static string ToWKTPoint(string x, string y, string z = "", string m = "")
        {
            // Blank strings count as 0, and the decimal overload then returns null when X or Y is
            // 0. A non-blank value that is not an invariant-culture number makes decimal.Parse
            // throw. Example: ("12.5", "7") gives "POINT ZM(12.5 7 0 0)".
            var dec_x = string.IsNullOrWhiteSpace(x) ? 0M : decimal.Parse(x, CultureInfo.InvariantCulture);
            var dec_y = string.IsNullOrWhiteSpace(y) ? 0M : decimal.Parse(y, CultureInfo.InvariantCulture);
            var dec_z = string.IsNullOrWhiteSpace(z) ? 0M : decimal.Parse(z, CultureInfo.InvariantCulture);
            var dec_m = string.IsNullOrWhiteSpace(m) ? 0M : decimal.Parse(m, CultureInfo.InvariantCulture);

            return ToWKTPoint(dec_x, dec_y, dec_z, dec_m);
        }

        /// <summary>
        /// Without allowMissingXy, both X and Y must be non-null and non-zero. With it, any
        /// non-zero X, Y or Z is enough, because &amp;&amp; binds tighter than || in the first
        /// condition. Example: (0, 0, 5) gives "POINT ZM(0 0 5 0)" with the flag and null without
        /// it. Nulls print as 0, and "0.########" keeps up to eight decimals with no trailing
        /// zeros, so 1.50 prints "1.5" and 0.123456789 prints "0.12345679".
        /// </summary>
        public static string ToWKTPoint(decimal? x, decimal? y, decimal? z = null, decimal? m = null, bool allowMissingXy = false)
        {
            var valid = allowMissingXy
                ? x.HasValue && x != 0 || y.HasValue && y != 0 || z.HasValue && z != 0
                : x.HasValue && x != 0 && y.HasValue && y != 0;

            return valid
                ? string.Format(CultureInfo.InvariantCulture, "POINT ZM({0:0.########} {1:0.########} {2:0.########} {3:0.########})", x ?? 0, y ?? 0, z ?? 0, m ?? 0)
                : null;
        }

        /// <summary>
        /// Gives the same output as the decimal overload without the missing-XY option, with added
        /// NaN checks: a NaN X or Y, or a NaN Z when Z is given, yields null. Doubles use the same
        /// pattern, so 3.0 prints "3".
        /// </summary>
        public static string ToWKTPoint(double? x, double? y, double? z = null, double? m = null)
        {
            return x.HasValue && x != 0 && y.HasValue && y != 0 && !double.IsNaN(x.Value) && !double.IsNaN(y.Value) && (z == null || !double.IsNaN(z.Value))
                ? string.Format(CultureInfo.InvariantCulture, "POINT ZM({0:0.########} {1:0.########} {2:0.########} {3:0.########})", x ?? 0, y ?? 0, z ?? 0, m ?? 0)
                : null;
        }

        /// <summary>
        /// Converts two points give param to WKT format.
        /// </summary>
        /// <param name="x1">The x1.</param>
        /// <param name="y1">The y1.</param>
        /// <param name="z1">The z1.</param>
        /// <param name="m1">The m1.</param>
        /// <param name="x2">The x2.</param>
        /// <param name="y2">The y2.</param>
        /// <param name="z2">The z2.</param>
        /// <param name="m2">The m2.</param>
        /// <returns></returns>
        public static string ToWKTLine(
            string x1,
            string y1,
            string z1,
            string m1,
            string x2,
            string y2,
            string z2,
            string m2)
        {
            // Blank inputs become 0, which the decimal overload treats as missing for X and Y.
            var dec_x1 = string.IsNullOrWhiteSpace(x1) ? 0M : Decimal.Parse(x1, CultureInfo.InvariantCulture);
            var dec_y1 = string.IsNullOrWhiteSpace(y1) ? 0M : Decimal.Parse(y1, CultureInfo.InvariantCulture);
            var dec_z1 = string.IsNullOrWhiteSpace(z1) ? 0M : Decimal.Parse(z1, CultureInfo.InvariantCulture);
            var dec_m1 = string.IsNullOrWhiteSpace(m1) ? 0M : Decimal.Parse(m1);

            var dec_x2 = string.IsNullOrWhiteSpace(x2) ? 0M : Decimal.Parse(x2, CultureInfo.InvariantCulture);
            var dec_y2 = string.IsNullOrWhiteSpace(y2) ? 0M : Decimal.Parse(y2, CultureInfo.InvariantCulture);
            var dec_z2 = string.IsNullOrWhiteSpace(z2) ? 0M : Decimal.Parse(z2, CultureInfo.InvariantCulture);
            var dec_m2 = string.IsNullOrWhiteSpace(m2) ? 0M : Decimal.Parse(m2);

            return ToWKTLine(
                dec_x1,
                dec_y1,
                dec_z1,
                dec_m1,
                dec_x2,
                dec_y2,
                dec_z2,
                dec_m2);
        }

        /// <summary>
        /// Converts two points give param to WKT format.
        /// </summary>
        /// <param name="x1">The x1.</param>
        /// <param name="y1">The y1.</param>
        /// <param name="z1">The z1.</param>
        /// <param name="m1">The m1.</param>
        /// <param name="x2">The x2.</param>
        /// <param name="y2">The y2.</param>
        /// <param name="z2">The z2.</param>
        /// <param name="m2">The m2.</param>
        /// <returns></returns>
        public static string ToWKTLine(
            decimal? x1,
            decimal? y1,
            decimal? z1,
            decimal? m1,
            decimal? x2,
            decimal? y2,
            decimal? z2,
            decimal? m2)
        {
            // Both endpoints need non-null, non-zero X and Y, otherwise the result is null; a
            // missing Z or M prints as 0. Example: (1, 2, null, null, 3, 4, 5, 6) gives
            // "LINESTRING ZM(1 2 0 0, 3 4 5 6)".
            if (x1.HasValue && x1 != 0 && y1.HasValue && y1 != 0 && x2.HasValue && x2 != 0 && y2.HasValue && y2 != 0)
            {
                return string.Format(CultureInfo.InvariantCulture, "LINESTRING ZM({0:0.########} {1:0.########} {2:0.########} {3:0.########}, {4:0.########} {5:0.########} {6:0.########} {7:0.########})", x1, y1, z1 ?? 0, m1 ?? 0, x2, y2, z2 ?? 0, m2 ?? 0);
            }

            return null;
        }

        /// <summary>
        /// Converts two shapes WKT to one WKT string for line.
        /// </summary>
        /// <param name="fromShapeWKT">From shape WKT.</param>
        /// <param name="toShapeWKT">To shape WKT.</param>
        /// <returns></returns>
        public static string ToWKTLine(string fromShapeWKT, string toShapeWKT)
        {
            // FromWKTPoint never throws and returns four nulls for unreadable text, so an endpoint
            // that cannot be read makes the decimal overload return null.
            var valuesStart = FromWKTPoint(fromShapeWKT);
            var valuesEnd = FromWKTPoint(toShapeWKT);

            return ToWKTLine(
                valuesStart[0],
                valuesStart[1],
                valuesStart[2],
                valuesStart[3],
                valuesEnd[0],
                valuesEnd[1],
                valuesEnd[2],
                valuesEnd[3]);
        }

        /// <summary>
        /// Converts point values to WKT format.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <param name="allowMissingXy">if set to <c>true</c> [allow missing x y].</param>
        /// <returns></returns>
        private static string ToWKTPoint(decimal?[] values, bool allowMissingXy = false)
        {
            // The array must hold at least four entries in X, Y, Z, M order, as FromWKTPoint
            // produces them. The Update methods call this with allowMissingXy set.
            return ToWKTPoint(
                values[0],
                values[1],
                values[2],
                values[3],
                allowMissingXy);
        }

        /// <summary>
        /// Get x value from POINT wkt.
        /// </summary>
        /// <param name="wkt">The wkt.</param>
        public static decimal? GetX(string wkt)
        {
            // X comes from GetPointFromShape, so for a line or polygon it is the centroid X. A
            // zero X is reported as null, the same as unreadable text.
            var parsedWkt = GetPointFromShape(wkt);

            if (!parsedWkt.HasValue || parsedWkt.Value.X == 0)
            {
                return null;
            }

            return (decimal)parsedWkt.Value.X;
        }

        /// <summary>
        /// Get y value from POINT wkt.
        /// </summary>
        /// <param name="wkt">The wkt.</param>
        public static decimal? GetY(string wkt)
        {
            // Same rule as GetX applied to Y: the centroid Y for non-point shapes, and zero maps
            // to null.
            var parsedWkt = GetPointFromShape(wkt);

            if (!parsedWkt.HasValue || parsedWkt.Value.Y == 0)
            {
                return null;
            }

            return (decimal)parsedWkt.Value.Y;
        }

        /// <summary>
        /// Get z value from POINT wkt.
        /// </summary>
        /// <param name="wkt">The wkt.</param>
        public static decimal? GetZ(string wkt)
        {
            // Z comes from the first vertex rather than the centroid, and zero maps to null.
            var parsedWkt = GetPointFromShape(wkt);

            if (!parsedWkt.HasValue || parsedWkt.Value.Z == 0)
            {
                return null;
            }

            return (decimal)parsedWkt.Value.Z;
        }

        /// <summary>
        /// Get m value from POINT wkt.
        /// </summary>
        /// <param name="wkt">The wkt.</param>
        public static int GetM(string wkt)
        {
            // M is read through FromWKTPoint instead of GetPointFromShape. A null M gives 0, and
            // the int cast drops any fraction toward zero, so 2.7 gives 2.
            var values = FromWKTPoint(wkt);

            if (values.Length >= 4)
            {
                return (int)values[3].GetValueOrDefault();
            }

            return 0;
        }

        /// <summary>
        /// Moves the whole geometry along X so that its read X becomes x. The current values come
        /// from FromWKTPoint, and if they and the new X are all null or zero, ignoring M, the
        /// result is null. Example: a current X of 100 and x = 103 give a shift of 3, which
        /// ShapeWKT.Move applies to every vertex.
        /// </summary>
        public static string UpdateX(string wkt, decimal? x)
        {
            var centroid = FromWKTPoint(wkt);

            if (AllValuesAreNullOrZero(centroid, x, 0))
            {
                return null;
            }

            var value = (x ?? 0) - centroid[0];

            // No shift is needed, so the original text is returned as it was, keeping its exact
            // formatting.
            if (value == 0)
            {
                return wkt;
            }

            var shape = ShapeWKT.Parse(wkt);

            // When ShapeWKT cannot read the text or finds no points, a new point is written from
            // the read values with X replaced. X or Y may then be zero as long as one of X, Y and
            // Z is not.
            if (shape == null || shape.Points.Count() == 0)
            {
                centroid[0] = x;
                return ToWKTPoint(centroid, true);
            }

            shape.Move((double)value.Value, 0.00, 0.00);
            // The moved shape is serialized with MeasurementType.NotMeasured rather than with a
            // type read from the input.
            return shape.ToWKTString(MeasurementType.NotMeasured);
        }

        /// <summary>
        /// Same steps as UpdateX on the Y slot: the shift is y minus the current Y and is applied
        /// along Y only.
        /// </summary>
        public static string UpdateY(string wkt, decimal? y)
        {
            var centroid = FromWKTPoint(wkt);

            if (AllValuesAreNullOrZero(centroid, y, 1))
            {
                return null;
            }

            var value = (y ?? 0) - centroid[1];

            if (value == 0)
            {
                return wkt;
            }

            var shape = ShapeWKT.Parse(wkt);

            if (shape == null || shape.Points.Count() == 0)
            {
                centroid[1] = y;
                return ToWKTPoint(centroid, true);
            }

            shape.Move(0.00, (double)value.Value, 0.00);
            return shape.ToWKTString(MeasurementType.NotMeasured);
        }

        /// <summary>
        /// Same steps on the Z slot; the shift moves every vertex along Z only, so X and Y stay
        /// where they are.
        /// </summary>
        public static string UpdateZ(string wkt, decimal? z)
        {
            var centroid = FromWKTPoint(wkt);

            if (AllValuesAreNullOrZero(centroid, z, 2))
            {
                return null;
            }

            var value = (z ?? 0) - centroid[2];

            if (value == 0)
            {
                return wkt;
            }

            var shape = ShapeWKT.Parse(wkt);

            if (shape == null || shape.Points.Count() == 0)
            {
                centroid[2] = z;
                return ToWKTPoint(centroid, true);
            }

            shape.Move(0.00, 0.00, (double)value.Value);
            return shape.ToWKTString(MeasurementType.NotMeasured);
        }

        /// <summary>
        /// Changes only the measurement type the geometry is serialized with. The int m is cast
        /// straight to MeasurementType, and the cast accepts any int, even one the enum does not
        /// define. Empty, unreadable or point-less input is returned unchanged.
        /// </summary>
        public static string UpdateM(string wkt, int m)
        {
            if (string.IsNullOrEmpty(wkt))
            {
                return wkt;
            }

            var type = (MeasurementType)m;
            var shape = ShapeWKT.Parse(wkt);

            if (shape == null || shape.Points.Count() == 0)
            {
                return wkt;
            }

            return shape.ToWKTString(type);
        }

        /// <summary>
        /// Works on a clone so the caller's array keeps its read values. It clears slot 3 so M
        /// never counts and puts the new value in its slot. Example: read values {0, null, 0, 7}
        /// with a new X of 0 give true, while a new X of 4 gives false. The array needs four
        /// entries, and position must be 0 to 3.
        /// </summary>
        private static bool AllValuesAreNullOrZero(decimal?[] centroid, decimal? value, int position)
        {
            var newCentroid = (decimal?[])centroid.Clone();
            newCentroid[position] = value;
            newCentroid[3] = null;
            return newCentroid.All(p => !p.HasValue || p.HasValue && p == 0);
        }

        /// <summary>
        /// Converts to WKT point.
        /// </summary>
        /// <param name="wktString">The WKT string.</param>
        /// <returns></returns>
        public static decimal?[] FromWKTPoint(string wktString)
        {
            // Always returns four entries in X, Y, Z, M order. Blank or short text, a null parse,
            // or any exception gives four nulls instead of an error.
            decimal? evalValue = null;
            try
            {
                if (string.IsNullOrWhiteSpace(wktString) || wktString.Length < 8)
                {
                    return new[] { evalValue, evalValue, evalValue, evalValue };
                }

                var wkt = WKT.Parse(wktString);
                if (wkt == null)
                {
                    return new[] { evalValue, evalValue, evalValue, evalValue };
                }
                // Non-point geometries are reduced to one point by the parsed object's ToWKTPoint.
                // The double-to-decimal casts throw OverflowException for NaN, infinity or
                // out-of-range values, and the catch turns that into four nulls.
                var wktPoint = wkt as WKTPoint ?? wkt.ToWKTPoint();

                if (wktPoint != null)
                {
                    return new[]
                    {
                        new decimal?((decimal)wktPoint.coord.X),
                        new decimal?((decimal)wktPoint.coord.Y),
                        new decimal?((decimal)wktPoint.coord.Z),
                        new decimal?((decimal)wktPoint.coord.M),
                    };
                }

                return new[] { evalValue, evalValue, evalValue, evalValue };
            }
            catch (Exception)
            {
                return new[] { evalValue, evalValue, evalValue, evalValue };
            }
        }

        /// <summary>
        /// Converts to xy.
        /// </summary>
        /// <param name="wkt">The WKT.</param>
        /// <returns></returns>
        public static string ToXY(string wkt)
        {
            // Reduces a point or single-ring polygon to 2D WKT by dropping the Z and M tags and
            // keeping the first two values of each coordinate. Only the text between the first "("
            // and the first ")" is used, so a polygon keeps just its first ring.
            if (wkt == null)
            {
                return null;
            }

            var idxpos = wkt.IndexOf("(", StringComparison.Ordinal);

            if (idxpos < 0)
            {
                return null;
            }

            // Any space before "(" stays in the tag after the replacements, so "POINT ZM (1 2 3
            // 4)" becomes "POINT (1 2)".
            var type = wkt.Substring(0, idxpos);

            type = type.Replace(" ZM", string.Empty);
            type = type.Replace(" Z", string.Empty);
            var closepos = wkt.IndexOf(")", StringComparison.Ordinal);

            if (closepos < 0)
            {
                return null;
            }

            var datastr = wkt.Substring(idxpos + 1, closepos - idxpos - 1);
            var pointsstr = datastr.Split(',');

            for (int i = 0; i < pointsstr.Length; ++i)
            {
                var shapestr = pointsstr[i].Trim();

                // Finds the second space and cuts there, so "1 2 3 4" becomes "1 2". A coordinate
                // with only two values has no second space, so IndexOf gives -1 and the text is
                // kept as it is.
                idxpos = shapestr.IndexOf(' ', shapestr.IndexOf(' ') + 1);
                if (idxpos > 1)
                {
                    pointsstr[i] = shapestr.Substring(0, idxpos);
                }
            }

            var tmpstr = type + "(" + string.Join(", ", pointsstr) + ")";
            // For a polygon, the first ")" ended the ring, so the outer bracket was lost; this
            // adds it back. Example: "POLYGON ZM((1 2 3 4, 5 6 7 8, 1 2 3 4))" yields "POLYGON((1
            // 2, 5 6, 1 2)", and this extra ")" makes it "POLYGON((1 2, 5 6, 1 2))".
            if (type.StartsWith("POLYGON") && tmpstr[tmpstr.Length - 2] != ')')
            {
                tmpstr = tmpstr + ")";
            }

            return tmpstr;
        }

        /// <summary>
        /// Peels one bracket level by returning the text after the first "(" up to the first ")",
        /// or to the end when there is no ")". Applied twice to "((1 2,3 4))", it gives "(1 2,3 4"
        /// and then "1 2,3 4".
        /// </summary>
        private static string ExtractData(string wkt)
        {
            int indexOpenBracket = wkt.IndexOf("(", StringComparison.Ordinal);
            int indexCloseBracket = wkt.IndexOf(")", StringComparison.Ordinal);

            if (indexCloseBracket == -1)
            {
                wkt = wkt.Substring(indexOpenBracket + 1);
            }
            else
            {
                wkt = wkt.Substring(indexOpenBracket + 1, indexCloseBracket - indexOpenBracket - 1);
            }

            return wkt;
        }

        /// <summary>
        /// Gets the type of the shape from string.
        /// </summary>
        /// <param name="shape">The shape.</param>
        /// <returns></returns>
        public static WktShapeType GetShapeTypeFromString(string shape)
        {
            // Checks polygon, then line, then point, each against its ZM tag, and this order
            // decides the result for text holding several tags. A tag without ZM, such as "POINT
            // Z", matches none of them and gives Unknown.
            if (string.IsNullOrWhiteSpace(shape))
            {
                return WktShapeType.Unknown;
            }

            if (shape.ContainsCaseLess(POLYGON))
            {
                return WktShapeType.Polygon;
            }

            if (shape.ContainsCaseLess(LINESTRING))
            {
                return WktShapeType.Line;
            }

            if (shape.ContainsCaseLess(POINT))
            {
                return WktShapeType.Point;
            }

            return WktShapeType.Unknown;
        }

        /// <summary>
        /// Converts collection of points into multipoint wkt.
        /// </summary>
        /// <param name="wktName">The WKT name.</param>
        /// <param name="points">The points.</param>
        /// <returns></returns>
        public static string ToMultiPoint(string wktName, IEnumerable<WktPoint> points)
        {
            // Writes wktName directly followed by "(", then each point as four invariant numbers,
            // separated by "," with no space. Blank coordinates become 0.
            var valuesBuilder = new StringBuilder($"{wktName}(");
            bool firstIteration = true;
            string separator = string.Empty;
            string m = null;

            // With more than two points, the first point's M is forced to 2, overriding its own M.
            // m is cleared after the first point, so the remaining points keep their own values.
            // Example: three points with M "5", "5", "5" come out with M 2, 5, 5.
            if (points.Count() > 2)
            {
                m = 2.ToString();
            }

            foreach (var point in points)
            {
                var posX = string.IsNullOrWhiteSpace(point.X) ? 0 : decimal.Parse(point.X, CultureInfo.InvariantCulture);
                var posY = string.IsNullOrWhiteSpace(point.Y) ? 0 : decimal.Parse(point.Y, CultureInfo.InvariantCulture);
                var posZ = string.IsNullOrWhiteSpace(point.Z) ? 0 : decimal.Parse(point.Z, CultureInfo.InvariantCulture);
                var posM = string.IsNullOrWhiteSpace(m ?? point.M) ? 0 : decimal.Parse(m ?? point.M, CultureInfo.InvariantCulture);
                m = null;

                valuesBuilder.Append(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}{1:0.########} {2:0.########} {3:0.########} {4:0.########}",
                        separator,
                        posX,
                        posY,
                        posZ,
                        posM));

                if (firstIteration)
                {
                    separator = ",";
                    firstIteration = false;
                }
            }

            valuesBuilder.Append(")");

            return valuesBuilder.ToString();
        }

        /// <summary>
        /// Converts collection of points into polygon wkt.
        /// </summary>
        /// <param name="shapes">Collection of points.</param>
        public static string ToPolygon(params List<WktPoint>[] shapes)
        {
            // Each list becomes one bracketed ring inside "POLYGON ZM(...)", with rings and points
            // both separated by ","; blank coordinates become 0. AddClosingPointIfNecessary may
            // first add one closing ring. Example: lists [(1,2),(3,4)] and [(5,6),(7,8)] give
            // "POLYGON ZM((1 2 0 0,3 4 0 0),(5 6 0 0,7 8 0 0),(7 8 0 0,1 2 0 0))".
            var valuesBuilder = new StringBuilder($"{POLYGON}(");
            bool firstIteration = true;
            string separator = string.Empty;
            var pointCollection = shapes.ToList();

            AddClosingPointIfNecessary(shapes, pointCollection);

            foreach (var points in pointCollection)
            {
                // firstIteration is false here only after an earlier ring has written a point,
                // which puts the "," before every later ring. It is then reset so the first point
                // of this ring gets no separator.
                valuesBuilder.Append(firstIteration ? "(" : ",(");
                firstIteration = true;
                separator = string.Empty;

                foreach (var point in points)
                {
                    var posX = string.IsNullOrWhiteSpace(point.X) ? 0 : decimal.Parse(point.X, CultureInfo.InvariantCulture);
                    var posY = string.IsNullOrWhiteSpace(point.Y) ? 0 : decimal.Parse(point.Y, CultureInfo.InvariantCulture);
                    var posZ = string.IsNullOrWhiteSpace(point.Z) ? 0 : decimal.Parse(point.Z, CultureInfo.InvariantCulture);
                    var posM = string.IsNullOrWhiteSpace(point.M) ? 0 : decimal.Parse(point.M, CultureInfo.InvariantCulture);

                    valuesBuilder.Append(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "{0}{1:0.########} {2:0.########} {3:0.########} {4:0.########}",
                            separator,
                            posX,
                            posY,
                            posZ,
                            posM));

                    if (firstIteration)
                    {
                        separator = ",";
                        firstIteration = false;
                    }
                }

                valuesBuilder.Append(")");
            }

            valuesBuilder.Append(")");
            return valuesBuilder.ToString();
        }

        /// <summary>
        /// Adds the closing point if necessary.
        /// </summary>
        /// <param name="shapes">The shapes.</param>
        /// <param name="pointCollection">The point collection.</param>
        private static void AddClosingPointIfNecessary(List<WktPoint>[] shapes, List<List<WktPoint>> pointCollection)
        {
            // With two or more lists, compares the first point of the first list with the last
            // point of the last list by X, Y and Z, ignoring M. If they differ, a two-point ring
            // from that last point back to the first is appended to pointCollection; shapes itself
            // is not changed. Values are compared as strings, so "1" and "1.0" count as different.
            // A single list is never closed here, and an empty first or last list makes First or
            // Last throw InvalidOperationException.
            if (shapes.Length <= 1)
            {
                return;
            }

            var firstShape = shapes.First();
            var lastShape = shapes.Last();

            var firstPoint = firstShape.First();
            var lastPoint = lastShape.Last();

            if (firstPoint.X == lastPoint.X && firstPoint.Y == lastPoint.Y && firstPoint.Z == lastPoint.Z)
            {
                return;
            }

            pointCollection.Add(new List<WktPoint> { lastPoint, firstPoint });
        }

        /// <summary>
        /// Scrambleds the equals.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list1">The list1.</param>
        /// <param name="list2">The list2.</param>
        /// <returns></returns>
        public static bool ScrambledEquals<T>(IEnumerable<T> list1, IEnumerable<T> list2)
        {
            // Compares two sequences as multisets. It counts each item of list1, decrements the
            // count for each item of list2, and returns false at once for an item list1 lacks.
            // Example: [a, b, a] against [a, a, b] leaves all counts at 0 and gives true, while
            // [a, b] against [a, b, b] leaves b at -1 and gives false. Dictionary keys cannot be
            // null, so a null item throws ArgumentNullException.
            var cnt = new Dictionary<T, int>();
            foreach (T s in list1)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]++;
                }
                else
                {
                    cnt.Add(s, 1);
                }
            }

            foreach (T s in list2)
            {
                if (cnt.ContainsKey(s))
                {
                    cnt[s]--;
                }
                else
                {
                    return false;
                }
            }

            return cnt.Values.All(c => c == 0);
        }

        /// <summary>
        /// This is an iterator method, so nothing runs, not even the format default or the
        /// ArgumentException, until the result is enumerated. Each group of four slots from
        /// ExtractPointsFromSingleLine becomes one WktPoint, and empty slots print as "0". Example:
        /// "LINESTRING ZM(1 2 3 4, 5 6 7 8)" yields two points, and "LINESTRING(1 2)" yields one
        /// point with Z and M "0".
        /// </summary>
        public static IEnumerable<WktPoint> FromWktLineToPointWkt(string lineWkt, string format = null)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                format = "0.########";
            }

            // Text that fails parsing makes ExtractPointsFromSingleLine return null, and Count
            // then throws ArgumentNullException. Text shorter than eight characters instead gives
            // one point of four zeros.
            var points = ExtractPointsFromSingleLine(lineWkt);
            int pointsCount = points.Count();

            if (!points.Any() || pointsCount % 4 != 0)
            {
                throw new ArgumentException("inccorect value of line wkt");
            }

            for (int i = 0; i < pointsCount; i += 4)
            {
                yield return
                    new WktPoint()
                    {
                        X = points[i].HasValue ? points[i].Value.ToString(format, CultureInfo.InvariantCulture) : "0",
                        Y = points[i + 1].HasValue ? points[i + 1].Value.ToString(format, CultureInfo.InvariantCulture) : "0",
                        Z = points[i + 2].HasValue ? points[i + 2].Value.ToString(format, CultureInfo.InvariantCulture) : "0",
                        M = points[i + 3].HasValue ? points[i + 3].Value.ToString(format, CultureInfo.InvariantCulture) : "0"
                    };
            }
        }

        /// <summary>
        /// Also an iterator. Each line's points are read in full by ToList as that line is yielded,
        /// so a bad line throws at that step of the enumeration.
        /// </summary>
        public static IEnumerable<WktLine> FromWktMultiLineToLinesWkt(string multiLineWkt, string format = null)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                format = "0.########";
            }

            // Keeps everything from the first "(" to the last ")" and splits lines only on the
            // exact sequence "),(", so a separator written as "), (" is not split. Example:
            // "MULTILINESTRING ZM((1 2 3 4,5 6 7 8),(9 9 9 9,8 8 8 8))" gives "((1 2 3 4,5 6 7 8)"
            // and "(9 9 9 9,8 8 8 8))", whose brackets ExtractData then strips.
            var startPos = multiLineWkt.IndexOf("(");
            var endPos = multiLineWkt.LastIndexOf(")");
            multiLineWkt = multiLineWkt.Substring(startPos, endPos - startPos + 1);

            multiLineWkt = multiLineWkt.Replace("),(", ")\n(");

            var detachedStrings = multiLineWkt.Split('\n');

            foreach (string detachedString in detachedStrings)
            {
                yield return new WktLine()
                {
                    WktPoints = FromWktLineToPointWkt(detachedString, format).ToList()
                };
            }
        }

        /// <summary>
        /// Unlike the line readers, this runs eagerly and defaults to five decimals. It keeps the
        /// text from the first "(" to the end and splits rings on "),(" the same way; ExtractData
        /// then removes each ring's remaining brackets.
        /// </summary>
        public static List<IEnumerable<WktPoint>> FromWktPolygon(string polygonString, string format = null)
        {
            var polygonCollection = new List<IEnumerable<WktPoint>>();

            if (string.IsNullOrEmpty(format))
            {
                format = "0.#####";
            }

            int startPos = polygonString.IndexOf("(");
            polygonString = polygonString.Substring(
                startPos,
                polygonString.Length - startPos);

            polygonString = polygonString.Replace("),(", ")\n(");

            string[] detachedStrings = polygonString.Split('\n');

            foreach (string detachedString in detachedStrings)
            {
                polygonCollection.Add(
                    GetPointsFromSinglePolygonShape(detachedString, format).ToList());
            }

            return polygonCollection;
        }

        /// <summary>
        /// Performs the same slot-to-WktPoint conversion as FromWktLineToPointWkt and differs only
        /// in the five-decimal default; the ToList in FromWktPolygon runs it at once.
        /// </summary>
        private static IEnumerable<WktPoint> GetPointsFromSinglePolygonShape(
            string lineWkt,
            string format = null)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                format = "0.#####";
            }

            var points = ExtractPointsFromSingleLine(lineWkt);
            int pointsCount = points.Count();

            if (!points.Any() || pointsCount % 4 != 0)
            {
                throw new ArgumentException("inccorect value of line wkt");
            }

            for (int i = 0; i < pointsCount; i += 4)
            {
                yield return
                    new WktPoint()
                    {
                        X = points[i].HasValue ? points[i].Value.ToString(format, CultureInfo.InvariantCulture) : "0",
                        Y = points[i + 1].HasValue ? points[i + 1].Value.ToString(format, CultureInfo.InvariantCulture) : "0",
                        Z = points[i + 2].HasValue ? points[i + 2].Value.ToString(format, CultureInfo.InvariantCulture) : "0",
                        M = points[i + 3].HasValue ? points[i + 3].Value.ToString(format, CultureInfo.InvariantCulture) : "0"
                    };
            }
        }

        /// <summary>
        /// Returns a flat array with four slots per comma-separated point, in X, Y, Z, M order, or
        /// null when any value fails to parse. Blank or short text gives four nulls.
        /// </summary>
        private static decimal?[] ExtractPointsFromSingleLine(string wkt)
        {
            try
            {
                decimal? evalValue = null;

                if (string.IsNullOrWhiteSpace(wkt) || wkt.Length < 8)
                {
                    return new[] { evalValue, evalValue, evalValue, evalValue };
                }

                // Strips one bracket level per pass until none remain, which also discards
                // everything after the first ")" of the text.
                while (wkt.Contains("("))
                {
                    wkt = ExtractData(wkt);
                }

                // The array is sized from the comma count before any value is read, with four
                // slots per point.
                string[] points = wkt.Split(',');
                decimal?[] pointsAsValue = new decimal?[points.Length * 4];

                // Splitting points by comma but removing and keeping proper values
                int posIndex = 0;
                foreach (string point in points)
                {
                    string[] pointValues = point.Trim().Split(' ');

                    for (int i = 0; i < pointValues.Length; i++)
                    {
                        // Empty pieces from repeated spaces are skipped, so they take no slot.
                        if (string.IsNullOrWhiteSpace(pointValues[i]))
                        {
                            continue;
                        }

                        // decimal.Parse with only a format provider uses NumberStyles.Number,
                        // which does not allow exponents. Values like "1E-05" therefore go through
                        // double.Parse and are then cast to decimal.
                        if (pointValues[i].Contains("e") || pointValues[i].Contains("E"))
                        {
                            pointsAsValue[posIndex] =
                                (decimal)double.Parse(pointValues[i], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            pointsAsValue[posIndex] =
                                decimal.Parse(pointValues[i], CultureInfo.InvariantCulture);
                        }
                        posIndex++;
                    }
                    // The next point starts at its own group of four slots, so a point with fewer
                    // values leaves its Z and M slots empty.
                    posIndex = (posIndex + 3) / 4 * 4;
                }

                return pointsAsValue;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only a ShapeArc has a length here. Any other parsed shape, or a null parse, gives 0.
        /// </summary>
        public static double Get3DLength(string wkt)
        {
            var shape = ShapeWKT.Parse(wkt);

            if (shape is ShapeArc)
            {
                return (shape as ShapeArc).GetLength();
            }

            return 0;
        }

        /// <summary>
        /// Same rule as Get3DLength, reporting GetLength2D instead of GetLength.
        /// </summary>
        public static double Get2DLength(string wkt)
        {
            var shape = ShapeWKT.Parse(wkt);

            if (shape is ShapeArc)
            {
                return (shape as ShapeArc).GetLength2D();
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// Coordinates are held as invariant-culture strings. The writers treat a blank value as 0,
        /// and the readers fill missing values with "0".
        /// </summary>
        public struct WktPoint
        {
            public string X { get; set; }

            public string Y { get; set; }

            public string Z { get; set; }

            public string M { get; set; }
        }

        /// <summary>
        /// Holds one line's points as filled by FromWktMultiLineToLinesWkt.
        /// </summary>
        public struct WktLine
        {
            public List<WktPoint> WktPoints { get; set; }
        }

        public struct WktMultiLine
        {
            public List<WktLine> WktLines { get; set; }
        }

        /// <summary>
        /// Unknown is what GetShapeTypeFromString returns for blank or unmatched text.
        /// </summary>
        public enum WktShapeType
        {
            Point,
            Line,
            Polygon,
            Unknown
        }
    }
}
