// Part of the plain stand-in for AutoCAD's API: text entities (DBText, attributes, MText) with approximate metrics.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    /// <summary>Text metrics of the stand-in: no fonts, each character is 0.62·height·width factor wide.</summary>
    static class TextMetrics
    {
        /// <summary>
        /// Widths here come from the character count alone and ignore font, text style, oblique
        /// angle and which characters are used. AutoCAD measures the actual glyphs. Every extent,
        /// alignment and MText size in this file rests on this.
        /// </summary>
        internal const double CharWidth = 0.62;
        internal static double Width(string s, double h, double wf) { return (s ?? "").Length * CharWidth * h * (wf > 0 ? wf : 1); }
        /// <summary>Box of a text block whose local frame starts at the lower-left corner, turned by rot about base.</summary>
        internal static Extents3d Box(Point3d base_, double rot, double x0, double y0, double x1, double y1)
        {
            double c = Math.Cos(rot), s = Math.Sin(rot); var e = new Extents3d();
            foreach (var p in new[] { new Point2d(x0, y0), new Point2d(x1, y0), new Point2d(x1, y1), new Point2d(x0, y1) })
                e.AddPoint(new Point3d(base_.X + p.X * c - p.Y * s, base_.Y + p.X * s + p.Y * c, base_.Z));
            return e;
        }
    }

    public class DBText : Entity
    {
        string text = ""; double height = 2.5, rotation, widthFactor = 1, oblique;
        Point3d position, alignment; ObjectId styleId;
        TextHorizontalMode hmode; TextVerticalMode vmode; bool mirrorX;

        public DBText() { }
        public string TextString { get { return text; } set { AssertWriteEnabled(); text = value ?? ""; } }
        public double Height { get { return height; } set { AssertWriteEnabled(); height = value; } }
        public double Rotation { get { return rotation; } set { AssertWriteEnabled(); rotation = value; } }
        public double WidthFactor { get { return widthFactor; } set { AssertWriteEnabled(); widthFactor = value; } }
        public double Oblique { get { return oblique; } set { AssertWriteEnabled(); oblique = value; } }
        public Point3d Position { get { return position; } set { AssertWriteEnabled(); position = value; } }
        public Point3d AlignmentPoint { get { return alignment; } set { AssertWriteEnabled(); alignment = value; } }
        public ObjectId TextStyleId { get { return styleId; } set { AssertWriteEnabled(); styleId = value; } }
        public TextHorizontalMode HorizontalMode { get { return hmode; } set { AssertWriteEnabled(); hmode = value; } }
        public TextVerticalMode VerticalMode { get { return vmode; } set { AssertWriteEnabled(); vmode = value; } }
        public bool IsDefaultAlignment { get { return hmode == TextHorizontalMode.TextLeft && vmode == TextVerticalMode.TextBase; } }
        public bool IsMirroredInX { get { return mirrorX; } set { AssertWriteEnabled(); mirrorX = value; } }

        double TextWidth { get { return TextMetrics.Width(text, height, widthFactor); } }
        /// <summary>Offset of the insertion (Position) from the alignment point, along the text's own axes.</summary>
        void Offset(out double dx, out double dy)
        {
            double w = TextWidth;
            dx = hmode == TextHorizontalMode.TextCenter || hmode == TextHorizontalMode.TextMid ? -w / 2 : hmode == TextHorizontalMode.TextRight ? -w : 0;
            dy = hmode == TextHorizontalMode.TextMid ? -height / 2
               : vmode == TextVerticalMode.TextVerticalMid ? -height / 2 : vmode == TextVerticalMode.TextTop ? -height : 0;
        }
        /// <summary>Places Position from AlignmentPoint for the alignment modes, as AutoCAD does on AdjustAlignment.</summary>
        public void AdjustAlignment(Database alignmentDb)
        {
            // alignmentDb is not read here. Placement uses the fixed character width rather than
            // the text style from the database, as AutoCAD does.
            if (IsDefaultAlignment) return;
            AssertWriteEnabled();
            if (hmode == TextHorizontalMode.TextAlign || hmode == TextHorizontalMode.TextFit)
            {   // the text runs from Position to AlignmentPoint
                var d = alignment - position; rotation = Math.Atan2(d.Y, d.X);
                if (hmode == TextHorizontalMode.TextAlign && text.Length > 0) height = d.Length / (text.Length * TextMetrics.CharWidth * (widthFactor > 0 ? widthFactor : 1));
                else if (hmode == TextHorizontalMode.TextFit && height > 0 && text.Length > 0) widthFactor = d.Length / (text.Length * TextMetrics.CharWidth * height);
                return;
            }
            double dx, dy; Offset(out dx, out dy);
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            position = new Point3d(alignment.X + dx * c - dy * s, alignment.Y + dx * s + dy * c, alignment.Z);
        }
        Point3d Anchor()
        {   // a text that was never adjusted still shows at its alignment point
            if (IsDefaultAlignment || hmode == TextHorizontalMode.TextAlign || hmode == TextHorizontalMode.TextFit) return position;
            double dx, dy; Offset(out dx, out dy); double c = Math.Cos(rotation), s = Math.Sin(rotation);
            return new Point3d(alignment.X + dx * c - dy * s, alignment.Y + dx * s + dy * c, alignment.Z);
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                if (text.Trim().Length == 0) throw EntGeo.Invalid("empty text");
                return TextMetrics.Box(Anchor(), rotation, 0, 0, TextWidth, height);
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            position = position.TransformBy(m); alignment = alignment.TransformBy(m);
            rotation += ang; height *= k;
        }
        internal override string Describe()
        {
            return "\"" + text + "\" h " + EntGeo.N(height) + " at " + EntGeo.P(IsDefaultAlignment ? position : alignment)
                + (rotation != 0 ? " rot " + EntGeo.Deg(rotation) : "");
        }
    }

    public class AttributeDefinition : DBText
    {
        string tag = "", prompt = ""; bool constant, invisible, verifiable, preset;
        public AttributeDefinition() { }
        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        { Position = position; TextString = text; this.tag = tag ?? ""; this.prompt = prompt ?? ""; TextStyleId = style; }
        public string Tag { get { return tag; } set { AssertWriteEnabled(); tag = value ?? ""; } }
        public string Prompt { get { return prompt; } set { AssertWriteEnabled(); prompt = value ?? ""; } }
        public bool Constant { get { return constant; } set { AssertWriteEnabled(); constant = value; } }
        public bool Invisible { get { return invisible; } set { AssertWriteEnabled(); invisible = value; } }
        public bool Verifiable { get { return verifiable; } set { AssertWriteEnabled(); verifiable = value; } }
        public bool Preset { get { return preset; } set { AssertWriteEnabled(); preset = value; } }
        internal override string Describe() { return "tag " + tag + " default " + base.Describe(); }
    }

    public class AttributeReference : DBText
    {
        string tag = ""; bool invisible;
        public AttributeReference() { }
        public string Tag { get { return tag; } set { AssertWriteEnabled(); tag = value ?? ""; } }
        public bool Invisible { get { return invisible; } set { AssertWriteEnabled(); invisible = value; } }
        /// <summary>Takes tag, text and placement from the definition, moved by the block's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            // Oblique is not copied from the definition here, though AutoCAD's method takes it
            // along with the other text properties.
            AssertWriteEnabled(); tag = def.Tag; invisible = def.Invisible;
            TextString = def.TextString; Height = def.Height; Rotation = def.Rotation; WidthFactor = def.WidthFactor;
            Position = def.Position; AlignmentPoint = def.AlignmentPoint; TextStyleId = def.TextStyleId;
            HorizontalMode = def.HorizontalMode; VerticalMode = def.VerticalMode;
            EntGeo.Props(def, this);
            TransformBy(blockTransform);
        }
        internal override string Describe() { return tag + "=" + base.Describe(); }
    }

    public class MText : Entity
    {
        string contents = ""; double height = 2.5, width, rotation, bgScale = 1.5, lineSpacing = 1;
        Point3d location; ObjectId styleId; AttachmentPoint attachment = AttachmentPoint.TopLeft;
        bool bgFill, useBgColor; Colors.Color bgColor;

        public MText() { }
        public string Contents { get { return contents; } set { AssertWriteEnabled(); contents = value ?? ""; } }
        /// <summary>The contents with the format codes removed; paragraph breaks become new lines.</summary>
        public string Text { get { return Plain(contents); } }
        public double TextHeight { get { return height; } set { AssertWriteEnabled(); height = value; } }
        /// <summary>
        /// Height is derived from the line count with a fixed line pitch of 5/3 of the text height
        /// and has no setter here. LineSpacingFactor is stored but never used, while AutoCAD spaces
        /// lines by that factor.
        /// </summary>
        public double Height { get { return LineCount() * height * 5 / 3 - height * 2 / 3; } }
        public double Width { get { return width; } set { AssertWriteEnabled(); width = value; } }
        /// <summary>
        /// Lines are never wrapped at Width here. ActualWidth is the longest line measured by the
        /// fixed character width, while AutoCAD wraps the contents to a nonzero Width.
        /// </summary>
        public double ActualWidth { get { double w = 0; foreach (var l in Lines()) w = Math.Max(w, TextMetrics.Width(l, height, 1)); return w; } }
        public double ActualHeight { get { return Height; } }
        public double Rotation { get { return rotation; } set { AssertWriteEnabled(); rotation = value; } }
        public double LineSpacingFactor { get { return lineSpacing; } set { AssertWriteEnabled(); lineSpacing = value; } }
        public Point3d Location { get { return location; } set { AssertWriteEnabled(); location = value; } }
        public ObjectId TextStyleId { get { return styleId; } set { AssertWriteEnabled(); styleId = value; } }
        public AttachmentPoint Attachment { get { return attachment; } set { AssertWriteEnabled(); attachment = value; } }
        public bool BackgroundFill { get { return bgFill; } set { AssertWriteEnabled(); bgFill = value; } }
        public bool UseBackgroundColor { get { return useBgColor; } set { AssertWriteEnabled(); useBgColor = value; } }
        public Colors.Color BackgroundFillColor { get { return bgColor; } set { AssertWriteEnabled(); bgColor = value; } }
        public double BackgroundScaleFactor { get { return bgScale; } set { AssertWriteEnabled(); bgScale = value; } }

        string[] Lines() { return Text.Replace("\r\n", "\n").Split('\n'); }
        int LineCount() { return Lines().Length; }

        /// <summary>Strips MText format codes: \P and \X breaks, \~ spaces, \{ \} \\ escapes, {…} groups,
        /// \L \O \K … toggles, and \f…; \H…; \C…; style codes; %%c/%%d/%%p become ⌀ ° ±.</summary>
        internal static string Plain(string s)
        {
            var o = new StringBuilder(); s = s ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') continue;
                if (c == '%' && i + 2 < s.Length && s[i + 1] == '%')
                {
                    char k = char.ToLowerInvariant(s[i + 2]);
                    if (k == 'c') { o.Append('⌀'); i += 2; continue; }
                    if (k == 'd') { o.Append('°'); i += 2; continue; }
                    if (k == 'p') { o.Append('±'); i += 2; continue; }
                    if (k == '%') { o.Append('%'); i += 2; continue; }
                }
                if (c != '\\' || i + 1 >= s.Length) { o.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case '\\': case '{': case '}': o.Append(n); break;
                    case 'P': case 'X': o.Append("\r\n"); break;
                    case '~': o.Append(' '); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;
                    case 'S':
                        {   // stacked text \Sa^b; → a/b
                            int e = s.IndexOf(';', i + 1); string t = e < 0 ? s.Substring(i + 1) : s.Substring(i + 1, e - i - 1);
                            o.Append(Regex.Replace(t, "[#^]", "/")); i = e < 0 ? s.Length : e; break;
                        }
                    case 'U':
                        if (i + 5 < s.Length && s[i + 1] == '+')
                        {
                            int cp; if (int.TryParse(s.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, null, out cp)) { o.Append((char)cp); i += 5; break; }
                        }
                        o.Append(n); break;
                    default:
                        if ("fFHhCcTtQqWwAap".IndexOf(n) >= 0) { int e = s.IndexOf(';', i + 1); i = e < 0 ? s.Length : e; }
                        else o.Append(n);
                        break;
                }
            }
            return o.ToString();
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (Text.Trim().Length == 0) throw EntGeo.Invalid("empty mtext");
                double w = ActualWidth, h = Height; int a = (int)attachment - 1, col = a % 3, row = a / 3;
                double x0 = -w * col / 2.0, y1 = h * row / 2.0;  // top-left corner relative to Location
                return TextMetrics.Box(location, rotation, x0, y1 - h, x0 + w, y1);
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            location = location.TransformBy(m); rotation += ang; height *= k; width *= k;
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            var lines = Lines(); double c = Math.Cos(rotation), s = Math.Sin(rotation);
            double w = ActualWidth, h = Height; int a = (int)attachment - 1;
            double x0 = -w * (a % 3) / 2.0, top = h * (a / 3) / 2.0;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                double y = top - height - i * height * 5 / 3;
                var t = new DBText { TextString = lines[i], Height = height, Rotation = rotation, TextStyleId = styleId,
                    Position = new Point3d(location.X + x0 * c - y * s, location.Y + x0 * s + y * c, location.Z) };
                EntGeo.Props(this, t); entitySet.Add(t);
            }
        }
        internal override string Describe() { return "\"" + Text.Replace("\r\n", "\\P") + "\" h " + EntGeo.N(height) + " at " + EntGeo.P(location) + " " + attachment; }
    }
}
