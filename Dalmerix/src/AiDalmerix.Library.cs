using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    internal static partial class AiDalmerix
    {
        // ── THƯ VIỆN DALMERIX: tìm block (dalmerix_lib) trên chỉ mục Index ──
        // Không query = danh sách nhóm + tên block; có query = các block khớp nhiều từ khóa nhất.
        internal static object Lib(Dictionary<string, object> a)
        {
            string note;
            var all = Index(out note);
            string q = Plain(AiJson.Str(a, "query", "")).Trim();
            string grp = Plain(AiJson.Str(a, "group", "")).Trim();
            // Clamped to 1..200 with a default of 20; it caps only the returned blocks.
            int limit = (int)Math.Max(1, Math.Min(200, AiJson.Num(a, "limit", 20)));
            var pool = grp == "" ? all : all.Where(e => Plain(e.Group).Contains(grp)).ToList();
            var res = new Dictionary<string, object>();
            res["total_blocks"] = all.Count;
            if (q == "")
            {
                res["groups"] = pool.GroupBy(e => e.Group).Select(g => (object)new Dictionary<string, object> {
                    { "group", g.Key }, { "count", g.Count() }, { "blocks", g.Select(e => (object)e.Block).ToList() } }).ToList();
            }
            else
            {
                // Each query word is looked for in group + block + states + parameter names, all
                // unaccented upper case. Only the blocks matching the most words are kept, so
                // "cửa nhôm 2 cánh" prefers blocks that have all four words.
                string[] words = q.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                var scored = pool.Select(e => new { e, s = words.Count(w => Hay(e).Contains(w)) }).Where(x => x.s > 0).ToList();
                int best = scored.Count > 0 ? scored.Max(x => x.s) : 0;
                var hits = scored.Where(x => x.s == best).Select(x => x.e)
                    .OrderBy(e => Plain(e.Block).Contains(q) ? 0 : 1).ThenBy(e => e.Group).ThenBy(e => e.Block).ToList();
                res["query"] = AiJson.Str(a, "query", "");
                res["found"] = hits.Count;
                if (best > 0 && best < words.Length) res["partial"] = "Không block nào khớp đủ " + words.Length + " từ khóa — đây là các block khớp " + best + " từ.";
                res["blocks"] = hits.Take(limit).Select(e => (object)new Dictionary<string, object> {
                    { "group", e.Group }, { "block", e.Block }, { "w", e.W }, { "h", e.H },
                    { "states", e.States.Cast<object>().ToList() }, { "params", e.Params } }).ToList();
                if (hits.Count > limit) res["more"] = hits.Count - limit;
                if (hits.Count == 0) res["hint"] = "Không thấy block nào — thử từ khóa khác hoặc gọi không có query để xem danh sách nhóm.";
            }
            if (note != null) res["note"] = note;
            return res;
        }

        static string Hay(LibEntry e)
        {
            return Plain(e.Group + " " + e.Block + " " + string.Join(" ", e.States.ToArray()) + " "
                + string.Join(" ", e.Params.Select(p => AiJson.Str(AiJson.Obj(p), "name", "")).ToArray()));
        }

        // Trạng thái hiển thị của block động: thuộc tính chuỗi đầu tiên (như Dyn), không có thì null.
        static object StateOf(BlockReference br)
        {
            try
            {
                if (!br.IsDynamicBlock) return null;
                using (var pc = br.DynamicBlockReferencePropertyCollection)
                    foreach (DynamicBlockReferenceProperty p in pc)
                        if (p.Value is string && p.PropertyName != "Origin" && !p.PropertyName.StartsWith("_")) return p.Value;
            }
            catch { }
            return null;
        }

        // "rect": [x0, y0, x1, y1] → khung đã sắp (x0 < x1, y0 < y1); thiếu thì null.
        static double[] Rect(Dictionary<string, object> m)
        {
            var r = AiJson.Arr(AiJson.Get(m, "rect"));
            if (r == null || r.Count < 4) return null;
            double x0 = Convert.ToDouble(r[0], CI), y0 = Convert.ToDouble(r[1], CI), x1 = Convert.ToDouble(r[2], CI), y1 = Convert.ToDouble(r[3], CI);
            return new[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) };
        }

        // Hướng ±1 (0 tính là +1: Into / Hinge của cửa chỉ nhận ±1).
        static int Sign(double v) { return v < 0 ? -1 : 1; }

        // Phần còn lại của EstimateRows (AiDalmerix.EstimateRows.cs): bảng hạng mục + tổng quy đổi mà AddRow cộng dồn.
        private sealed partial class EstimateRows
        {
            public double Total;
            public List<object> Items = new List<object>();
        }
    }
}
