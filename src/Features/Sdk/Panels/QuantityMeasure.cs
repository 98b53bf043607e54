/*
 * Measures AutoCAD entities as length, area, volume or count, and can also read a number out of a
 * text entity. Measure picks the measure from a dimension code, turns NaN or negative results into
 * null, and scales the rest by the panel unit scale raised to that dimension. MeasureHandle turns
 * a handle string into an entity inside a read transaction and then hands it to Measure.
 * QuantityPanelConfig carries one panel's labels, unit dimension and delegates.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels
{
    // ================================================================
    //  Quantity measurement helpers
    // ================================================================
    public static class QuantityMeasure
    {
        public static double Length(Entity e)
        {
            // A curve's length is the distance along it up to its end parameter, so arcs and
            // polylines are measured along their path.
            if (e is Curve c) return c.GetDistanceAtParameter(c.EndParam);
            // A solid has no path length, so the longest side of its bounding box is used.
            if (e is Solid3d s) return LongestSide(s.GeometricExtents);
            return 0;
        }

        public static double Area(Entity e)
        {
            if (e is Circle c) return c.Area;
            if (e is Ellipse el) return el.Area;
            if (e is Region r) return r.Area;
            if (e is Hatch h) return h.Area;
            // Open polylines and splines give 0 instead of an area.
            if (e is Polyline pl) return pl.Closed ? pl.Area : 0;
            if (e is Spline sp) return sp.Closed ? sp.Area : 0;
            return 0;
        }

        public static double Volume(Entity e)
        {
            if (e is Solid3d s) return s.MassProperties.Volume;
            return 0;
        }

        /// <summary>
        /// The entity is ignored, so each entity adds exactly one.
        /// </summary>
        public static double Count(Entity e)
        {
            return 1;
        }

        private static double LongestSide(Extents3d b)
        {
            return Math.Max(
                Math.Max(b.MaxPoint.X - b.MinPoint.X,
                         b.MaxPoint.Y - b.MinPoint.Y),
                         b.MaxPoint.Z - b.MinPoint.Z);
        }

        // --- Generalized Measurement Engine ---
        public static double? Measure(Entity entity, int dim)
        {
            if (entity == null) return null;

            // === NEGATIVE DIMENSION: DIRECT TEXT READING ===
            if (dim < 0)
            {
                // Entities that are neither DBText nor MText have no text and give null.
                string text = (entity as DBText)?.TextString ?? (entity as MText)?.Text;
                if (string.IsNullOrEmpty(text)) return null;

                // Only the first number is taken: "L=12.5m" gives 12.5, and a leading minus is
                // kept.
                var m = Regex.Match(text, @"-?\d+\.?\d*");
                if (m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                    return val;
                return null;
            }

            // === ZERO DIMENSION: PURE COUNTING ===
            if (dim == 0) return 1.0;

            // Codes above 3 give 0.
            double raw = dim switch
            {
                1 => Length(entity),
                2 => Area(entity),
                3 => Volume(entity),
                _ => 0.0
            };

            // Zero passes through; only NaN or negative values become null.
            if (double.IsNaN(raw) || raw < 0) return null;

            double unitScale = QuantityPanelBase.UnitScale();
            // The scale is raised to the power of the dimension: a unit scale of 0.001 turns an
            // area of 2,000,000 into 2. A NaN scale leaves values unscaled.
            double scale = double.IsNaN(unitScale) ? 1.0 : Math.Pow(unitScale, dim);

            return raw * scale;
        }

        public static double? MeasureHandle(Database database, string handle, int dim)
        {
            if (database == null || string.IsNullOrEmpty(handle)) return null;
            try
            {
                // A handle that does not resolve, or any exception, gives null.
                ObjectId id = XDataManager.ResolveHandle(database, handle);
                if (id.IsNull) return null;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // The entity is only read, so committing after measuring has no effect on the
                    // drawing.
                    var result = Measure(ent, dim);
                    tr.Commit();
                    return result;
                }
            }
            catch { return null; }
        }
    }

    public class QuantityPanelConfig
    {
        public string Title;
        public string TabName;
        public string InfoText;
        public string UnitSuffix = "";
        public string QuantityLabel;
        public string UnitLabel;
        /// <summary>
        /// Used as the power applied to the unit scale.
        /// </summary>
        public int UnitDimension = 1;
        public Func<Entity, bool> IsMeasurable;
        public Func<Entity, double> GetQuantity;
        public Func<Entity, string> TypeLabel;
        public string QuantityType;
        public string QuantityUnit;
        public string[] SupportedTypes;
    }
}
