/*
 * Resolves rebar clashes at joints between beams and columns, walls and footings, editing the
 * point lists of KcBars sets in place and returning notes for the engineer. Resolve first reduces
 * each beam's main bars to straight rows in the beam's local frame, and places vertical bars of
 * columns, walls and footings on a 1000 mm plan grid. Beam rows that hit vertical bars are shifted
 * sideways, and where two beams cross, the rows of one beam are lowered or raised. These shifts
 * are queued per bar line and applied together by Warp, and stirrups are then slid out of the
 * ramps. Wall starter bars are shifted by WarpZ, and column top bends are re-aimed using a
 * point-in-concrete index built from all element bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
	public static class KcIfcRebar
	{
		/// <summary>
		/// Checked for the digits "1", "2" and "3"; a step is skipped when its digit is present.
		/// </summary>
		public static string Skip = "";

		// Gỡ chạm thép ở nút dầm / cột / vách / đài; trả về các thông báo cho kỹ sư
		public static List<string> Resolve(List<KcSt> sts, List<KcElem> els)
		{
			List<string> notes = new List<string>();
			// Element frame: plan origin X, Y, height of the storey elevation plus the element's
			// own Z, and rotation about the vertical axis stored as cosine C and sine S.
			Func<KcElem, Xf> frame = e => new Xf { X = e.X, Y = e.Y, Z = sts[e.St].Elev + e.Z, C = Math.Cos(e.Rot), S = Math.Sin(e.Rot) };
			var bms = new List<Bm>();
			for (int ei = 0; ei < els.Count; ei++)
			{
				KcElem e = els[ei];
				if (!IsBeam(e)) continue;
				// Depth is the largest body depth, or 0 for an element with no body; step (2) uses
				// it to break ties between crossing beams.
				Bm bm = new Bm { El = ei, E = e, F = frame(e), Depth = e.Body.Count == 0 ? 0 : e.Body.Max(b => b.Depth) };
				// The beam's local x axis in world plan coordinates.
				bm.Ux = bm.F.C; bm.Uy = bm.F.S;
				foreach (KcBars s in e.Bars)
				{
					int lay = LayerOf(s);
					// Layer 9 marks non-main bars and unrecognised placements; such bars never
					// become rows.
					if (lay == 9) continue;
					for (int l = 0; l < s.Lines.Count; l++)
					{
						// Summ keeps only the longest run parallel to local x, so bends and hooks
						// are ignored when testing clashes.
						Ln ln = Summ(s.Lines[l]);
						if (ln == null) continue;
						ln.Set = s; ln.Idx = l; ln.D = s.Bar.D; ln.Layer = lay;
						bm.Lns.Add(ln);
					}
				}
				if (bm.Lns.Count == 0) continue;
				// Plan bounding box in world coordinates as minX, minY, maxX, maxY, taken from
				// both ends of every row.
				double[] box = { 1e18, 1e18, -1e18, -1e18 };
				foreach (Ln ln in bm.Lns) foreach (double s in new[] { ln.X0, ln.X1 })
					{
						double[] p = bm.F.W(new[] { s, ln.Y, ln.Z });
						box[0] = Math.Min(box[0], p[0]); box[1] = Math.Min(box[1], p[1]);
						box[2] = Math.Max(box[2], p[0]); box[3] = Math.Max(box[3], p[1]);
					}
				bm.Box = box; bms.Add(bm);
			}

			// Pending edits keyed by bar set and then by line index, so several edits to one
			// polyline are applied in sequence later.
			var warps = new Dictionary<KcBars, Dictionary<int, List<Wp>>>();
			Action<Ln, double, double, double, int, string> warpAdd = (ln, xa, xb, dv, ax, by) =>
			{
				if (!warps.TryGetValue(ln.Set, out var byl)) warps[ln.Set] = byl = new Dictionary<int, List<Wp>>();
				if (!byl.TryGetValue(ln.Idx, out var li)) byl[ln.Idx] = li = new List<Wp>();
				li.Add(new Wp { Xa = xa, Xb = xb, Dv = dv, Ax = ax, By = by });
			};
			// các đoạn thép đứng của cột / vách / đài
			var vb = new List<Vb>();
			foreach (KcElem e in els)
			{
				if (IsBeam(e) || (e.Ifc != "IfcColumn" && e.Ifc != "IfcWall" && e.Ifc != "IfcFooting")) continue;
				Xf f = frame(e);
				foreach (KcBars s in e.Bars)
				{
					if (s.Role != "MAIN") continue;
					for (int l = 0; l < s.Lines.Count; l++)
					{
						double[][] ln = s.Lines[l];
						for (int i = 0; i + 1 < ln.Length; i++)
						{
							double[] a = ln[i], b = ln[i + 1];
							// Only near-vertical segments count: x and y each within 1 mm of each
							// other, and a rise of at least 50 mm.
							if (Math.Abs(a[0] - b[0]) > 1 || Math.Abs(a[1] - b[1]) > 1 || Math.Abs(a[2] - b[2]) < 50) continue;
							double[] w = f.W(a);
							// N is the segment's index in vb, so a hit can later refer back to its
							// bar set and line.
							vb.Add(new Vb { X = w[0], Y = w[1], Z0 = f.Z + Math.Min(a[2], b[2]), Z1 = f.Z + Math.Max(a[2], b[2]), D = s.Bar.D, W = e.Ifc == "IfcWall" ? 1 : 0, S = s, I = l, E = e, N = vb.Count });
						}
					}
				}
			}
			var vg = new Dictionary<long, List<Vb>>();
			foreach (var v in vb)
			{
				// Cell index is the floor of the coordinate divided by 1000; for example, x = 2350
				// falls in cell 2.
				long k = Key(Math.Floor(v.X / 1000), Math.Floor(v.Y / 1000));
				if (!vg.TryGetValue(k, out var lst)) vg[k] = lst = new List<Vb>();
				lst.Add(v);
			}
			// (1) thanh dầm chạm thép đứng: dời ngang cả hàng ra khe trống giữa các thanh đứng
			int moved = 0;
			int blocked = 0;
			int nEmbed = 0;
			var embeds = new Dictionary<Tuple<KcBars, int>, Tuple<KcElem, double, double, double>>();
			foreach (Bm bm in bms)
			{
				List<double[]> hits = new List<double[]>();
				// Lateral reach: the outermost bar edge plus 60 mm, measured from the beam axis.
				double clr = bm.Lns.Max(q => Math.Abs(q.Y) + q.D / 2) + 60;
				double xlo = bm.Lns.Min(q => q.X0) - 60, xhi = bm.Lns.Max(q => q.X1) + 60, zlo = bm.Lns.Min(q => q.Z) - 60, zhi = bm.Lns.Max(q => q.Z) + 60;
				// The scan covers every grid cell under the beam box widened by 200 mm.
				for (long cx = (long)Math.Floor((bm.Box[0] - 200) / 1000); cx <= (long)Math.Floor((bm.Box[2] + 200) / 1000); cx++)
					for (long cy = (long)Math.Floor((bm.Box[1] - 200) / 1000); cy <= (long)Math.Floor((bm.Box[3] + 200) / 1000); cy++)
					{
						if (!vg.TryGetValue(Key(cx, cy), out var lst)) continue;
						foreach (Vb v in lst)
						{
							// Only the plan position is transformed here; the vertical range is
							// compared separately through Z0 and Z1 relative to the beam frame's
							// Z.
							double[] l = bm.F.L(new[] { v.X, v.Y, 0.0 });
							if (Math.Abs(l[1]) > clr || l[0] < xlo || l[0] > xhi || v.Z1 - bm.F.Z < zlo || v.Z0 - bm.F.Z > zhi) continue;
							// Hit layout: local x, local y, bottom z, top z, diameter, wall flag,
							// index into vb.
							hits.Add(new[] { l[0], l[1], v.Z0 - bm.F.Z, v.Z1 - bm.F.Z, v.D, v.W, (double)v.N });
						}
					}
				if (hits.Count == 0) continue;
				hits.Sort((a, b) => a[0].CompareTo(b[0]));
				var cols = new List<List<double[]>>();
				foreach (double[] h in hits)
				{
					// After sorting by x, hits more than 400 mm from the previous hit start a new
					// cluster, treated as one column or wall.
					if (cols.Count == 0 || h[0] - cols[cols.Count - 1].Last()[0] > 400) cols.Add(new List<double[]>());
					cols[cols.Count - 1].Add(h);
				}
				// Stirrup positions: non-main lines with at least three points and an x extent of
				// 40 mm or less; the minimum x of each is kept.
				var fid = new List<double>();
				foreach (KcBars s in bm.E.Bars)
				{
					if (s.Role == "MAIN") continue;
					foreach (double[][] ln in s.Lines)
					{
						if (ln.Length < 3) continue;
						double x = ln.Min(q => q[0]);
						if (ln.Max(q => q[0]) - x <= 40) fid.Add(x);
					}
				}
				foreach (var col in cols)
				{
					// k0 and k1 are the x limits of the cluster, because it is sorted by x.
					double k0 = col.First()[0], k1 = col.Last()[0];
					// thép vách có đai dầm đi qua: giữ thép dầm, luồn thép chờ vách vào trong lồng thép dầm
					if (col.Any(q => q[5] > 0) && fid.Any(x => x > k0 - 30 && x < k1 + 30))
					{
						nEmbed++;
						foreach (double[] h in col)
						{
							if (h[5] <= 0) continue;
							// Rows the wall bar actually passes through: height within the bar's
							// vertical range plus 30 mm, and length covering the bar's x plus 20
							// mm.
							List<Ln> rows = bm.Lns.Where(q => q.Z >= h[2] - 30 && q.Z <= h[3] + 30 && q.X0 - 20 <= h[0] && q.X1 + 20 >= h[0]).ToList();
							if (rows.Count == 0) continue;
							// A position y clashes when it lies closer to any row than half the
							// summed diameters plus 2 mm.
							Func<double, bool> clash = y => rows.Any(q => Math.Abs(q.Y - y) < (q.D + h[4]) / 2 + 2);
							if (clash(h[1]))
							{
								double ay0 = rows.Max(q => Math.Abs(q.Y));
								double sg0 = h[1] >= 0 ? 1 : -1;
								double y02 = double.NaN;
								// The search moves 1 mm at a time toward the beam axis and stays
								// inside the outermost row offset ay0, so it ends inside the cage
								// or finds nothing.
								for (double k = 1; k <= 2 * ay0; k++)
								{
									double yy = h[1] - sg0 * k;
									if (Math.Abs(yy) <= ay0 && !clash(yy)) { y02 = yy; break; }
								}
								if (!double.IsNaN(y02))
								{
									Vb c3 = vb[(int)h[6]];
									double ax = y02 - h[1];
									// Height at which the starter bar reaches full offset: under
									// the lowest row by half of the smallest row diameter plus the
									// bar diameter, and 5 mm more.
									double zz = bm.F.Z + rows.Min(q => q.Z) - (rows.Min(q => q.D) + h[4]) / 2 - 5;
									Tuple<KcBars, int> k3 = Tuple.Create(c3.S, c3.I);
									// Only the first beam that claims a starter bar line sets its
									// offset; the offset is turned into world plan components
									// using the beam's local y direction (-S, C).
									if (!embeds.ContainsKey(k3)) embeds[k3] = Tuple.Create(c3.E, -bm.F.S * ax, bm.F.C * ax, zz);
								}
							}
						}
						// Wall clusters with stirrups are fully handled above, so the row shifting
						// below is skipped for them.
						continue;
					}
					List<Ln> cand = bm.Lns.Where(q => q.X0 - 40 <= k1 && q.X1 + 40 >= k0).ToList();
					// Rows are grouped by height in bins of 6 mm; for example, Z = 560 and Z = 562
					// both round to 93.
					foreach (var layg in cand.GroupBy(ln => Math.Round(ln.Z / 6)))
					{
						var rl = layg.OrderBy(ln => ln.Y).ToList();
						double zavg = rl.Average(q => q.Z);
						double dmx = rl.Max(q => q.D);
						// Only bars whose vertical range, widened by half of the summed diameters,
						// reaches the row height are obstacles.
						var obs = col.Where(q => q[2] - (dmx + q[4]) / 2 - 1 <= zavg && zavg <= q[3] + (dmx + q[4]) / 2 + 1).ToList();
						if (obs.Count == 0) continue;
						Func<Ln, double, bool> hitsAt = (ln, y) => obs.Any(q => q[0] >= ln.X0 - (ln.D + q[4]) / 2 - 1 && q[0] <= ln.X1 + (ln.D + q[4]) / 2 + 1 && Math.Abs(q[1] - y) < (ln.D + q[4]) / 2 + 1);
						if (!rl.Any(ln => hitsAt(ln, ln.Y))) continue;
						double ylim = rl.Max(q => Math.Abs(q.Y));
						// A position is allowed if it stays within ylim plus 0.5 mm and keeps half
						// the summed diameters plus 2 mm from every obstacle.
						bool KCan(Ln ln, double y) => Math.Abs(y) <= ylim + .5 && !obs.Any(q => q[0] >= ln.X0 - (ln.D + q[4]) / 2 - 1 && q[0] <= ln.X1 + (ln.D + q[4]) / 2 + 1 && Math.Abs(q[1] - y) < (ln.D + q[4]) / 2 + 2);
						int N = rl.Count;
						// Minimum centre spacing between two neighbouring rows.
						double me(int i, int j) => (rl[i].D + rl[j].D) / 2 + 2;
						var dq = new double[N];
						bool ok = true;
						// Forward pass from the lowest y: each row starts at its own y or at its
						// neighbour's spacing, then steps +1 mm until free, for at most 400 steps.
						// For example, rows at y = -100 and -60 with a 22 mm spacing both keep
						// their place unless an obstacle pushes them.
						for (int i = 0; i < N && ok; i++)
						{
							double y = rl[i].Y;
							if (i > 0) y = Math.Max(y, dq[i - 1] + me(i - 1, i));
							for (int t = 0; t < 400 && !KCan(rl[i], y); t++) y += 1;
							dq[i] = y;
						}
						// vượt mép: dồn ngược từ thanh ngoài cùng
						if (dq[N - 1] > ylim + .5)
						{
							// Backward pass: the outer row is clamped to ylim, and each row is
							// pulled below its outer neighbour and stepped -1 mm until free.
							dq[N - 1] = Math.Min(dq[N - 1], ylim);
							for (int i = N - 1; i >= 0 && ok; i--)
							{
								double y = Math.Min(dq[i], i < N - 1 ? dq[i + 1] - me(i, i + 1) : ylim);
								for (int t = 0; t < 400 && !KCan(rl[i], y); t++) y -= 1;
								dq[i] = y;
							}
						}
						// The final layout must satisfy both clearance and spacing; any failure
						// counts the whole row group as blocked and leaves it unchanged.
						for (int i = 0; i < N; i++)
							if (!KCan(rl[i], dq[i]) || (i > 0 && dq[i] - dq[i - 1] < me(i - 1, i) - .5)) ok = false;
						if (!ok) { blocked++; continue; }
						// The shifted zone extends 30 mm beyond the cluster on each side; Warp
						// adds ramps beyond that.
						double k0e = k0 - 30, k1e = k1 + 30;
						for (int ii = 0; ii < N; ii++)
						{
							double d3 = (dq[ii] - rl[ii].Y);
							if (Math.Abs(d3) < .5) continue;
							if (Skip.Contains("1")) continue;
							// Axis 1 shifts local y over the zone; no beam tag is attached, so the
							// stirrup note ignores these edits.
							warpAdd(rl[ii], k0e, k1e, d3, 1, null);
							moved++;
						}
					}
				}
			}
			// (2) hai dầm giao nhau: hàng thép chạm nhau của một dầm được hạ / nâng
			int edits = 0;
			for (int i = 0; i < bms.Count; i++)
				for (int j = i + 1; j < bms.Count; j++)
				{
					Bm P = bms[i], Q = bms[j];
					// |dot| > 0.5 means the axes are less than 60 degrees apart.
					if (Math.Abs(P.Ux * Q.Ux + P.Uy * Q.Uy) > .5) continue; // chỉ xét hai dầm cắt nhau
					// Plan boxes must overlap within a 50 mm tolerance.
					if (P.Box[0] > Q.Box[2] + 50 || Q.Box[0] > P.Box[2] + 50 || P.Box[1] > Q.Box[3] + 50 || Q.Box[1] > P.Box[3] + 50) continue;
					var sides = new[] { 1, -1 }; // 1 = lớp trên; -1 = lớp dưới
					foreach (int lay in sides)
					{
						var rs0 = P.Lns.Where(ln => ln.Layer == lay).ToList();
						var rs1 = Q.Lns.Where(ln => ln.Layer == lay).ToList();
						if (rs0.Count == 0 || rs1.Count == 0) continue;
						var zs = new List<double[]>();
						foreach (Ln a0 in rs0)
							foreach (Ln b0 in rs1)
							{
								// Both ends of Q's row are taken into P's local frame through
								// world coordinates.
								double[] p0 = P.F.L(Q.F.W(new[] { b0.X0, b0.Y, b0.Z })), p1 = P.F.L(Q.F.W(new[] { b0.X1, b0.Y, b0.Z }));
								if (Math.Abs(p1[1] - p0[1]) < 1e-6) continue;
								// t is the fraction along b0 at which it crosses the line of a0; a
								// little overshoot (2%) is accepted at each end.
								double t = (a0.Y - p0[1]) / (p1[1] - p0[1]);
								if (t < -.02 || t > 1.02) continue;
								double xa = p0[0] + t * (p1[0] - p0[0]);
								if (xa < a0.X0 - 20 || xa > a0.X1 + 20) continue;
								double xb = b0.X0 + t * (b0.X1 - b0.X0), za = P.F.Z + a0.Z, zb = Q.F.Z + b0.Z;
								double hs = (a0.D + b0.D) / 2 + 2;
								// This is a clash only when the two heights are closer than the
								// clear spacing hs minus 1 mm.
								if (Math.Abs(za - zb) >= hs - 1) continue;
								zs.Add(new[] { xa, xb, za, zb, hs });
							}
						if (zs.Count == 0) continue;
						// dầm chạy thông qua nút (còn hơn 300mm mỗi bên) giữ nguyên cao độ
						Func<Bm, List<Ln>, double, double, bool> through = (m, r, lo, hi) => r.Max(q => q.X1) - hi > 300 && lo - r.Min(q => q.X0) > 300;
						bool thA = through(P, rs0, zs.Min(z => z[0]), zs.Max(z => z[0]));
						bool thB = through(Q, rs1, zs.Min(z => z[1]), zs.Max(z => z[1]));
						// Tie-break order: runs through the joint, then greater depth, then larger
						// main bar, then the beam with the larger |Ux|.
						bool keepA = thA != thB ? thA : Math.Abs(P.Depth - Q.Depth) > 1 ? P.Depth > Q.Depth : Math.Abs(rs0.Max(q => q.D) - rs1.Max(q => q.D)) > .5 ? rs0.Max(q => q.D) > rs1.Max(q => q.D) : Math.Abs(P.Ux) >= Math.Abs(Q.Ux);
						// In the top layer the beam chosen by keepA is the one moved; in the
						// bottom layer the other beam is moved.
						bool moveA = lay == 1 ? keepA : !keepA;
						var zl = moveA ? rs0 : rs1;
						double deep = 0;
						foreach (double[] z in zs)
						{
							double lo = moveA ? z[2] : z[3], hi = moveA ? z[3] : z[2];
							// Top layer: the move drops the row to hs below the fixed one, for
							// example moving z = 500, fixed z = 505, hs = 22 gives deep = -17;
							// bottom layer raises it to hs above.
							deep = lay == 1 ? Math.Min(deep, hi - z[4] - lo) : Math.Max(deep, hi + z[4] - lo);
						}
						if (Math.Abs(deep) < .5) continue;
						double x0m = zs.Min(z => moveA ? z[0] : z[1]), x1m = zs.Max(z => moveA ? z[0] : z[1]);
						// The edited zone extends beyond the crossing span by the largest clear
						// spacing plus 10 mm.
						double ext = zs.Max(z => z[4]) + 10;
						if (Skip.Contains("2")) continue;
						// The tag of the other beam is recorded so the stirrup step can name it in
						// its note.
						foreach (Ln ln in zl)
							if (ln.X0 <= x1m + ext && ln.X1 >= x0m - ext) { warpAdd(ln, x0m - ext, x1m + ext, deep, 2, (moveA ? Q : P).E.Tag); edits++; }
					}
				}
			// Ln summaries keep their original X0, X1, Y and Z; later steps read warps through
			// those unchanged keys.
			foreach (var wp in warps)
				foreach (var kv in wp.Value)
				{
					double[][] l = wp.Key.Lines[kv.Key];
					// The ramp length is 6 times the shift, but at least 30 mm; edits apply in the
					// order they were queued.
					foreach (Wp q in kv.Value) l = Warp(l, q.Xa, q.Xb, Math.Max(30.0, 6 * Math.Abs(q.Dv)), q.Dv, q.Ax);
					// Clean merges points closer than half the bar diameter, and never closer than
					// 3 mm.
					wp.Key.Lines[kv.Key] = Clean(l, Math.Max(3, wp.Key.Bar.D / 2));
				}
			// đai nằm trong đoạn vuốt của thanh dọc được dời ra ngoài đoạn vuốt
			int stir = 0;
			var stirr = new List<string>();
			for (int i = 0; i < bms.Count; i++)
			{
				Bm B = bms[i];
				var zs = new List<double[]>();
				var by = new List<string>();
				foreach (Ln ln in B.Lns)
				{
					if (!warps.TryGetValue(ln.Set, out var byl) || !byl.TryGetValue(ln.Idx, out var lst)) continue;
					foreach (Wp q in lst)
					{
						// mg matches the ramp length that Warp used for this edit.
						double mg = Math.Max(30, 6 * Math.Abs(q.Dv));
						bool l0 = ln.X0 < q.Xa - 1, l1 = ln.X1 > q.Xb + 1;
						// A zone is [ramp start, flat start, flat end, ramp end]; a ramp counts
						// only on a side where the bar continues beyond the flat part.
						zs.Add(new[] { l0 ? q.Xa - mg : q.Xa, q.Xa, q.Xb, l1 ? q.Xb + mg : q.Xb });
						by.Add(q.By);
					}
				}
				if (zs.Count == 0) continue;
				// Zones are sorted by start and merged while they overlap; the beam tags of merged
				// zones are gathered in sp.
				var ord = Enumerable.Range(0, zs.Count).OrderBy(j => zs[j][0]).ToList();
				var sg = new List<double[]>();
				var sp = new List<HashSet<string>>();
				foreach (int j in ord)
				{
					double[] z = zs[j];
					double[] t1 = sg.Count > 0 ? sg[sg.Count - 1] : null;
					if (t1 != null && z[0] <= t1[3]) { t1[1] = Math.Min(t1[1], z[1]); t1[2] = Math.Max(t1[2], z[2]); t1[3] = Math.Max(t1[3], z[3]); }
					else { sg.Add((double[])z.Clone()); sp.Add(new HashSet<string>()); }
					if (by[j] != null) sp[sp.Count - 1].Add(by[j]);
				}
				var st = new List<Tuple<KcBars, int, double>>();
				foreach (KcBars s in B.E.Bars)
				{
					if (s.Role == "MAIN") continue;
					for (int l = 0; l < s.Lines.Count; l++)
					{
						var div = s.Lines[l];
						if (div.Length < 3) continue;
						double a = div.Min(q => q[0]), c = div.Max(q => q[0]);
						if (c - a > 40) continue;
						st.Add(Tuple.Create(s, l, a));
					}
				}
				if (st.Count == 0) continue;
				List<double> pos = new List<double>();
				int[] pid = new int[st.Count];
				// Stirrups whose x values lie within 5 mm of the last kept position share one
				// position, and pid maps each stirrup to its position.
				foreach (int j in Enumerable.Range(0, st.Count).OrderBy(k => st[k].Item3))
				{
					if (pos.Count == 0 || st[j].Item3 - pos[pos.Count - 1] > 5) pos.Add(st[j].Item3);
					pid[j] = pos.Count - 1;
				}
				var pos0 = pos.ToArray();
				// P0 and P1 bound where stirrups may be moved: no position may leave the span of
				// the original stirrups.
				double gap = 15, P0 = pos0[0], P1 = pos0[pos0.Length - 1];
				for (int j = 0; j < sg.Count; j++)
				{
					double[] z = sg[j];
					if (pos.Any(x => x > z[1] + 1 && x < z[2] - 1)) // có đai trong đoạn hạ / nâng: giữ nguyên, ghi lại dầm gác lên
					{
						// This note is written only when a crossing beam caused the edit; row
						// shifts at vertical bars leave sp empty.
						if (sp[j].Count > 0)
						{
							double[] f = B.F.W(new[] { (z[1] + z[2]) / 2, 0.0, 0.0 });
							stirr.Add(B.E.Tag + " ← " + string.Join("/", sp[j]) + " (" + Calc.I(f[0]) + ", " + Calc.I(f[1]) + ")");
						}
						continue;
					}
					foreach (int sd in new[] { -1, +1 })
					{
						if (sd < 0 ? z[0] > z[1] - .5 : z[3] < z[2] + .5) continue; // phía này không có đoạn vuốt
						var done = new List<KeyValuePair<int, double>>();
						bool ok = true;
						double prev = double.NaN, lastc2 = double.NaN;
						// Positions on this side of the flat part, ordered outward from it.
						var idx = Enumerable.Range(0, pos.Count).Where(x => sd < 0 ? pos[x] <= z[1] : pos[x] >= z[2]).OrderBy(x => sd < 0 ? -pos[x] : pos[x]).ToList();
						double outer = sd < 0 ? z[0] - gap : z[3] + gap;
						foreach (int x in idx)
						{
							// The first stirrup is pushed to 15 mm past the ramp end. Each later
							// one keeps a gap of at least 30 mm, or half its original spacing,
							// from the last moved one. For example, with flat end 1000, ramp end
							// 1120 and stirrups at 1050, 1150, 1250, they become 1135, 1185 and
							// 1250 (unmoved).
							double p = pos[x], nw = p;
							if (double.IsNaN(prev)) { if (sd < 0 ? p > outer : p < outer) nw = outer; }
							else { double s = Math.Max(30, Math.Abs(p - lastc2) / 2); if (sd < 0 ? p > prev - s : p < prev + s) nw = prev + sd * s; }
							lastc2 = p;
							// The first stirrup that needs no move ends the chain; stirrups
							// further out stay in place.
							if (Math.Abs(nw - p) < .5) break;
							if (nw < P0 - .5 || nw > P1 + .5) { ok = false; break; }
							prev = nw;
							done.Add(new KeyValuePair<int, double>(x, nw));
						}
						// If any move would leave the [P0, P1] span, none of the moves on this
						// side are applied.
						if (!ok) continue;
						foreach (var kp in done) { pos[kp.Key] = kp.Value; stir++; }
					}
				}
				for (int j = 0; j < st.Count; j++)
				{
					KcBars s = st[j].Item1;
					double dlt2 = pos[pid[j]] - pos0[pid[j]];
					if (Math.Abs(dlt2) < .5) continue;
					// Every point of the stirrup is moved by the same x delta.
					s.Lines[st[j].Item2] = s.Lines[st[j].Item2].Select(q => new[] { q[0] + dlt2, q[1], q[2] }).ToArray();
				}
			}
			// thép chờ vách luồn vào trong lồng thép dầm
			foreach (var kv in embeds)
			{
				// Starter bars are edited in their own element frame, so the world shift is
				// rotated back by the element angle.
				Xf f = frame(kv.Value.Item1);
				double wx = kv.Value.Item2, wy = kv.Value.Item3;
				double ox = f.C * wx + f.S * wy, oy = -f.S * wx + f.C * wy;
				double za = kv.Value.Item4 - f.Z;
				// As with Warp, the ramp length is 6 times the offset, but at least 30 mm.
				double L = Math.Max(30, 6 * Math.Sqrt(wx * wx + wy * wy));
				KcBars s = kv.Key.Item1;
				s.Lines[kv.Key.Item2] = Clean(WarpZ(s.Lines[kv.Key.Item2], za, L, ox, oy), Math.Max(3, s.Bar.D / 2));
			}

			// (3) đoạn bẻ đầu cột: đổi hướng theo dầm / vào lõi, nằm trong bê tông
			{
				// Solids is built after all earlier edits and reads only element bodies, never
				// bars.
				Solids sol = new Solids(els, frame);
				int bends = 0, stuck = 0;
				foreach (KcElem e in els)
				{
					if (Skip.Contains("3")) break;
					// Only columns whose first body has a plan polygon are handled; its bounding
					// box gives the centre and half sizes in local coordinates.
					if (e.Ifc != "IfcColumn" || e.Body.Count == 0 || e.Body[0].Poly == null) continue;
					Xf f = frame(e);
					var poly = e.Body[0].Poly;
					double cx = (poly.Min(q => q[0]) + poly.Max(q => q[0])) / 2, cy = (poly.Min(q => q[1]) + poly.Max(q => q[1])) / 2;
					double hx = (poly.Max(q => q[0]) - poly.Min(q => q[0])) / 2, hy = (poly.Max(q => q[1]) - poly.Min(q => q[1])) / 2;
					List<double[]> dirs = null;
					var cand = new List<Tuple<KcBars, int, double[], double>>();
					foreach (KcBars s in e.Bars)
					{
						if (s.Role != "MAIN") continue;
						for (int l = 0; l < s.Lines.Count; l++)
						{
							double[][] ln = s.Lines[l];
							int k = ln.Length;
							if (k < 2) continue;
							double[] a = ln[k - 2], b = ln[k - 1];
							if (Math.Abs(a[2] - b[2]) > 1 || ln.Any(q => q[2] > a[2] + 1)) continue; // chỉ đoạn bẻ ngang ở đỉnh thanh
							double len = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
							if (len < 20) continue;
							cand.Add(Tuple.Create(s, l, a, len));
						}
					}
					if (cand.Count == 0) continue;
					// Each entry holds leg start, leg end, height and diameter; until a leg is
					// placed its end equals its start.
					var placed = cand.Select(t => new[] { t.Item3[0], t.Item3[1], t.Item3[0], t.Item3[1], t.Item3[2], t.Item1.Bar.D }).ToList();
					for (int li = 0; li < cand.Count; li++)
					{
						var u = cand[li];
						KcBars s = u.Item1;
						double[] a = u.Item3;
						double len = u.Item4, d = s.Bar.D;
						double[][] ln = s.Lines[u.Item2];
						int k = ln.Length;
						// Beam directions are computed once per column, at the height of its first
						// candidate.
						if (dirs == null) dirs = BeamDirs(bms, f, cx, cy, hx, hy, f.Z + a[2]);
						double d0 = a[0] - cx, d1 = a[1] - cy;
						var want = new List<double[]>();
						// A leg starting within 120 mm of a face is given that face's outward
						// normal as a candidate.
						if (Math.Abs(d0) > hx - 120) want.Add(new double[] { Math.Sign(d0), 0 });
						if (Math.Abs(d1) > hy - 120) want.Add(new double[] { 0, Math.Sign(d1) });
						// ưu tiên: ra ngoài theo hướng dầm, rồi vào lõi, cuối cùng theo cạnh dài
						var order = want.Where(n => dirs.Any(q => q[0] * n[0] + q[1] * n[1] > .85)).ToList();
						foreach (double[] n in want) order.Add(new[] { -n[0], -n[1] });
						// Fallback direction along the shorter side's axis, pointing toward the
						// centre unless the start is within 1 mm of it or on the negative side.
						order.Add(hx < hy ? new double[] { 0, d1 > 1 ? -1 : 1 } : new double[] { d0 > 1 ? -1 : 1, 0 });
						// Samples the leg from 15 mm every 25 mm, plus its end point; every sample
						// must lie in some body.
						bool inside(double[] n)
						{
							for (double t5 = 15; t5 < len; t5 += 25)
								if (!sol.In(f.W(new[] { a[0] + n[0] * t5, a[1] + n[1] * t5, a[2] }))) return false;
							return sol.In(f.W(new[] { a[0] + n[0] * len, a[1] + n[1] * len, a[2] }));
						}
						// A direction is free if the leg stays clear, in plan, of every other leg
						// at a similar height, by half the summed diameters plus 1 mm.
						bool free(double[] n)
						{
							double ex = a[0] + n[0] * len, ey = a[1] + n[1] * len;
							for (int ii = 0; ii < placed.Count; ii++)
							{
								double[] o = placed[ii];
								if (ii == li || Math.Abs(o[4] - a[2]) > (o[5] + d) / 2 + 1) continue;
								if (SegDist(a[0], a[1], ex, ey, o[0], o[1], o[2], o[3]) < (o[5] + d) / 2 + 1) return false;
							}
							return true;
						}
						// A direction inside concrete is preferred when it is also free; otherwise
						// a direction inside concrete is accepted even if it touches another leg.
						double[] bb = order.FirstOrDefault(n => inside(n) && free(n)) ?? order.FirstOrDefault(inside);
						if (bb == null) { stuck++; continue; }
						double[] A = new double[] { a[0] + bb[0] * len, a[1] + bb[1] * len, a[2] };
						placed[li] = new double[] { a[0], a[1], A[0], A[1], a[2], d };
						double[] ez = ln[k - 1];
						if (Math.Abs(A[0] - ez[0]) > .5 || Math.Abs(A[1] - ez[1]) > .5)
						{
							// A copied array is stored, so only the last point changes, in a new
							// array.
							double[][] ll2 = (double[][])ln.Clone(); ll2[k - 1] = A;
							s.Lines[u.Item2] = ll2;
							bends++;
						}
					}
				}
				var bentz = new Dictionary<string, double>();
				foreach (Bm bm in bms)
					foreach (Ln ln in bm.Lns.Where(q => q.Layer == 1))
					{
						double[][] ll = ln.Set.Lines[ln.Idx];
						foreach (int end in new[] { 0, 1 })
						{
							if (ll.Length < 2) continue;
							double[] pN = end == 0 ? ll[1] : ll[ll.Length - 2], ph = end == 0 ? ll[0] : ll[ll.Length - 1];
							// Only ends with a vertical leg dropping at least 50 mm are checked.
							if (Math.Abs(pN[0] - ph[0]) > 1 || Math.Abs(pN[1] - ph[1]) > 1 || ph[2] > pN[2] - 50) continue;
							double chip = 0;
							// chip is the length from the leg foot to the highest sample outside
							// concrete, plus 10 mm. For example, foot z = 100 with z = 290 outside
							// gives 200.
							for (double z = pN[2] - 10; z >= ph[2] - .5; z -= 10)
								if (!sol.In(bm.F.W(new[] { ph[0], ph[1], z }))) chip = Math.Max(chip, z - ph[2] + 10);
							if (chip < 20) continue;
							string key = bm.E.Tag + (end == 0 ? " (đầu trái)" : " (đầu phải)");
							// Only the largest chip per beam end is kept.
							if (!bentz.TryGetValue(key, out var p1) || chip > p1) bentz[key] = chip;
						}
					}
				// Lists at most 25 beam ends, largest chip first.
				if (bentz.Count > 0) notes.Add("Chân bẻ thép trên ra ngoài bê tông gối (gối thật là dầm nông? khai báo \"goidam\" = chiều cao dầm đỡ — chân bẻ sẽ giới hạn trong dầm đỡ, neo thiếu có cảnh báo): " + string.Join(", ", bentz.OrderByDescending(kv => kv.Value).Take(25).Select(kv => kv.Key + " " + Calc.I(kv.Value) + " mm")) + (bentz.Count > 25 ? "…" : ""));
				if (stirr.Count > 0) notes.Add("Dầm giao giữa nhịp: thép trên dầm đỡ đang hạ cục bộ dưới dầm gác lên (móc đai chạm thanh) — ghi tên dầm gác lên vào daigc của dầm đỡ (\"tâm/rộng/số đai/tên\") để hạ cả dầm theo quy ước, 2D và 3D cùng đổi: " + string.Join(", ", stirr.Distinct().Take(30)) + (stirr.Distinct().Count() > 30 ? "… (" + stirr.Distinct().Count() + " chỗ)" : ""));
				// The moved-stirrup count is reported but does not by itself trigger this note.
				if (moved > 0 || edits > 0 || bends > 0 || stuck > 0) notes.Add("Thép ở nút (quy ước TCVN 5574:2018 10.3.2, 10.4.11; TCVN 9386:2012 5.6.2.2): " + moved + " thanh dầm bẻ xiên vào trong thép cột / vách / đài, " + edits + " thanh hạ / nâng ở chỗ hai dầm giao nhau, " + stir + " đai dời ra sau đoạn bẻ xiên, " + bends + " đoạn bẻ đầu cột đổi hướng (theo dầm / vào lõi)" + (stuck > 0 ? " (" + stuck + " đoạn không hướng nào nằm trong bê tông — giữ như bản vẽ)" : "") + (blocked > 0 ? "; " + blocked + " hàng thép dầm không xếp được vào trong thép đứng (nút quá chật)" : "") + (nEmbed > 0 ? "; " + nEmbed + " đoạn dầm trên vách: thép dầm giữ ở góc đai, " + embeds.Count + " thép chờ vách luồn vào trong lồng thép dầm" : ""));
			}
			return notes;
		}

		// =====================================================================
		//  Helpers
		// =====================================================================

		private sealed class Xf
		{
			public double X, Y, Z, C, S;
			/// <summary>
			/// W maps local to world: rotate by (C, S), then translate; L applies the inverse.
			/// </summary>
			public double[] W(double[] p) { return new double[] { X + C * p[0] - S * p[1], Y + S * p[0] + C * p[1], Z + p[2] }; }
			public double[] L(double[] w)
			{
				double dx = w[0] - X, dy = w[1] - Y;
				return new double[] { C * dx + S * dy, -S * dx + C * dy, w[2] - Z };
			}
		}

		/// <summary>
		/// One bar line reduced to a straight run along local x, from X0 to X1, at offset Y and
		/// height Z; Set and Idx point back to the polyline.
		/// </summary>
		private class Ln { public KcBars Set; public int Idx; public double D, Y, Z, X0, X1; public int Layer; }

		/// <summary>
		/// Ux and Uy give the beam axis in world plan; Box is its world plan extent.
		/// </summary>
		private class Bm { public int El; public KcElem E; public Xf F; public double Depth, Ux, Uy; public double[] Box; public List<Ln> Lns = new List<Ln>(); }
		/// <summary>
		/// Vertical segment in world coordinates; W is 1 for walls, and N is its own index.
		/// </summary>
		private class Vb { public double X, Y, Z0, Z1, D, W; public KcBars S; public int I, N; public KcElem E; }
		/// <summary>
		/// Queued edit: flat zone [Xa, Xb], offset Dv along axis Ax (1 = y, 2 = z), and By as the
		/// tag of the crossing beam, or null.
		/// </summary>
		private class Wp { public double Xa, Xb, Dv; public int Ax; public string By; }

		/// <summary>
		/// Point-in-concrete test over all element bodies, indexed by world bounding box on a 2000
		/// mm plan grid.
		/// </summary>
		private class Solids
		{
			const double C = 2000; // cell
			readonly List<KcElem> els;
			readonly Func<KcElem, Xf> xf;
			readonly Dictionary<long, List<Tuple<int, KcSolid, double[]>>> grid = new Dictionary<long, List<Tuple<int, KcSolid, double[]>>>();
			public Solids(List<KcElem> els, Func<KcElem, Xf> xf)
			{
				this.els = els; this.xf = xf;
				for (int i = 0; i < els.Count; i++)
				{
					Xf f = xf(els[i]);
					foreach (KcSolid s in els[i].Body)
					{
						var pts = new List<double[]>();
						// Solids with faces use their face points; otherwise a polygon is extruded
						// from Z0 up by Depth.
						if (s.Faces != null) { foreach (var fc in s.Faces) pts.AddRange(fc); }
						else if (s.Poly != null)
							foreach (double[] q in s.Poly) { pts.Add(new[] { q[0], q[1], s.Z0 }); pts.Add(new[] { q[0], q[1], s.Z0 + s.Depth }); }
						if (pts.Count == 0) continue;
						double[] box = { 1e18, 1e18, 1e18, -1e18, -1e18, -1e18 };
						foreach (double[] p in pts)
						{
							double[] w = f.W(p);
							for (int k = 0; k < 3; k++) { box[k] = Math.Min(box[k], w[k]); box[k + 3] = Math.Max(box[k + 3], w[k]); }
						}
						var tag = Tuple.Create(i, s, box);
						// A box is registered in every cell it covers, so In only needs the cell
						// of the query point.
						for (long cx = (long)Math.Floor(box[0] / C); cx <= (long)Math.Floor(box[3] / C); cx++)
							for (long cy = (long)Math.Floor(box[1] / C); cy <= (long)Math.Floor(box[4] / C); cy++)
							{
								long k = Key(cx, cy);
								if (!grid.TryGetValue(k, out var lst)) grid[k] = lst = new List<Tuple<int, KcSolid, double[]>>();
								lst.Add(tag);
							}
					}
				}
			}
			public bool In(double[] w)
			{
				if (!grid.TryGetValue(Key(Math.Floor(w[0] / C), Math.Floor(w[1] / C)), out var lst)) return false;
				foreach (var t in lst)
				{
					double[] b = t.Item3;
					if (w[0] < b[0] - .5 || w[0] > b[3] + .5 || w[1] < b[1] - .5 || w[1] > b[4] + .5 || w[2] < b[2] - .5 || w[2] > b[5] + .5) continue;
					KcSolid s = t.Item2;
					// For solids with faces, or without a polygon, a hit on the bounding box
					// counts as inside.
					if (s.Faces != null || s.Poly == null) return true;
					double[] p = xf(els[t.Item1]).L(w);
					// Polygon solids are tested exactly in the element's local frame, and a point
					// inside any hole is rejected.
					if (p[2] < s.Z0 - .5 || p[2] > s.Z0 + s.Depth + .5 || !InPoly(s.Poly, p)) continue;
					if (s.Holes.Any(h => InPoly(h, p))) continue;
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Packs two cell indices into one key by offsetting each by 100000; keys stay distinct
		/// while the offset y index remains below 1000000.
		/// </summary>
		private static long Key(double ix, double iy) { return (((long)ix + 100000) * 1000000) + ((long)iy + 100000); }

		private static bool InPoly(List<double[]> poly, double[] p)
		{
			bool ins = false;
			for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
				if (poly[i][1] > p[1] != poly[j][1] > p[1] && p[0] < (poly[j][0] - poly[i][0]) * (p[1] - poly[i][1]) / (poly[j][1] - poly[i][1]) + poly[i][0]) ins = !ins;
			return ins;
		}

		// Hướng các dầm có thép trên đi qua đầu cột (trong hệ tọa độ của cột)
		private static List<double[]> BeamDirs(List<Bm> bms, Xf f, double cx, double cy, double hx, double hy, double z)
		{
			// Collects the local axis directions of beams whose top rows reach this column top,
			// expressed in the column's frame.
			var r = new List<double[]>();
			double[] w = f.W(new[] { cx, cy, 0.0 });
			double m = Math.Max(hx, hy);
			foreach (Bm bm in bms)
			{
				// Beams are skipped unless their plan box, widened by 1000 mm, contains the column
				// centre.
				if (w[0] < bm.Box[0] - 1000 || w[0] > bm.Box[2] + 1000 || w[1] < bm.Box[1] - 1000 || w[1] > bm.Box[3] + 1000) continue;
				double[] q = bm.F.L(new[] { w[0], w[1], z });
				var top = bm.Lns.Where(ln => ln.Layer == 1 && Math.Abs(ln.Z - q[2]) < 500).ToList();
				if (top.Count == 0) continue;
				// The centre must lie within the top rows' lateral extent plus the column half
				// size m.
				if (Math.Abs(q[1]) > top.Max(ln => Math.Abs(ln.Y)) + m) continue;
				double x0 = top.Min(ln => ln.X0), x1 = top.Max(ln => ln.X1);
				if (q[0] < x0 - m || q[0] > x1 + m) continue;
				// The beam axis is rotated into the column frame by the difference of the two
				// angles.
				double ux = bm.F.C * f.C + bm.F.S * f.S, uy = -bm.F.C * f.S + bm.F.S * f.C;
				// A direction is added on each side where the beam continues more than m + 100 mm
				// past the column centre; a through beam adds both.
				if (x1 - q[0] > m + 100) r.Add(new[] { ux, uy });
				if (q[0] - x0 > m + 100) r.Add(new[] { -ux, -uy });
			}
			return r;
		}

		private static bool IsBeam(KcElem e)
		{
			// && binds tighter than ||, so a FOOTING_BEAM predefined type counts as a beam
			// whatever its Ifc value.
			return e.Ifc == "IfcBeam" && e.Type != null && e.Type.StartsWith("Dầm") || e.Predef == "FOOTING_BEAM";
		}

		private static int LayerOf(KcBars s)
		{
			// Returns 1 for top, -1 for bottom, 0 for "thép giá", and 9 for everything else.
			if (s.Role != "MAIN" || s.Where == null) return 9;
			string w = s.Where;
			if (w.StartsWith("lớp trên") || w.StartsWith("thép dọc trên")) return 1;
			if (w.StartsWith("lớp dưới") || w.StartsWith("thép dọc dưới")) return -1;
			if (w.StartsWith("thép giá")) return 0;
			return 9;
		}

		// Tóm tắt một nhánh của bar gốc thành một đoạn ngang duy nhất
		private static Ln Summ(double[][] l)
		{
			int b = -1;
			double bl = 50;
			for (int i = 0; i + 1 < l.Length; i++)
			{
				double[] a = l[i], c = l[i + 1];
				// Only segments whose y and z match within 1 mm, that is, runs along x, are
				// considered.
				if (Math.Abs(a[1] - c[1]) > 1 || Math.Abs(a[2] - c[2]) > 1) continue;
				double d = Math.Abs(c[0] - a[0]);
				// The segment must be longer than 50 mm; when two segments are equal, the first
				// one found wins.
				if (d > bl) { bl = d; b = i; }
			}
			if (b < 0) return null;
			double[] p = l[b], q = l[b + 1];
			// Y and Z come from the start of the segment; X0 and X1 are ordered.
			return new Ln { Y = p[1], Z = p[2], X0 = Math.Min(p[0], q[0]), X1 = Math.Max(p[0], q[0]) };
		}

		// Lọc bỏ các điểm thừa
		private static double[][] Clean(double[][] l, double tol)
		{
			// Polylines with fewer than three points are returned unchanged.
			if (l.Length < 3) return l;
			Func<double[], double[], double> d = (a, b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
			var r = new List<double[]> { l[0] };
			// The first point is always kept, and interior points closer than tol to the last kept
			// point are dropped.
			for (int i = 1; i < l.Length - 1; i++) if (d(l[i], r[r.Count - 1]) >= tol) r.Add(l[i]);
			var f = l[l.Length - 1];
			// A last point too close to the previous kept point replaces it, so the endpoint is
			// kept exactly.
			if (r.Count > 1 && d(f, r[r.Count - 1]) < tol) r[r.Count - 1] = f; else r.Add(f);
			// When nothing was removed, the input array itself is returned.
			return r.Count == l.Length ? l : r.ToArray();
		}

		// Dời ngang thanh theo cao độ: vuốt dần từ za - L đến za, đủ (ox, oy) từ za trở lên
		private static double[][] WarpZ(double[][] l, double za, double L, double ox, double oy)
		{
			// The weight is 0 below za - L, 1 at za and above, and linear between them.
			Func<double, double> fa = z => z <= za - L ? 0 : z >= za ? 1 : (z - (za - L)) / L;
			double[] bps = { za - L, za };
			var o = new List<double[]>();
			// Consecutive points that end up within 0.01 mm (sum of axis differences) are merged.
			Action<double[]> add = q => { double w = fa(q[2]); double[] n = new double[] { q[0] + w * ox, q[1] + w * oy, q[2] }; if (o.Count == 0) o.Add(n); else { double[] p = o[o.Count - 1]; if (Math.Abs(p[0] - n[0]) + Math.Abs(p[1] - n[1]) + Math.Abs(p[2] - n[2]) > .01) o.Add(n); } };
			for (int i = 0; i < l.Length; i++)
			{
				add(l[i]);
				if (i + 1 >= l.Length) continue;
				double[] q1 = l[i], q2 = l[i + 1];
				double dz = q2[2] - q1[2];
				if (Math.Abs(dz) < 1e-6) continue;
				// Breakpoints are inserted where a sloped segment crosses za - L or za, in the
				// order of travel, so the ramp bends exactly there.
				foreach (double t in (dz > 0 ? (IEnumerable<double>)bps : bps.Reverse()))
				{
					double u = (t - q1[2]) / dz;
					if (u <= 1e-6 || u >= .999999) continue;
					add(new[] { q1[0] + u * (q2[0] - q1[0]), q1[1] + u * (q2[1] - q1[1]), t });
				}
			}
			return o.ToArray();
		}

		// Khoảng cách nhỏ nhất giữa hai đoạn thẳng trên mặt bằng
		private static double SegDist(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
		{
			// Distance from a point to a segment, with the projection clamped to the segment ends;
			// a zero-length segment uses its start.
			Func<double, double, double, double, double, double, double> dpt = (px, py, x0, y0, x1, y1) =>
			{
				double ex = x1 - x0, ey = y1 - y0, le = ex * ex + ey * ey;
				double t = le < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((px - x0) * ex + (py - y0) * ey) / le));
				double qx = x0 + t * ex - px, qy = y0 + t * ey - py;
				return Math.Sqrt(qx * qx + qy * qy);
			};
			double e1x = bx - ax, e1y = by - ay, e2x = dx - cx, e2y = dy - cy, de = e1x * e2y - e1y * e2x;
			// Segments that are not parallel and cross within both ranges have distance 0.
			if (Math.Abs(de) > 1e-9)
			{
				double t = ((cx - ax) * e2y - (cy - ay) * e2x) / de, u = ((cx - ax) * e1y - (cy - ay) * e1x) / de;
				if (t >= 0 && t <= 1 && u >= 0 && u <= 1) return 0;
			}
			// Otherwise the minimum of the four endpoint-to-segment distances is returned.
			double amin = Math.Min(Math.Min(dpt(ax, ay, cx, cy, dx, dy), dpt(bx, by, cx, cy, dx, dy)), Math.Min(dpt(cx, cy, ax, ay, bx, by), dpt(dx, dy, ax, ay, bx, by)));
			return amin;
		}

		// Dời cục bộ thanh theo trục ax trong đoạn [xa, xb], vuốt dần hai bên một đoạn L
		private static double[][] Warp(double[][] l, double xa, double xb, double L, double dv, int ax)
		{
			// Shifts smaller than 0.05 mm return the input unchanged.
			if (Math.Abs(dv) < .05) return l;
			// Offset profile: 0 outside [xa - L, xb + L], full dv on [xa, xb], and linear ramps
			// between. For example, xa = 1000, L = 60, dv = -18 gives -9 at x = 970.
			Func<double, double> fa = x => x <= xa - L || x >= xb + L ? 0 : x < xa ? dv * (x - (xa - L)) / L : x > xb ? dv * (xb + L - x) / L : dv;
			double[] bps = { xa - L, xa, xb, xb + L };
			var o = new List<double[]>();
			// The offset is added only to coordinate ax, with the same duplicate-point merging as
			// WarpZ.
			Action<double[]> add = q => { var n = new[] { q[0], q[1], q[2] }; n[ax] += fa(q[0]); if (o.Count == 0) o.Add(n); else { double[] p = o[o.Count - 1]; if (Math.Abs(p[0] - n[0]) + Math.Abs(p[1] - n[1]) + Math.Abs(p[2] - n[2]) > .01) o.Add(n); } };
			for (int i = 0; i < l.Length; i++)
			{
				add(l[i]);
				if (i + 1 >= l.Length) continue;
				double[] q1 = l[i], q2 = l[i + 1];
				double dx = q2[0] - q1[0];
				if (Math.Abs(dx) < 1e-6) continue;
				// Breakpoints are visited in travel direction, so the inserted points keep the
				// polyline in order.
				foreach (double t in (dx > 0 ? (IEnumerable<double>)bps.OrderBy(v => v) : bps.OrderByDescending(v => v)))
				{
					double u = (t - q1[0]) / dx;
					if (u <= 1e-6 || u >= .999999) continue;
					add(new[] { q1[0] + u * dx, q1[1] + u * (q2[1] - q1[1]), q1[2] + u * (q2[2] - q1[2]) });
				}
			}
			return o.ToArray();
		}
	}
}
