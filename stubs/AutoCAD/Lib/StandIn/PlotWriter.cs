// Part of the CAD host stand-in: what its plotters write. A layout is drawn from the drawing's own
// geometry onto its paper: the model layout fits the model extents to the paper (or uses its
// standard scale), a paper layout draws its paper-space entities at 1:1 and, through each viewport
// that is on, the model space at the viewport's scale, clipped to the viewport. "DWG To PDF.pc3"
// writes a one-page vector PDF (text in the standard Helvetica font, so only its Latin letters
// show), "PublishToWeb PNG.pc3" a PNG of the paper at the medium's pixel size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class PlotWriter
    {
        /// <summary>A stroke on the paper, in paper units (millimetres, or pixels for a raster medium).</summary>
        private sealed class Stroke
        {
            public List<Point2d> Points = new List<Point2d>();
            public bool Closed;
            public string Text;
            public double TextHeight;
            public Extents2d? Clip;
        }

        /// <summary>Plots the layout with the page setup (device, paper, scale, rotation) to the file.</summary>
        public static void Write(Database db, PlotSettings settings, Layout layout, string fileName)
        {
            var device = PlottingServices.PlotConfigManager.Find(settings.PlotConfigurationName);
            if (device == null || !device.IsPlotToFile) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: 设备 " + settings.PlotConfigurationName + " 不能打印到文件");
            var paper = settings.PlotPaperSize;
            if (settings.PlotRotation == PlotRotation.Degrees090 || settings.PlotRotation == PlotRotation.Degrees270) paper = new Point2d(paper.Y, paper.X);
            var strokes = Strokes(db, settings, layout, paper);
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (device.DefaultFileExtension == "png") WritePng(strokes, paper, fileName);
            else WritePdf(strokes, paper, fileName);
        }

        private static List<Stroke> Strokes(Database db, PlotSettings settings, Layout layout, Point2d paper)
        {
            var result = new List<Stroke>();
            const double margin = 5;
            // The model layout always plots the extents of the shown entities, centred, inside a
            // fixed margin of 5 paper units; plot type, plot offset, centring and the device's
            // printable area, which AutoCAD honours, are not read.
            if (layout.ModelType)
            {
                var model = db.ModelSpaceRecord.Entities.Where(e => !e.IsErased && IsShown(db, e)).ToList();
                var ext = new Extents3d(); bool any = false;
                foreach (var e in model) { try { ext.AddExtents(e.GeometricExtents); any = true; } catch { } }
                if (!any) return result;
                double w = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1e-9), h = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1e-9);
                double fit = Math.Min((paper.X - 2 * margin) / w, (paper.Y - 2 * margin) / h);
                double scale = settings.UseStandardScale && settings.StdScaleType != StdScaleType.ScaleToFit ? settings.StdScale
                    : !settings.UseStandardScale ? settings.CustomPrintScale.GetScale() : fit;
                var c = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
                Func<Point3d, Point2d> map = p => new Point2d(paper.X / 2 + (p.X - c.X) * scale, paper.Y / 2 + (p.Y - c.Y) * scale);
                foreach (var e in model) Add(result, db, e, map, scale, null, 0);
                return result;
            }
            if (!(layout.BlockTableRecordId.Target is BlockTableRecord space)) return result;
            // A paper layout is drawn at 1:1 from the paper origin whatever scale and offset the
            // page setup holds; AutoCAD applies both.
            Func<Point3d, Point2d> onPaper = p => new Point2d(p.X, p.Y);
            foreach (var e in space.Entities.Where(x => !x.IsErased && IsShown(db, x)))
            {
                if (e is Viewport vp)
                {
                    if (!vp.On || vp.Number == 1) continue;
                    var clip = new Extents2d(vp.CenterPoint.X - vp.Width / 2, vp.CenterPoint.Y - vp.Height / 2, vp.CenterPoint.X + vp.Width / 2, vp.CenterPoint.Y + vp.Height / 2);
                    var s = vp.CustomScale;
                    // Model space is seen straight from above with no twist and is clipped to the
                    // viewport's rectangle; AutoCAD uses the viewport's view direction, twist,
                    // per-viewport layer freezes and any non-rectangular clip boundary.
                    Func<Point3d, Point2d> through = p => new Point2d(vp.CenterPoint.X + (p.X - vp.ViewCenter.X) * s, vp.CenterPoint.Y + (p.Y - vp.ViewCenter.Y) * s);
                    foreach (var m in db.ModelSpaceRecord.Entities.Where(x => !x.IsErased && IsShown(db, x))) Add(result, db, m, through, s, clip, 0);
                    continue;
                }
                Add(result, db, e, onPaper, 1, null, 0);
            }
            return result;
        }

        /// <summary>An entity is plotted when its layer is on, thawed and plottable.</summary>
        private static bool IsShown(Database db, Entity e) =>
            !(db.LayerNamed(e.Layer).Target is LayerTableRecord l) || (!l.IsOff && !l.IsFrozen && l.IsPlottable);

        private static void Add(List<Stroke> result, Database db, Entity e, Func<Point3d, Point2d> map, double scale, Extents2d? clip, int depth)
        {
            switch (e)
            {
                // Text keeps only its insertion point and height; rotation, justification, style
                // font and MText wrapping, which AutoCAD plots, are dropped.
                case DBText t:
                    result.Add(new Stroke { Points = { map(t.Position) }, Text = t.TextString, TextHeight = t.Height * scale, Clip = clip });
                    return;
                case MText mt:
                    result.Add(new Stroke { Points = { map(mt.Location) }, Text = mt.Text, TextHeight = mt.TextHeight * scale, Clip = clip });
                    return;
                case Curve c when !(c is Ray) && !(c is Xline):
                    {
                        var s = new Stroke { Closed = c.Closed, Clip = clip };
                        foreach (var p in c.Sample()) s.Points.Add(map(p));
                        if (s.Points.Count >= 2) result.Add(s);
                        return;
                    }
            }
            if (depth > 8) return;
            var parts = new DBObjectCollection();
            try { e.Explode(parts); } catch { return; }
            foreach (DBObject o in parts) if (o is Entity pe) Add(result, db, pe, map, scale, clip, depth + 1);
        }

        // ---------- PDF ----------

        private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static void WritePdf(List<Stroke> strokes, Point2d paper, string fileName)
        {
            const double pt = 72 / 25.4;
            var content = new StringBuilder();
            // Every stroke is black and of one width; colours, lineweights, linetypes and plot
            // styles, which AutoCAD applies, are ignored.
            content.Append("0.5 w 0 0 0 RG 0 0 0 rg\n");
            foreach (var s in strokes)
            {
                content.Append("q\n");
                if (s.Clip.HasValue)
                {
                    var c = s.Clip.Value;
                    content.Append(N(c.MinPoint.X * pt)).Append(' ').Append(N(c.MinPoint.Y * pt)).Append(' ')
                        .Append(N((c.MaxPoint.X - c.MinPoint.X) * pt)).Append(' ').Append(N((c.MaxPoint.Y - c.MinPoint.Y) * pt)).Append(" re W n\n");
                }
                if (s.Text != null)
                {
                    var latin = new string(s.Text.Where(ch => ch >= 32 && ch < 127 && ch != '(' && ch != ')' && ch != '\\').ToArray());
                    if (latin.Length > 0)
                        content.Append("BT /F1 ").Append(N(Math.Max(1, s.TextHeight * pt))).Append(" Tf ").Append(N(s.Points[0].X * pt)).Append(' ').Append(N(s.Points[0].Y * pt))
                            .Append(" Td (").Append(latin).Append(") Tj ET\n");
                }
                else
                {
                    for (int i = 0; i < s.Points.Count; i++)
                        content.Append(N(s.Points[i].X * pt)).Append(' ').Append(N(s.Points[i].Y * pt)).Append(i == 0 ? " m\n" : " l\n");
                    content.Append(s.Closed ? "s\n" : "S\n");
                }
                content.Append("Q\n");
            }
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(paper.X * pt) + " " + N(paper.Y * pt) + "] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "endstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(fileName, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        // ---------- PNG ----------

        private static void WritePng(List<Stroke> strokes, Point2d paper, string fileName)
        {
            int w = Math.Max(1, (int)Math.Round(paper.X)), h = Math.Max(1, (int)Math.Round(paper.Y));
            using (var bmp = new System.Drawing.Bitmap(w, h))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 1))
            {
                g.Clear(System.Drawing.Color.White);
                System.Drawing.PointF P(Point2d p) => new System.Drawing.PointF((float)p.X, (float)(h - p.Y));
                foreach (var s in strokes)
                {
                    g.ResetClip();
                    if (s.Clip.HasValue)
                    {
                        var c = s.Clip.Value;
                        g.SetClip(new System.Drawing.RectangleF((float)c.MinPoint.X, (float)(h - c.MaxPoint.Y), (float)(c.MaxPoint.X - c.MinPoint.X), (float)(c.MaxPoint.Y - c.MinPoint.Y)));
                    }
                    if (s.Text != null)
                    {
                        using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, (float)Math.Max(4, s.TextHeight), System.Drawing.GraphicsUnit.Pixel))
                            g.DrawString(s.Text, font, System.Drawing.Brushes.Black, P(s.Points[0]).X, P(s.Points[0]).Y - (float)s.TextHeight);
                        continue;
                    }
                    var pts = s.Points.Select(P).ToList();
                    if (s.Closed) pts.Add(pts[0]);
                    g.DrawLines(pen, pts.ToArray());
                }
                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
