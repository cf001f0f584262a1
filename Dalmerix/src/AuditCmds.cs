using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    public class AuditCmds
    {
        static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }

		static readonly CultureInfo IC = CultureInfo.InvariantCulture;

		// ================================================================ Rà lỗi hồ sơ
		// Block không còn cấu kiện, cấu kiện trùng tên, cấu kiện đã đặt nhưng chưa vẽ chi tiết hay chi tiết cũ,
		// thông số bất thường, gối dầm và cạnh ô sàn không có đỡ, cổ móng lệch cột, block nằm ngoài vùng tầng.
		// Kết quả xếp theo mức độ; mỗi mục zoom tới được.
		[CommandMethod("RALOI")]
		public void RaLoi()
		{
			Document doc = Doc;
			List<Finding> list;
			try { list = Run(doc); }
			catch (System.Exception e) { doc.Editor.WriteMessage("\nLỗi rà soát: " + e.Message); RibbonUi.Log("RALOI: " + e); return; }
			// In script mode the list is printed, because a dialog cannot be used there.
			if (Cmds.ScriptMode()) Print(doc.Editor, list); else ShowForm(doc, list);
		}
		// Bản -RALOI: in ra dòng lệnh, không bật bảng.
		[CommandMethod("-RALOI")]
		public void RaLoiCmd()
		{
			Document doc = Doc;
			try { Print(doc.Editor, Run(doc)); }
			catch (System.Exception e) { doc.Editor.WriteMessage("\nLỗi rà soát: " + e.Message); RibbonUi.Log("RALOI: " + e); }
		}

		// Bảng kết quả dạng modeless.
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void ShowForm(Document doc, List<Finding> list)
		{
			AuditForm f = new AuditForm(doc, list);
			Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
		}

		static void Print(Editor ed, List<Finding> list)
		{
			ed.WriteMessage("\n--- Rà lỗi hồ sơ: {0} lỗi, {1} cảnh báo, {2} lưu ý ---",
				list.Count(f => f.Level == 0), list.Count(f => f.Level == 1), list.Count(f => f.Level == 2));
			foreach (Finding f in list)
				ed.WriteMessage("\n  [{0}] {1}{2}", Finding.Names[f.Level], f.Text,
					f.Has ? "  (" + Calc.I(f.X) + ", " + Calc.I(f.Y) + ")" : "");
		}

		// Một block cấu kiện đã đặt: cấu kiện, hậu tố tên block, vị trí, góc xoay.
		class Pl { public Mong It; public string Suffix; public Point3d P; public double Rot; }

		public static List<Finding> Run(Document doc)
		{
			Database db = doc.Database;
			Project p = Cmds.Open(db);
			List<Finding> o = new List<Finding>();
			// With no position, Has is false and X, Y stay 0, so zooming does nothing.
			Action<int, string, double?, double?> add = (lv, t, x, y) => o.Add(new Finding { Level = lv, Text = t, Has = x.HasValue, X = x ?? 0, Y = y ?? 0 });
			List<Storey> sts = Storeys.Get(p).Where(t => t.HasRegion).ToList();

			List<Pl> recs = new List<Pl>();
			Dictionary<string, Tuple<string, Point3d>> doneId = new Dictionary<string, Tuple<string, Point3d>>();
			List<Point3d> refs = new List<Point3d>();
			using (Transaction tr = db.TransactionManager.StartTransaction())
			{
				foreach (ObjectId id in Acad.ModelSpace(tr, db))
				{
					Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
					if (e == null) continue;
					BlockReference br = e as BlockReference;
					if (br != null)
					{
						string bn = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name;
						// The continue also skips the XData read for reference blocks.
						if (bn.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase)) { refs.Add(br.Position); continue; }
						if (bn.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase) && !bn.StartsWith("DALMERIX_KYHIEU", StringComparison.OrdinalIgnoreCase))
						{
							string suf;
							Mong it = Cmds.ItemOfBlock(p, bn, out suf);
							// A DALMERIX_DN_ block with no matching item is passed over without a
							// finding.
							if (it != null || !bn.StartsWith("DALMERIX_DN_", StringComparison.OrdinalIgnoreCase)) // block DALMERIX_DN_ không thuộc cấu kiện thì không nhắc
							{
								if (it == null) add(1, "Block " + bn + " không thuộc cấu kiện nào (cấu kiện đã xóa hay đổi tên?) — xóa block hoặc tạo lại cấu kiện.", br.Position.X, br.Position.Y);
								else recs.Add(new Pl { It = it, Suffix = suf, P = br.Position, Rot = br.Rotation });
							}
						}
					}
					using (ResultBuffer rb = ((DBObject)e).GetXDataForApplication("VNM_CT"))
					{
						if (rb == null) continue;
						TypedValue[] v = rb.AsArray();
						// Indexes 1, 3 and 4 are read, so shorter XData is ignored.
						if (v.Length < 5) continue;
						string idt = Convert.ToString(v[1].Value), st = v.Length > 6 ? Convert.ToString(v[6].Value) : null;
						// Only the first object seen for each id is kept. A null stamp (no seventh
						// value) turns off the outdated check below.
						if (!doneId.ContainsKey(idt)) doneId[idt] = Tuple.Create(st, new Point3d(Convert.ToDouble(v[3].Value), Convert.ToDouble(v[4].Value), 0));
					}
				}
				tr.Commit();
			}

			// Tên cấu kiện trùng nhau (không phân biệt hoa thường).
			foreach (var g in p.Items.GroupBy(i => i.Name.ToUpperInvariant()).Where(g => g.Count() > 1))
				add(0, "Tên cấu kiện trùng: " + g.First().Name + " (" + string.Join(", ", g.Select(i => Defs.Label[i.Type].ToLower())) + ") — số lượng, Excel sẽ lẫn nhau.", null, null);

			// Đã đặt trên mặt bằng nhưng chưa vẽ chi tiết; vẽ rồi nhưng sau đó sửa thông số chưa vẽ lại — dấu Stamp trên XData.
			foreach (Mong it in p.Items)
			{
				bool placed = recs.Any(q => q.It == it);
				string where = Defs.Label[it.Type] + " " + it.Name;
				Tuple<string, Point3d> dn;
				if (doneId.TryGetValue(it.Id, out dn))
				{
					if (dn.Item1 != null && dn.Item1 != Cmds.Stamp(p, it)) add(0, where + ": chi tiết đã vẽ cũ hơn thông số hiện tại — vẽ lại chi tiết.", dn.Item2.X, dn.Item2.Y);
				}
				else if (placed)
				{
					// First cannot fail here, since placed proved a match exists.
					Point3d q = recs.First(r => r.It == it).P;
					add(2, where + ": đã đặt trên mặt bằng nhưng chưa vẽ chi tiết.", q.X, q.Y);
				}
			}

			// Cảnh báo thông số theo loại cấu kiện.
			foreach (Mong it in p.Items)
			{
				List<string> w;
				using (Ctx.BodyMode(Defs.IsBody(it.Type)))
				using (Ctx.Mode(Defs.UsesD(it.Type)))
					w = Calc.Warnings(it);
				Pl pl = recs.FirstOrDefault(q => q.It == it);
				foreach (string s in w) add(1, Defs.Label[it.Type] + " " + it.Name + ": " + s, pl == null ? (double?)null : pl.P.X, pl == null ? (double?)null : pl.P.Y);
			}

			// Mỗi gối dầm phải nằm trên cột hay trên một dầm cắt ngang.
			List<StripInst> _s; Dictionary<string, int> _u;
			Acad.CountPlacements(doc.Database, p, out _u, out _s, null);
			List<BeamBody> bodies;
			using (Ctx.Mode(true)) bodies = BeamJoin.Bodies(p, _s);
			var cols = Acad.PlanColumns(doc.Database);
			Func<double, double, bool> inAnyCol = (x, y) => cols.Any(pg => InPoly(pg, x, y, 60));
			if (bodies.Count > 0 && cols.Count > 0)
				foreach (BeamBody b in bodies)
				{
					double[] ax = b.G.Ax;
					for (int k = 0; k < ax.Length; k++)
					{
						// && binds tighter than ||, so the first axis is skipped only for a left
						// cantilever and the last only for a right one.
						if (k == 0 && b.G.CantL || k == ax.Length - 1 && b.G.CantR) continue; // đầu console tự do
						double x, y;
						b.World(ax[k], 0, out x, out y);
						// A support beam must cross this one: the cross product of their
						// directions must exceed 0.5. A beam running along this one does not count
						// as support.
						if (inAnyCol(x, y) || bodies.Any(o2 => o2 != b && Math.Abs(o2.ux * b.uy - o2.uy * b.ux) > 0.5 && o2.Inside(x, y))) continue;
						add(0, "Dầm " + b.It.Name + ": gối thứ " + (k + 1) + " không có cột hay dầm đỡ.", x, y);
					}
				}
			// Dầm biên của ô sàn phải tựa lên một dầm: nhắc theo từng ô sàn (một cảnh báo cho mỗi ô, gồm các cạnh hở).
			if (bodies.Count > 0)
				foreach (StripInst pn in _s.Where(q => q.Panel))
				{
					double cr = Math.Cos(pn.Rot), sr = Math.Sin(pn.Rot);
					// (cr, sr) runs along the panel length and (ux, uy) across it. Local (a, b2)
					// maps to world as centre + a·length axis + b2·width axis.
					double ux = -sr, uy = cr, hx = pn.L / 2, hy = pn.W / 2;
					List<string> hole = new List<string>();
					foreach (var side in new[]{ Tuple.Create("dưới", 0.0, -hy, true), Tuple.Create("trên", 0.0, hy, true),
						Tuple.Create("trái", -hx, 0.0, false), Tuple.Create("phải", hx, 0.0, false) })
					{
						int hits = 0;
						// Two of three points are enough, so a beam that misses one end of the
						// edge still counts as support.
						foreach (double f in new[]{ -0.3, 0, 0.3 }) // ba điểm dọc cạnh, cần ít nhất hai điểm nằm trong dầm
						{
							// Item4 true marks the bottom and top edges, sampled along L at fixed
							// ±hy. The left and right edges are sampled along W at fixed ±hx.
							double a = side.Item4 ? f * pn.L : side.Item2, b2 = side.Item4 ? side.Item3 : f * pn.W;
							double x = pn.X + a * cr + b2 * ux, y = pn.Y + a * sr + b2 * uy;
							if (bodies.Any(bb => bb.Inside(x, y))) hits++;
						}
						if (hits < 2) hole.Add(side.Item1);
					}
					if (hole.Count > 0) add(1, "Ô sàn " + pn.Name + " (" + Calc.I(pn.L) + "x" + Calc.I(pn.W) + "): cạnh " + string.Join(", ", hole) + " không có dầm đỡ.", pn.X, pn.Y);
				}

			// Cổ móng không được nhỏ hơn cột đặt phía trên, và thép chờ phải khớp thép cột.
			var colM = recs.Where(q => q.It.Type == "cot").ToList();
			if (colM.Count > 0)
				foreach (Pl pm in recs.Where(q => q.It.Type == "don" || q.It.Type == "coc"))
				{
					Point3d want = pm.P;
					Storey st = Storeys.At(sts, pm.P.X, pm.P.Y); // cột phía trên nằm ở tầng kế tiếp, cùng vị trí tương đối
					// Moves the footing point into the next storey's frame. For example, footing
					// (1000, 500) with st.Ox = 0 and next Ox = 50000 gives want = (51000, 500).
					if (st != null) { int si2 = sts.IndexOf(st); if (si2 + 1 < sts.Count) want = new Point3d(pm.P.X - st.Ox + sts[si2 + 1].Ox, pm.P.Y - st.Oy + sts[si2 + 1].Oy, 0); }
					Pl of = colM.FirstOrDefault(q => q.P.DistanceTo(want) < 60);
					// A DTOOLREF_ marker near the spot also counts as a column above, so no note
					// is added.
					if (of == null) { if (!refs.Any(r => r.DistanceTo(want) < 60)) add(2, "Móng " + pm.It.Name + ": chưa có cột đặt phía trên (lệnh DCOT).", pm.P.X, pm.P.Y); continue; }
					Dictionary<string, double> bp = pm.It.P, cp2 = of.It.P;
					// |sin| > 0.7 means the column is turned roughly a quarter turn against the
					// footing, so its b and h are swapped before comparing.
					bool across = Math.Abs(Math.Sin(of.Rot - pm.Rot)) > 0.7;
					double colB = across ? cp2["h"] : cp2["b"], colH = across ? cp2["b"] : cp2["h"];
					// 0.5 allows for rounding, so only a real shortfall is reported.
					if (bp["bc"] + 0.5 < colB || bp["hc"] + 0.5 < colH)
						add(0, "Cổ móng " + pm.It.Name + " (" + Calc.I(bp["bc"]) + "x" + Calc.I(bp["hc"]) + ") nhỏ hơn cột " + of.It.Name + " (" + Calc.I(colB) + "x" + Calc.I(colH) + ").", pm.P.X, pm.P.Y);
					int nBp = (int)(across ? cp2["nH"] : cp2["nB"]), nHp = (int)(across ? cp2["nB"] : cp2["nH"]);
					if ((int)bp["nX"] != nBp || (int)bp["nY"] != nHp || Math.Abs(bp["dc"] - cp2["dM"]) > 0.1)
						add(1, "Thép chờ cổ móng " + pm.It.Name + " (" + Calc.I(bp["nX"]) + "x" + Calc.I(bp["nY"]) + " thanh Ø" + Calc.I(bp["dc"]) + ") khác thép cột " + of.It.Name + " (" + nBp + "x" + nHp + " thanh Ø" + Calc.I(cp2["dM"]) + ").", pm.P.X, pm.P.Y);
				}

			// Block cấu kiện nằm ngoài mọi vùng mặt bằng tầng — chỉ được thống kê trong phần toàn công trình.
			if (sts.Count > 0)
			{
				var outside = recs.Where(q => Storeys.At(sts, q.P.X, q.P.Y) == null).ToList();
				if (outside.Count > 0)
					add(2, outside.Count + " block cấu kiện nằm ngoài các vùng mặt bằng tầng (thống kê theo tầng sẽ chỉ có trong phần toàn công trình): "
						+ string.Join(", ", outside.Select(q => q.It.Name).Distinct().Take(8)) + ".", outside[0].P.X, outside[0].P.Y);
			}
			// OrderBy is stable, so findings keep their check order within each level.
			return o.OrderBy(f => f.Level).ToList();
		}

		// Điểm nằm trong đa giác; với tứ giác, nằm trong khung bao nới thêm tol cũng tính.
		static bool InPoly(List<double[]> pg, double x, double y, double tol)
		{
			// A quick reject against the bounding box widened by tol comes before the ray test.
			double x0 = pg.Min(p => p[0]) - tol, x1 = pg.Max(p => p[0]) + tol, y0 = pg.Min(p => p[1]) - tol, y1 = pg.Max(p => p[1]) + tol;
			if (x < x0 || x > x1 || y < y0 || y > y1) return false;
			bool inside = false;
			for (int i = 0, j = pg.Count - 1; i < pg.Count; j = i++)
			{
				if ((pg[i][1] > y) != (pg[j][1] > y))
				{
					// The x where this edge crosses the line at height y. The test above
					// guarantees the two y values differ, so this never divides by zero.
					double px = (pg[j][0] - pg[i][0]) * (y - pg[i][1]) / (pg[j][1] - pg[i][1]) + pg[i][0];
					if (x < px) inside = !inside;
				}
			}
			// For a four-point outline, a point inside the box widened by tol also counts, so a
			// point up to tol outside the column edge still counts as supported. Other shapes use
			// only the ray test.
			return inside || (tol > 0 && x >= x0 && x <= x1 && y >= y0 && y <= y1 && pg.Count == 4);
		}

		internal static void ZoomTo(Document doc, Finding f) // zoom tới điểm cấu kiện, giữ tỉ lệ khung nhìn
		{
			if (!f.Has) return;
			using (doc.LockDocument())
			{
				Editor ed = doc.Editor;
				using (ViewTableRecord v = ed.GetCurrentView())
				{
					// Keeps the view's aspect ratio. The Max guards against a zero height.
					double a = v.Width / Math.Max(1e-9, v.Height);
					v.CenterPoint = new Point2d(f.X, f.Y);
					v.Height = f.Size;
					v.Width = f.Size * a;
					ed.SetCurrentView(v);
				}
			}
		}
    }
}
