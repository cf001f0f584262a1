using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia
{
	/// <summary>Gom ghi chu cua tung cau kien theo phan (MÓNG, CỘT, DẦM...), roi dung thanh cac trang
	/// "GHI CHÚ CHUNG" (chu 3mm, chia cot, tu sang trang khi het cho).</summary>
	public static class GhiChuChung
	{
		public static bool On { get { return Ctx.G("kcGhiChuChung") > 0; } }

		public static void Clear() { Items.Clear(); }
		/// <summary>
		/// Add creates the section list even when nothing ends up in it, so empty lists count as no
		/// notes.
		/// </summary>
		public static bool Any { get { return Items.Values.Any(l => l.Count > 0); } }

		/// <summary>Ten phan ghi chu theo loai cau kien va tieu de ban ve.</summary>
		public static string SecOf(string kind, string title)
		{
			string t = (title ?? "").ToUpperInvariant();
			if (kind == "dam") return "DẦM";
			if (kind == "dai") return "ĐÀI CỌC";
			if (kind == "coc") return "CỌC BTCT";
			if (kind == "giang") return "GIẰNG MÓNG";
			if (kind == "mong")
			{
				// Checked before "MÓNG CỌC", so a title containing both goes to GIẰNG MÓNG. In
				// every branch the first match wins.
				if (t.Contains("GIẰNG")) return "GIẰNG MÓNG";
				if (t.Contains("MÓNG CỌC") || t.Contains("ĐÀI")) return "ĐÀI CỌC";
				return "MÓNG";
			}
			if (t.Contains("CỘT")) return "CỘT";
			if (t.Contains("SÀN")) return "SÀN";
			if (t.Contains("VÁCH")) return "VÁCH";
			if (t.Contains("THANG")) return "THANG";
			if (t.Contains("LANH TÔ") || t.Contains("Ô VĂNG")) return "LANH TÔ, Ô VĂNG";
			return "CẤU KIỆN KHÁC";
		}

		/// <summary>
		/// Print order of sections; sections not listed are appended after these, in dictionary
		/// order.
		/// </summary>
		static readonly string[] Order = new[] { "MÓNG", "ĐÀI CỌC", "CỌC BTCT", "GIẰNG MÓNG", "CỘT", "VÁCH",
			"DẦM", "SÀN", "LANH TÔ, Ô VĂNG", "THANG", "CẤU KIỆN KHÁC", "THỐNG KÊ CỐT THÉP" };
		static readonly Dictionary<string, List<string>> Items = new Dictionary<string, List<string>>();

		static string Norm(string s) { return Regex.Replace((s ?? "").Trim(), @"\s+", " "); }

		/// <summary>
		/// Replaces every line starting with prefix, then removes duplicates keeping first
		/// positions. An unknown section is a no-op.
		/// </summary>
		public static void Patch(string sec, string prefix, string text)
		{
			List<string> l;
			if (!Items.TryGetValue(sec, out l)) return;
			for (int i = 0; i < l.Count; i++)
				if (l[i].StartsWith(prefix, StringComparison.Ordinal)) l[i] = Norm(text);
			var u = l.Distinct().ToList(); l.Clear(); l.AddRange(u);
		}

		/// <summary>Gom cac dong tho thanh tung MUC: dong "n. ..." mo muc moi, dong thut dau noi vao muc dang gom,
		/// dong "GHI CHÚ..." chi ket thuc muc truoc.</summary>
		public static void Add(string sec, IEnumerable<string> lines)
		{
			List<string> l;
			if (!Items.TryGetValue(sec, out l)) Items[sec] = l = new List<string>();
			var cur = new List<string>();
			Action flush = () =>
			{
				if (cur.Count == 0) return;
				string s = Norm(string.Join(" ", cur)); cur.Clear();
				if (s == "" || l.Contains(s)) return;
				// Only lines of 80+ characters are compared, on their first 80 characters; shorter
				// lines must match exactly.
				int d = s.Length >= 80 ? l.FindIndex(x => x.Length >= 80 && string.CompareOrdinal(x, 0, s, 0, 80) == 0) : -1;
				// dong gan trung (80 ky tu dau giong nhau): chi giu 1 ban (ban dai hon).
				if (d >= 0) { if (s.Length > l[d].Length) l[d] = s; }
				else l.Add(s);
			};
			foreach (string raw in lines)
			{
				if (raw == null) continue;
				// A "GHI CHÚ" header closes the open item but is itself dropped.
				if (raw.TrimStart().StartsWith("GHI CHÚ", StringComparison.OrdinalIgnoreCase)) flush();
				else
				{
					Match md = Regex.Match(raw, @"^\s*\d+\.\s+(.*)$");
					if (md.Success) { flush(); cur.Add(md.Groups[1].Value); }
					else if (raw.Length > 0 && char.IsWhiteSpace(raw[0]) && cur.Count > 0) cur.Add(raw.Trim());
					else { flush(); cur.Add(raw); }
				}
			}
			flush();
		}

		/// <summary>
		/// Greedy split by character count; a word longer than n stays whole on its own line. An
		/// empty string gives no lines.
		/// </summary>
		static List<string> Wrap(string s, int n)
		{
			var r = new List<string>(); string cur = "";
			foreach (string w in s.Split(' '))
			{
				if (cur.Length > 0 && cur.Length + 1 + w.Length > n) { r.Add(cur); cur = w; }
				else cur = cur.Length > 0 ? cur + " " + w : w;
			}
			if (cur.Length > 0) r.Add(cur);
			return r;
		}

		static string Roman(int n)
		{
			string[] r = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII", "XIII", "XIV", "XV", "XVI" };
			// Roman numerals only for 1..16; other values fall back to decimal.
			return n >= 1 && n <= r.Length ? r[n - 1] : n.ToString();
		}

		class Blk { public int K; public string S; public List<string[]> Rows; } // K 1=La Mã 2=nhóm 3=mục 4=bảng 5=dòng trống

		/// <summary>Dung cac trang ghi chu chung tu noi dung tep (# tieu de, ## nhom, bang |...|, dong thuong)
		/// cong cac muc da gom chua co trong tep. Do chieu cao noi dung truoc, roi chon chieu cao cot de chia deu
		/// cac cot; neu van tran sang trang sau thi dung chieu cao toi da.</summary>
		public static List<Dwg> Pages(IList<string> file, double cw = 165, int ncol = 3, double hl = 300)
		{
			// Trial pass: one column with unlimited height, only to measure total content height.
			Build(file, cw, 1, 1e9, out double rawUsed);
			// Balances columns. Example: rawUsed 450, 3 columns → 450/3+12 = 162, kept within
			// 60..hl. The +12 absorbs blocks that cannot be split.
			double hg = Math.Min(hl, Math.Max(60, rawUsed / ncol + 12));
			List<Dwg> pages = Build(file, cw, ncol, hg, out _);
			// Once content spills onto a second page, full-height columns are used so each page is
			// filled.
			if (pages.Count > 1 && hg < hl) pages = Build(file, cw, ncol, hl, out _); // nhieu trang: dung chieu cao toi da
			return pages;
		}

		static List<Dwg> Build(IList<string> file, double cw, int ncol, double hl, out double used)
		{
			// Layout is in paper mm with y going down as negatives; S scales to drawing units. rs
			// estimates character width: 3 × 0.57 = 1.71, so about 96 characters fit in 165.
			double S = Ctx.G("sDet"); double gap = 12, ts = 3, lh = 5, rs = 0.57 * ts;
			double dmax = 0;
			List<Blk> c = Content(file);
			var pages = new List<Dwg>();
			Dwg d = null; int col = 0; double y = 0;
			Action newPage = () => { d = new Dwg(S); pages.Add(d); col = 0; y = 0;
				double w = ncol * cw + (ncol - 1) * gap;
				d.Title(w / 2 * S, 14 * S, pages.Count == 1 ? "GHI CHÚ CHUNG" : "GHI CHÚ CHUNG (TIẾP)"); };
			// con du cho trong cot hien tai
			Func<double, bool> fit = h => (-y) + h <= hl;
			// Records the deepest column before moving on; going past the last column opens a new
			// page.
			Action nextCol = () => { dmax = Math.Max(dmax, -y); col++; y = 0; if (col >= ncol) newPage(); };
			newPage();
			foreach (Blk b in c)
			{
				double x = col * (cw + gap);
				if (b.K == 5)
				{
					// A blank line adds spacing only below existing content, never at the top of a
					// column.
					if (y < 0) y -= 1.5;
					continue;
				}
				if (b.K == 1 || b.K == 2)
				{
					double fs = b.K == 1 ? 3.5 : 3.0;
					// Reserves room for two body lines so a heading is not left alone at the
					// bottom of a column.
					double hh = (y < 0 ? 2.5 : 0) + fs + 2 + 2 * lh;
					if (!fit(hh)) { nextCol(); x = col * (cw + gap); }
					if (y < 0) y -= 2.5;
					foreach (string ln in Wrap(b.S, (int)(cw / (fs * 0.62))))
					{ y -= fs + 1.6; d.T(x * S, y * S, ln, fs, 'l', 'b', 0, "TEXT", true); }
					y -= 1.2;
				}
				else if (b.K == 3)
				{
					Match mm = Regex.Match(b.S, @"^(\d+\.|[-+*•])\s+(.*)$");
					string pre = mm.Success ? mm.Groups[1].Value : "";
					string body = mm.Success ? mm.Groups[2].Value : b.S;
					double ind = pre.Length > 0 ? 5.5 : 0;
					List<string> lines = Wrap(body, (int)((cw - ind) / rs));
					// Items are never split. One that does not fit moves to the next column unless
					// already at the top, where it is drawn even if it overflows.
					if (!fit(lines.Count * lh) && y < 0) { nextCol(); x = col * (cw + gap); }
					for (int i = 0; i < lines.Count; i++)
					{
						y -= lh;
						if (i == 0 && pre.Length > 0) d.T(x * S, y * S, pre, ts);
						d.T((x + ind) * S, y * S, lines[i], ts);
					}
				}
				else if (b.K == 4 && b.Rows.Count > 0)
				{
					int cs = b.Rows.Max(r => r.Length);
					double th = 6.5, tf = 2.5;
					// Column widths follow the longest cell text, at least 4. Example: 4, 12, 4
					// over 165 → 33, 99, 33.
					int[] wms = Enumerable.Range(0, cs).Select(i => Math.Max(4, b.Rows.Max(r => i < r.Length ? r[i].Length : 0))).ToArray();
					double tot = wms.Sum();
					var cx = new List<double> { 0 }; foreach (int wm in wms) cx.Add(cx[cx.Count - 1] + wm / tot * cw);
					double hh = b.Rows.Count * th + 1.5;
					if (!fit(hh) && y < 0) { nextCol(); x = col * (cw + gap); }
					y -= 1.5;
					double tb2 = y;
					d.L(x * S, y * S, (x + cw) * S, y * S, "BANG");
					for (int ri = 0; ri < b.Rows.Count; ri++)
					{
						string[] cells = b.Rows[ri];
						for (int ci = 0; ci < cells.Length; ci++)
						{
							bool f0 = ci == 0;
							d.T((x + (f0 ? cx[ci] + 1.2 : (cx[ci] + cx[ci + 1]) / 2)) * S, (y - th / 2) * S, cells[ci], tf, f0 ? 'l' : 'c', 'm', 0, "TEXT", ri == 0);
						}
						y -= th;
						d.L(x * S, y * S, (x + cw) * S, y * S, "BANG");
					}
					foreach (double cxx in cx) d.L((x + cxx) * S, tb2 * S, (x + cxx) * S, y * S, "BANG");
				}
			}
			used = Math.Max(dmax, -y);
			return pages;
		}

		static List<Blk> Content(IList<string> file)
		{
			var c = new List<Blk>();
			int lvl = 0;
			var seen = new HashSet<string>();
			List<string[]> tb = null;
			foreach (string raw0 in file ?? new List<string>())
			{
				string raw = raw0.TrimEnd();
				if (raw.TrimStart().StartsWith("|"))
				{
					// Outer pipes are stripped and cells trimmed. Consecutive pipe lines form one
					// table, and any other line ends it.
					string[] cols = raw.Trim().Trim('|').Split('|').Select(cc => cc.Trim()).ToArray();
					if (tb == null) { tb = new List<string[]>(); c.Add(new Blk { K = 4, Rows = tb }); }
					tb.Add(cols);
				}
				else
				{
					tb = null;
					if (raw.Trim() == "") c.Add(new Blk { K = 5 });
					else if (raw.StartsWith("## ")) c.Add(new Blk { K = 2, S = raw.Substring(3).Trim() });
					else if (raw.StartsWith("# ")) { c.Add(new Blk { K = 1, S = raw.Substring(2).Trim() }); lvl++; }
					else { c.Add(new Blk { K = 3, S = raw.Trim() }); seen.Add(Norm(Regex.Replace(raw, @"^\s*\d+\.\s+", ""))); }
				}
			}
			foreach (string k in Order.Concat(Items.Keys.Where(k => !Order.Contains(k))))
			{
				List<string> l;
				if (!Items.TryGetValue(k, out l)) continue;
				// chi bo sung cac muc chua co trong tep (so theo phan dau muc), tranh lap lai cung noi dung.
				var add = new List<string>();
				foreach (string ln in l)
				{
					string key = ln.TrimEnd('.');
					// A collected note is skipped when any line already in the file starts with
					// it, ignoring trailing dots. Added notes join seen, so later sections skip
					// the same text.
					if (seen.Any(s => s.StartsWith(key, StringComparison.Ordinal))) continue;
					seen.Add(ln); add.Add(ln);
				}
				if (add.Count == 0) continue;
				c.Add(new Blk { K = 1, S = Roman(++lvl) + ". " + k });
				// Numbering restarts at 1 in each appended section.
				for (int i = 0; i < add.Count; i++) c.Add(new Blk { K = 3, S = (i + 1) + ". " + add[i] });
			}
			return c;
		}
	}
}
