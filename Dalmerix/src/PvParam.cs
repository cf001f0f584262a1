using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace TorvoLia
{
    public class View { public string Title; public Dwg D; public View(string t, Dwg d) { Title = t; D = d; } }

    // ---------- Bảng tham số trên nhãn (gắn thông số vào bản vẽ khi chọn nhãn) ----------
    public class PvParam
    {
        public string Key, Label;
        public double MapMul = 1; public string ShownUnit = "mm"; // quy đổi & đơn vị hiển thị
        public string Unit;
        public double Value;
        public bool Signed;          // cao độ/cốt/lệch: chấp nhận giá trị âm
        public bool Mapped;          // gắn với số trên bản vẽ (scale theo tham chiếu)
        public double MapAdd;        // bù cố định: tham_số = MapAdd + MapMul * số_bản_vẽ
        public double Shown;         // số đang hiển thị trên bản vẽ
        public bool KeyOnly;         // chỉ liên kết theo khóa, không khớp theo giá trị
        public PvParam(string key, string label, string unit, double value) { Key = key; Label = label; Unit = string.IsNullOrEmpty(unit) ? "mm" : unit; Value = value; Signed = SignedKey(key, label); }
        public static bool SignedKey(string key, string label)
        {
            string k = key ?? "", l = label ?? "";
            return k.StartsWith("cot", StringComparison.OrdinalIgnoreCase) || k == "ex" || k == "ey" || k == "ex2" || k == "ey2" || k == "zc" || l.StartsWith("Cốt", StringComparison.Ordinal) || l.StartsWith("Cao độ", StringComparison.Ordinal) || l.StartsWith("Lệch", StringComparison.Ordinal);
        }
        public double Mm { get { return Unit == "m" ? Value * 1000.0 : Value; } }
        public string Text { get { return Value.ToString(Unit == "m" ? "0.###" : "0.#", CultureInfo.InvariantCulture); } }
        public string ShowText { get { return Mapped ? Shown.ToString(ShownUnit == "m" ? "0.###" : "0.#", CultureInfo.InvariantCulture) : Text; } }
        public string ShowUnit { get { return Mapped ? ShownUnit : Unit; } }
        // Thông số chung của dự án: cùng một giá trị cho mọi chi tiết
        public static readonly string[][] GlobalKeys = new[] { new[] { "tl", "Chiều dày bê tông lót (chung)" }, new[] { "el", "Lót mở rộng mỗi bên (chung)" } };
        /// <summary>
        /// The span is taken along X for 'H' and along Y otherwise, multiplied by Lf (1 when Lf is
        /// not positive) and rounded to whole units. For example, X1=0, X2=120 and Lf=2.5 give 300.
        /// </summary>
        public static double DimValue(E e) { double s = e.Lf > 0 ? e.Lf : 1; return Math.Round(Math.Abs(e.T == 'H' ? e.X2 - e.X1 : e.Y2 - e.Y1) * s); }
        public static List<PvParam> Match(double mm, IEnumerable<PvParam> ps)
        {
            var r = new List<PvParam>();
            if (ps == null || mm <= 0) return r;
            // The 0.5 tolerance pairs with the rounding in DimValue. KeyOnly parameters and those
            // with a non-positive Mm are never matched by value.
            foreach (var p in ps) if (p != null && !p.KeyOnly && p.Mm > 0 && Math.Abs(p.Mm - mm) <= 0.5 + 1e-9) r.Add(p);
            return r;
        }
        // Đồng bộ 2 chiều: không chọn trước — chọn kích thước ⇒ hiện những tham số tương ứng.
        // Kích thước kèm khóa thông số (vd KH|đoạn) liên kết chính xác; kích thước nhập tay khớp theo giá trị.
        public static List<PvParam> ForDim(E e, IEnumerable<PvParam> ps)
        {
            if (e == null || ps == null) return new List<PvParam>();
            if (!string.IsNullOrEmpty(e.K))
            {
                var r = new List<PvParam>();
                string[] parts = e.K.Split('|');
                double a, b;
                // A mapped key has the form key|a|b[|label]. a must be non-zero because Shown
                // divides by it.
                if (parts.Length >= 3 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b) && Math.Abs(a) > 1e-12)
                {
                    bool dim = e.T == 'H' || e.T == 'V';
                    foreach (var p in ps)
                        if (p != null && p.Key == parts[0])
                            r.Add(new PvParam(p.Key, parts.Length > 3 && parts[3] != "" ? parts[3] : p.Label, p.Unit, p.Value)
                            { Signed = p.Signed, Mapped = true, MapMul = a, MapAdd = b, Shown = dim ? DimValue(e) : (p.Value - b) / a, ShownUnit = dim ? "mm" : p.Unit });
                    return r;
                }
                // A key without valid a|b parts links only by exact key equality.
                foreach (var p in ps) if (p != null && p.Key == e.K) r.Add(p);
                return r;
            }
            // Only untagged 'H'/'V' dimensions fall back to value matching.
            if (e.T != 'H' && e.T != 'V') return new List<PvParam>();
            return Match(DimValue(e), ps);
        }
        // Nhóm "global" (g:): thông số chung của dự án.
        public static List<PvParam> Globals(Project prj)
        {
            var r = new List<PvParam>();
            double v;
            foreach (var kv in GlobalKeys)
                if ((prj != null && prj.N != null && prj.N.TryGetValue(kv[0], out v)) || Defs.ProjectN.TryGetValue(kv[0], out v))
                    r.Add(new PvParam("g:" + kv[0], kv[1], "mm", v) { KeyOnly = true });
            return r;
        }
        public static string SetGlobal(Project prj, PvParam p, double v)
        {
            // An empty string means the parameter is not global, so the caller should handle it
            // elsewhere. null means success, and any other text is an error message.
            if (p == null || p.Key == null || !p.Key.StartsWith("g:", StringComparison.Ordinal)) return "";
            if (prj == null || prj.N == null) return "Không có dữ liệu dự án.";
            if (v < 0 || v > 2000) return "Giá trị ngoài giới hạn (0 … 2000).";
            // Stored under the key without "g:", rounded to whole mm.
            prj.N[p.Key.Substring(2)] = Math.Round(v);
            return null;
        }

        // Gắn khóa vào kích thước vừa tạo (gọi ngay sau DimH/DimV)
        public static void Tag(Dwg d, int countBefore, string k)
        {
            if (d == null || d.Es.Count <= countBefore) return;
            // This assumes the newest entity is the dimension just created, so it must run before
            // anything else is added.
            var e = d.Es[d.Es.Count - 1];
            if (e.T == 'H' || e.T == 'V' || e.T == 'T') e.K = k;
        }
        // Khóa LỆCH: key|a|b[|nhãn] — a là hệ số, b là bù; tham số = a * số vẽ + b
        public static string MapKey(string key, double a, double b, string label = null)
        { return key + "|" + a.ToString("R", CultureInfo.InvariantCulture) + "|" + b.ToString("R", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(label) ? "" : "|" + label.Replace("|", "/")); }
        public bool TryParse(string s, out double v)
        {
            v = 0;
            if (s == null) return false;
            if (!double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v)) return false;
            if (Mapped)
            {
                // In a metre display, inputs above 50 are read as mm: 1500 becomes 1.5.
                if (ShownUnit == "m") { if (Math.Abs(v) > 50) v = v / 1000.0; }   // nhập mm thì đổi về m
                else { if (v <= 0) return false; }                                  // mm hiển thị
                // This is the inverse of Shown = (Value - b) / a.
                v = MapMul * v + MapAdd;                                         // đổi về tham số
                if (!Signed && v <= 0) return false;
            }
            else
            {
                // Zero and negatives are rejected unless Signed, which accepts values above -1e6,
                // zero included.
                if (v <= 0 && !(Signed && v > -1e6)) return false;
                if (Unit == "m" && Math.Abs(v) > 50) v = v / 1000.0;
            }
            return true;
        }

        // Lấy thông số từ schema cho chi tiết
        public static List<PvParam> FromSchema(Grp[] sch, Func<string, double> getN, Func<string, string> getS)
        {
            var r = new List<PvParam>();
            if (sch == null) return r;
            foreach (var g in sch)
                foreach (var f in g.F)
                {
                    if (f.T == "spans")
                    {
                        // A failing getter leaves s null instead of aborting the whole schema.
                        string s = null; try { s = getS(f.K); } catch { }
                        var sp = Views.ParseSp(s);
                        // The "#index" suffix is what SpanKey and ResolveSpans parse.
                        for (int i = 0; i < sp.Length; i++) r.Add(new PvParam(f.K + "#" + i, "Nhịp " + (i + 1), "mm", sp[i]));
                        continue;
                    }
                    if (f.T != "num" && f.T != "int" && f.T != "m") continue;
                    bool m = f.U == "m";
                    // Only fields in mm or m are listed.
                    if (!m && f.U != "mm") continue;
                    double v; try { v = getN(f.K); } catch { continue; }
                    r.Add(new PvParam(f.K, f.L, m ? "m" : "mm", v));
                }
            return r;
        }

        // Khóa nhịp theo vị trí: nếu một kích thước dàn trên toàn bề ngang = nhịp thì
        // gắn từng giá trị vào đúng ô nhịp (theo vị trí bắt đầu), không nhân đôi chữ số.
        public static void ResolveSpans(List<KeyValuePair<E, List<PvParam>>> hits)
        {
            if (hits == null) return;
            var byOuter = new Dictionary<string, List<KeyValuePair<E, List<PvParam>>>>();
            foreach (var kv in hits)
            {
                // Only ambiguous hits are resolved, meaning two or more candidates that are all
                // span entries.
                if (kv.Value.Count < 2) continue;
                if (!kv.Value.All(p => p.Key.Contains("#"))) continue;
                // Dimensions sharing one dimension line (Y2 for 'H', X2 for 'V', to 0.1) form one
                // chain.
                string k = kv.Key.T + ":" + Math.Round(kv.Key.T == 'H' ? kv.Key.Y2 : kv.Key.X2, 1).ToString(CultureInfo.InvariantCulture);
                List<KeyValuePair<E, List<PvParam>>> l;
                if (!byOuter.TryGetValue(k, out l)) { l = new List<KeyValuePair<E, List<PvParam>>>(); byOuter[k] = l; }
                l.Add(kv);
            }
            foreach (var l in byOuter.Values)
                foreach (var grp in l.GroupBy(h => DimValue(h.Key)))
                {
                    // The chain is ordered by start position so the i-th dimension pairs with span
                    // #i. For spans "3000 3000 3000", three chained 3000 dimensions keep #0, #1
                    // and #2.
                    var chain = grp.OrderBy(h => h.Key.T == 'H' ? Math.Min(h.Key.X1, h.Key.X2) : Math.Min(h.Key.Y1, h.Key.Y2)).ToList();
                    var first = chain[0];
                    var list = first.Value.OrderBy(p => { string sk; int ii; return SpanKey(p.Key, out sk, out ii) ? ii : 0; }).ToList();
                    // When the counts differ, the pairing is unclear and the hits stay unchanged.
                    if (chain.Count != list.Count) continue;
                    for (int i = 0; i < chain.Count; i++)
                    {
                        var keep = list[i];
                        chain[i].Value.RemoveAll(p => !ReferenceEquals(p, keep));
                    }
                }
        }
        public static bool SpanKey(string key, out string sk, out int i)
        {
            sk = null; i = -1;
            int h = key == null ? -1 : key.LastIndexOf('#');
            // A '#' that is absent or in first position means this is not a span key.
            if (h <= 0 || !int.TryParse(key.Substring(h + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false;
            sk = key.Substring(0, h); return true;
        }
        // Thay giá trị nhịp thứ i trong chuỗi nhịp
        public static string SpansWith(string spans, int i, double v)
        {
            var sp = Views.ParseSp(spans);
            // An out-of-range index returns the input unchanged.
            if (i < 0 || i >= sp.Length) return spans;
            sp[i] = v;
            return string.Join(" ", sp.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture)).ToArray());
        }
    }

    // Sketch kích thước hộp mở (mặt đứng + mặt bằng) — nguồn dữ liệu cho khóa kích thước nhãn
    public static class OpeningSketch
    {
        public static Dwg Build(int kind, double w, double h, double sill, double t)
        {
            // kind: 0 cửa sổ, 1 cửa đi, 2 tường đặc
            w = Math.Max(100, w); h = Math.Max(100, h); t = Math.Max(20, t);
            bool wall = kind == 2;
            // Only a solid wall keeps its sill. Windows and doors start at 0.
            if (!wall) sill = 0;
            sill = Math.Max(0, sill);
            double top = sill + h;
            // The scale targets about 40 units across the larger extent, rounded to a multiple of
            // 5 with a minimum of 5. With w=1200, h=2100, t=200, rngH=2900 and 14.5 rounds to even
            // 14, so s=70.
            double rngH = Math.Max(w + 600, top + t + 600), s = Math.Max(5, Math.Round(rngH / 40.0 / 5.0) * 5.0);
            Dwg d = new Dwg(s);
            // Each tg call must directly follow its DimH/DimV, since it tags the last entity.
            Action<string> tg = k => { var e = d.Es[d.Es.Count - 1]; if (e.T == 'H' || e.T == 'V') e.K = k; };
            double lot = Math.Max(300, w * 0.3), x1 = -w / 2 - lot, x2 = w / 2 + lot, yt = top + Math.Max(250, 0.15 * top);
            // mặt đứng
            d.L(x1 - 2 * s, 0, x2 + 2 * s, 0, "BT");
            d.L(x1, 0, x1, yt, "LOT"); d.L(x2, 0, x2, yt, "LOT"); d.L(x1, yt, x2, yt, "LOT");
            d.R(-w / 2, sill, w / 2, top, "BT");
            if (kind == 1)
            {
                d.L(w / 2, sill, -w / 2, sill + h / 2, "KT", "DASHED");
                d.L(-w / 2, sill + h / 2, w / 2, top, "KT", "DASHED");
            }
            else
            {
                d.L(0, sill, 0, top, "KT");                                    // đố giữa
                d.L(-w / 2, sill, 0, top, "KT", "DASHED");
                d.L(w / 2, sill, 0, top, "KT", "DASHED");
            }
            d.T(x1, yt + 2 * s, "MẶT ĐỨNG", 2.2, 'l', 'b');
            d.DimH(-w / 2, w / 2, top, yt + 7 * s); tg("width");
            // The sill dimension appears only for a wall with a sill over 1.
            if (wall && sill > 1) { d.DimV(0, sill, w / 2, x2 + 7 * s); tg("sill"); }
            d.DimV(sill, top, w / 2, x2 + 7 * s); tg("height");
            // mặt bằng
            double yBot = -10 * s, yT = yBot - t;
            d.R(x1, yT, -w / 2, yBot, "BT"); d.R(w / 2, yT, x2, yBot, "BT");
            if (kind == 1)
            {
                d.L(-w / 2, yT, -w / 2, yT - w, "KT");
                var arc = new List<double[]>();
                // A quarter arc of 17 points, radius w, from -90° to 0° around the hinge (-w/2,
                // yT).
                for (int i = 0; i <= 16; i++) { double a = -Math.PI / 2 + i * (Math.PI / 2) / 16; arc.Add(new[] { -w / 2 + w * Math.Cos(a), yT + w * Math.Sin(a) }); }
                d.P(arc, false, "KT", "DASHED");
            }
            else
            {
                d.L(-w / 2, yT, w / 2, yT, "BT"); d.L(-w / 2, yBot, w / 2, yBot, "BT");
                d.L(-w / 2, (yT + yBot) / 2, w / 2, (yT + yBot) / 2, "KT");
            }
            d.T(x1, yBot + 1.5 * s, "MẶT BẰNG", 2.2, 'l', 'b');
            d.DimV(yT, yBot, x1, x1 - 7 * s); tg("thick");
            return d;
        }
    }

}
