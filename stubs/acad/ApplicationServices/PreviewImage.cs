// Part of the plain stand-in for AutoCAD: what Document.CapturePreviewImage returns. AutoCAD's renderer is not rebuilt:
// this is a plain drawing of the model-space entities in the current view, black thin lines on white -- lines, arcs,
// circles and polylines from their geometry, texts as plain text, blocks / MText / regions through Explode. Hatches,
// dimensions and the other entities are left out.
using System;
using System.Drawing;
using Autodesk.AutoCAD.CommandLine;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class PreviewImage
    {
        internal static Bitmap Draw(Database db, int w, int h)
        {
            var b = new Bitmap(w, h);
            Host.ViewState v = Host.View;
            double s = Math.Min(w / Math.Max(1e-9, v.Width), h / Math.Max(1e-9, v.Height));
            Func<Point3d, PointF> px = p => new PointF((float)(w / 2.0 + (p.X - v.Center.X) * s), (float)(h / 2.0 - (p.Y - v.Center.Y) * s));
            using (var g = Graphics.FromImage(b))
            using (var pen = new Pen(Color.Black, 1))
            {
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var ms = SymbolUtilityServices.GetBlockModelSpaceId(db).Obj as BlockTableRecord;
                if (ms != null) foreach (ObjectId id in ms) { var e = id.Obj as Entity; if (e != null && !e.IsErased) One(g, pen, e, px, s, 0); }
            }
            return b;
        }

        static void One(Graphics g, Pen pen, Entity e, Func<Point3d, PointF> px, double s, int depth)
        {
            var lay = e.LayerId.Obj as LayerTableRecord;
            if (!e.Visible || lay != null && (lay.IsOff || lay.IsFrozen) || depth > 8) return;
            try
            {
                var t = e as DBText;
                if (t != null)
                {
                    float hp = (float)(t.Height * s);
                    if (hp < 2 || t.TextString.Length == 0) return;
                    var st = g.Save();
                    PointF p = px(t.Position);
                    g.TranslateTransform(p.X, p.Y); g.RotateTransform((float)(-t.Rotation * 180 / Math.PI));
                    using (var f = new Font(FontFamily.GenericSansSerif, hp * 1.35f, GraphicsUnit.Pixel)) g.DrawString(t.TextString, f, Brushes.Black, 0, -hp * 1.6f);
                    g.Restore(st);
                    return;
                }
                if (e is Line || e is Arc || e is Circle)
                {
                    var c = (Curve)e;
                    double t0 = c.StartParam, t1 = c.EndParam;
                    int n = e is Line ? 1 : Math.Max(8, (int)Math.Ceiling((t1 - t0) * 16));
                    var pts = new PointF[n + 1];
                    for (int i = 0; i <= n; i++) pts[i] = px(c.GetPointAtParameter(t0 + (t1 - t0) * i / n));
                    g.DrawLines(pen, pts);
                    return;
                }
                if (e is Polyline || e is BlockReference || e is MText || e is DatabaseServices.Region)
                {
                    var parts = new DBObjectCollection();
                    e.Explode(parts);
                    foreach (DBObject o in parts) { var pe = o as Entity; if (pe != null) One(g, pen, pe, px, s, depth + 1); }
                    var br = e as BlockReference;
                    if (br != null) foreach (ObjectId a in br.AttributeCollection) { var ar = a.Obj as Entity; if (ar != null && !ar.IsErased) One(g, pen, ar, px, s, depth + 1); }
                }
            }
            catch (System.Exception) { }   // an entity the stand-in cannot draw is left out
        }
    }
}
