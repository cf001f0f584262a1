/*
 * Provides AutoCAD Lisp functions and a command that lay out furniture in a room drawn by the
 * user. vnm-furnish turns its argument list into a room outline and openings and asks Furnish for
 * candidate layouts for the room kind. It logs and audits each candidate. It then either commits
 * one at once (AUTO, script mode or KEYS) or loops: it shows a transient preview, prompts for a
 * keyword, and commits when the user picks. Option keywords change one shared Opts object and
 * regenerate through the gen closure, while FurnLive holds the panel state (locks, Dirty) between
 * Begin and End.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;

namespace TorvoLia
{
  public class FurnCmds
  {
    /// <summary>(vnm-furnish "KIND" ["AUTO"] ["HO"] ["KEYS:k1,k2,..."] ["PAn"] (p1 p2 ...) ((cửa...) ...)) — KIND = WC / BEP / KHACH / AN / còn lại là phòng ngủ.
    /// "AUTO": không hỏi — đặt luôn phương án n (cờ "PAn", mặc định 1) và trả về số món đã đặt.
    /// "HO": dò các đoạn cạnh hở (không có tường) quanh khung và ghi các hở vào log.
    /// "KEYS:...": chạy lần lượt các tùy chọn trên bảng Nội thất rồi đặt phương án đang chọn.</summary>
    [LispFunction("vnm-furnish")]
    public object LispFurnish(ResultBuffer args)
    {
      if (!Lic.LispOk("vnm-furnish")) return null;  // kh\u00f4ng d\u1ef1ng n\u1ed9i th\u1ea5t khi ch\u01b0a k\u00edch ho\u1ea1t
      var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
      var db = doc.Database; var ed = doc.Editor;
      try
      {
      // A null argument buffer becomes an empty array, so kind falls back to "" and gen sends it
      // to Bedroom.
      var p = args == null ? new TypedValue[0] : args.AsArray();
      var kind = p.Length > 0 ? (p[0].Value as string) ?? "" : "";
      // Flags are searched only after index 0, so the kind itself never counts as a flag, and the
      // match ignores case.
      bool script = p.Skip(1).Any(x => string.Equals(x.Value as string, "AUTO", StringComparison.OrdinalIgnoreCase));  // không hỏi tương tác
      bool quickplace = p.Skip(1).Any(x => string.Equals(x.Value as string, "HO", StringComparison.OrdinalIgnoreCase)); // dò cạnh hở (không có tường) quanh khung
      // depth follows list nesting in the buffer. stage counts top-level lists: stage 1 holds the
      // outline vertices and stage 2 holds the openings. cur collects the numbers of the nested
      // list being read.
      var pts = new List<Point2d>(); var opsraw = new List<double[]>(); int depth = 0, stage = 0;
      var cur = new List<double>();
      for (int i = 1; i < p.Length; i++)
      {
        var v = p[i];
        // In a Lisp result buffer, 5016 opens a list and 5017 closes it. A new cur starts only for
        // second-level lists.
        if (v.TypeCode == 5016) { depth++; if (depth == 1) stage++; if (depth == 2) cur = new List<double>(); }
        else if (v.TypeCode == 5017)
        {
          // An opening needs at least 6 numbers and shorter ones are dropped. An outline sublist
          // needs 2, so (100 200) becomes vertex (100,200) and extra values are ignored.
          if (depth == 2 && stage == 2 && cur.Count >= 6) opsraw.Add(cur.ToArray());
          if (depth == 2 && stage == 1 && cur.Count >= 2) pts.Add(new Point2d(cur[0], cur[1]));
          depth--;
        }
        else if (v.Value is Point3d) { var q = (Point3d)v.Value; if (stage == 1) pts.Add(new Point2d(q.X, q.Y)); else cur.AddRange(new[] { q.X, q.Y, q.Z }); }
        else if (v.Value is Point2d) { var q = (Point2d)v.Value; if (stage == 1) pts.Add(q); else cur.AddRange(new[] { q.X, q.Y }); }
        else if (depth == 2) { if (v.Value is double dd) cur.Add(dd); else if (v.Value is int || v.Value is short) cur.Add(Convert.ToDouble(v.Value)); else { double nn; if (double.TryParse(Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out nn)) cur.Add(nn); } }
      }
      // Returns 0 rather than null, so the caller can tell "nothing placed" apart from an error.
      if (pts.Count < 3) { ed.WriteMessage("\nKhông đọc được biên phòng."); return 0; }
      var room = Furnish.MakeRoom(pts, opsraw);
      if (quickplace)
      {
        // A negative result means no wall was found near the frame, and all sides are then treated
        // as walls. A positive result is the count of open segments.
        int open = Furnish.OpenSides(db, room, pts);
        if (open < 0) ed.WriteMessage("\nKhông thấy tường (layer có chữ TUONG / WALL / COT) quanh khung — coi cả 4 cạnh là tường.");
        else if (open > 0) ed.WriteMessage("\nKhung chọn có {0} đoạn cạnh hở (không có tường) — không đặt đồ tựa vào các đoạn này.", open);
      }
      // Items of other room kinds already inside are added as obstacles and left in place. Only a
      // positive count is reported.
      int push = Furnish.Obstacles(db, room, kind, 600); if (push > 0) ed.WriteMessage("\nTrong phòng đã có {0} món của loại phòng khác — giữ nguyên, bố trí tránh ra.", push);
      // A fill ratio under 0.8 warns that the outline may leak into a corridor. For example, 0.65
      // prints as 65%.
      if (room.Rectness < 0.8)
        ed.WriteMessage("\nLưu ý: biên dò được không phải hình chữ nhật (lấp đầy {0:0}%) — nếu phòng thông ra hành lang / phòng khác, chọn lại bằng [Khung 2 diem] (phím K).", room.Rectness * 100);
      var opts = new Furnish.Opts();
      var beds = Furnish.BedList(db);
      // The closure reads opts at call time, so every later change to opts shows up on the next
      // gen(). Any kind not listed, including "", is laid out as a bedroom.
      Func<List<Furnish.Layout>> gen = () => kind == "WC" ? Furnish.Bathroom(db, room, opts) : kind == "BEP" ? Furnish.Kitchen(db, room, opts) : kind == "KHACH" ? Furnish.Living(db, room, opts) : kind == "AN" ? Furnish.Dining(db, room, opts) : Furnish.Bedroom(db, room, opts, beds);
      var ld = DateTime.Now;
      var lays = gen();
      RibbonUi.Log("vnm-furnish " + kind + ": " + pts.Count + " dinh, " + opsraw.Count + " cua, " + room.Ops.Count(x => x.Open) + " ho, " + room.Obst.Count + " vat can, phong " + Math.Round(room.U1 - room.U0) + "x" + Math.Round(room.V1 - room.V0) + ", " + lays.Count + " phuong an, " + (DateTime.Now - ld).TotalSeconds.ToString("0.0") + " s");
      if (quickplace)
      {
        RibbonUi.Log("   ho: " + string.Join("; ", room.Ops.Where(x => x.Open).Select(x => "canh " + x.Side + " " + Math.Round(x.T0) + ".." + Math.Round(x.T1))));
      }
      for (int li = 0; li < lays.Count; li++)
      {
        // Each candidate is audited on its own. A throwing audit is logged and does not stop the
        // loop over the rest.
        RibbonUi.Log("   " + (li + 1) + ". " + lays[li].Desc + " (" + lays[li].Score.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")");
        // kiểm tra từng phương án, ghi kết quả vào log
        try { var audBad = FurnAudit.Check(room, lays[li], kind); RibbonUi.Log("   audit " + (li + 1) + ": " + (audBad.Count == 0 ? "OK" : string.Join(" | ", audBad))); }
        catch (System.Exception ae) { RibbonUi.Log("   audit " + (li + 1) + ": loi kiem tra " + ae.Message); }
      }
      // Returning here happens before FurnLive.Begin, so no panel is left open for an unusable
      // room.
      if (lays.Count == 0) { ed.WriteMessage("\nPhòng quá nhỏ hoặc không có tường trống đủ để bố trí ({0}×{1} mm).", Math.Round(room.U1 - room.U0), Math.Round(room.V1 - room.V0)); return 0; }
      int idx = 0;
      // Only the first "KEYS:" argument is used. The text after the five-character prefix is split
      // on commas.
      var kys = p.Skip(1).Select(x => x.Value as string).Where(x => x != null && x.StartsWith("KEYS:")).Select(x => x.Substring(5).Split(',')).FirstOrDefault();
      // The prompt is used only when nothing runs unattended. The live panel is shown both when
      // prompting and when replaying KEYS, but not for plain AUTO.
      bool ask = !script && !Cmds.ScriptMode() && kys == null;
      bool live = ask || kys != null;
      if (live) FurnLive.Begin(db, kind, room, ask);
      try
      {
      // bigger widens the search by setting Max to 400 for one generation. finally restores the
      // old value even if gen throws.
      Func<List<Furnish.Layout>> bigger = () => { int sm = opts.Max; opts.Max = 400; try { return gen(); } finally { opts.Max = sm; } };
      // reopt handles one keyword. It rewrites the captured lays and idx, which the prompt loop
      // and the KEYS replay then read.
      Action<string> reopt = kw =>
      {
        // Capnhat / SNAP: chỉ cập nhật hiển thị, không đổi phương án
        if (kw == "Capnhat" || kw.StartsWith("SNAP:")) return;
        // Both prefixes are six characters long, so the rest is the item key. LOCKP passes true
        // and LOCKM passes false.
        if (kw.StartsWith("LOCKM:") || kw.StartsWith("LOCKP:")) { if (!FurnLive.LockKey(lays[idx], kw.Substring(6), kw.StartsWith("LOCKP:"))) RibbonUi.Log("   KEYS " + kw + ": khong co mon"); return; }
        if (kw == "UNLOCK") { FurnLive.ClearLocks(); return; }
        if (kw == "Tiep" || kw == "Truoc")
        {
          // After edits on the panel, the alternatives are rebuilt around the layout being viewed.
          // The wider pool is used when items are locked, and candidates are kept only if they
          // still carry the chosen models.
          if (live && FurnLive.Dirty) // đã sửa trên bảng — dựng lại các cách đặt quanh phương án đang xem
          {
            lays = FurnLive.Rebuild(lays[idx], FurnLive.Locks.Count > 0 ? bigger : gen, x => Furnish.LockedKeys(opts).Count == 0 || Furnish.HasLocked(x, opts));
            idx = 0;
            if (lays.Count == 1 && FurnLive.Locks.Count > 0) { ed.WriteMessage("\nKhông còn cách đặt khác giữ đúng các món đã khóa — bỏ bớt khóa trên bảng Nội thất."); return; }
          }
          if (lays.Count == 1 && Furnish.LockedKeys(opts).Count > 0) // mẫu đã chọn — chỉ còn đúng một cách đặt
            ed.WriteMessage("\nMẫu đã chọn chỉ có một cách đặt trong phòng này (đổi mẫu bằng tùy chọn, hoặc chọn lại \"tự chọn\" để xem mẫu khác).");
          // Steps cyclically. With 5 layouts, Tiep from idx 4 gives (4+1)%5 = 0, and Truoc from
          // idx 0 gives (0+4)%5 = 4.
          idx = (idx + (kw == "Tiep" ? 1 : lays.Count - 1)) % lays.Count; return;
        }
        // Cycles -1 (automatic size), 0, 1 … beds.Count-1, then back to -1. With no beds the value
        // stays at -1.
        if (kw == "Giuong") { opts.Bed = opts.Bed + 1 >= beds.Count ? -1 : opts.Bed + 1;
          ed.WriteMessage("\nGiường: {0}.", opts.Bed < 0 ? "tự chọn cỡ theo phòng (" + Furnish.AreaM2(room).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m²)" : "nệm " + Math.Round(Furnish.BedSize(beds[opts.Bed])) + " (" + beds[opts.Bed].Name + ")"); }
        if (kw == "Tuao") { opts.Wardrobe = !opts.Wardrobe; ed.WriteMessage("\nTủ áo: {0}.", opts.Wardrobe ? "có" : "không"); }
        if (kw == "Banhoc") { opts.Desk = !opts.Desk; ed.WriteMessage("\nBàn học: {0}.", opts.Desk ? "có" : "không"); }
        // Both keywords cycle BathMode through 0–3, where 0 means automatic.
        if (kw == "Khutam" || kw == "Bontam") { opts.BathMode = (opts.BathMode + 1) % 4; ed.WriteMessage("\nKhu tắm: {0}.", opts.BathMode == 0 ? "tự chọn theo phòng" : opts.BathMode == 1 ? "sen tắm mở" : opts.BathMode == 2 ? "sen tắm + vách kính / cabin tắm" : "bồn tắm"); }
        if (kw == "Kieu") { opts.Shape = (opts.Shape + 1) % 3; ed.WriteMessage("\nKiểu bếp: {0}.", opts.Shape == 0 ? "tự động (I / L)" : opts.Shape == 1 ? "chữ I" : "chữ L"); }
        if (kw == "Tutren") { opts.Upper = !opts.Upper; ed.WriteMessage("\nTủ bếp trên: {0}.", opts.Upper ? "có" : "không"); }
        // 0 means automatic, and n from 1 to ss.Count picks ss[n-1]. The modulo by Count+1 wraps
        // the value back to 0.
        if (kw == "Sofa") { var ss = Furnish.SofaList(db); opts.Sofa = (opts.Sofa + 1) % (ss.Count + 1); ed.WriteMessage("\nSofa: {0}.", opts.Sofa == 0 ? "tự chọn theo tường" : "mẫu " + opts.Sofa + "/" + ss.Count + " " + ss[opts.Sofa - 1].Name + " dài " + Math.Round(ss[opts.Sofa - 1].W)); }
        if (kw == "Bantra") { var tt = Furnish.LibSpecs(db, "BAN_TRA"); opts.Table = (opts.Table + 1) % (tt.Count + 1); ed.WriteMessage("\nBàn trà: {0}.", opts.Table == 0 ? "tự chọn theo cỡ sofa" : "mẫu " + opts.Table + "/" + tt.Count + " " + tt[opts.Table - 1].Name + " " + Math.Round(tt[opts.Table - 1].W) + "×" + Math.Round(tt[opts.Table - 1].D)); }
        // 0 means automatic and 1 means none. A value k of 2 or more picks gg[k-2], so the cycle
        // length is Count+2.
        if (kw == "Ghedon") { var gg = Furnish.LibSpecs(db, "GHE_DON"); opts.Arm = (opts.Arm + 1) % (gg.Count + 2); ed.WriteMessage("\nGhế đơn: {0}.", opts.Arm == 0 ? "tự động (cùng bộ sofa, nếu đủ chỗ)" : opts.Arm == 1 ? "không" : "mẫu " + (opts.Arm - 1) + "/" + gg.Count + " " + gg[opts.Arm - 2].Name); }
        if (kw == "Tv") { opts.Tv = !opts.Tv; ed.WriteMessage("\nKệ TV: {0}.", opts.Tv ? "có" : "không"); }
        // Seat count steps 0 → 4 → 6 → 8 → 0.
        if (kw == "Ghe") { opts.Seats = opts.Seats == 0 ? 4 : opts.Seats >= 8 ? 0 : opts.Seats + 2; ed.WriteMessage("\nBàn ăn: {0}.", opts.Seats == 0 ? "tự chọn số chỗ theo phòng" : opts.Seats + " chỗ"); }
        // Reached by every option keyword and by any unrecognised keyword, which regenerates with
        // opts unchanged. A chosen model widens the search to 24, and none resets it to 0.
        opts.Max = Furnish.LockedKeys(opts).Count > 0 ? 24 : 0; // có mẫu khóa — dò rộng hơn
        var newLays = gen();
        if (opts.Max > 0 && newLays.Count > 0) // có mẫu khóa → chỉ giữ các cách đặt đúng mẫu đó
        {
          // Layouts are first narrowed to those containing the chosen models, then to those
          // sharing the first match's model signature, so only positions vary. If nothing matches,
          // all layouts are kept.
          var got = newLays.Where(x => Furnish.HasLocked(x, opts)).ToList();
          if (got.Count == 0) ed.WriteMessage("\nKhông đặt được đúng mẫu đã chọn trong phòng này — hiện các phương án gần nhất.");
          else { var ms = Furnish.ModelSig(got[0], opts); newLays = got.Where(x => Furnish.ModelSig(x, opts) == ms).ToList(); }
        }
        if (live && FurnLive.Locks.Count > 0) // giữ các món đã khóa trên bảng
        {
          // Panel locks win over the new options. The best-scoring candidate that keeps every lock
          // becomes the base of the rebuild, and newLays is discarded.
          var pool = bigger().Where(x => Furnish.LockedKeys(opts).Count == 0 || Furnish.HasLocked(x, opts)).ToList();
          var match = pool.Where(FurnLive.Match).OrderByDescending(x => x.Score).FirstOrDefault();
          if (match != null) { lays = FurnLive.Rebuild(match, () => pool, x => Furnish.LockedKeys(opts).Count == 0 || Furnish.HasLocked(x, opts)); idx = 0; return; }
          // If no candidate keeps the locks, they are dropped and the code falls through to the
          // freshly generated layouts.
          FurnLive.ClearLocks(); FurnLive.Dirty = false; // không cách nào giữ đủ khóa — bỏ khóa, giữ mẫu mới
          ed.WriteMessage("\nĐã bỏ các khóa trên bảng Nội thất (tùy chọn mới không còn phương án giữ đúng các món đã khóa).");
        }
        // An empty result leaves both lays and idx as they were.
        if (newLays.Count == 0) { ed.WriteMessage("\nKhông có phương án với tùy chọn này - giữ phương án cũ."); return; }
        lays = newLays; idx = 0;
      };
      // Replays each key as if pressed, refreshing the panel and logging after each one. It then
      // commits whatever layout is current and returns the count placed.
      if (kys != null)
      {
        foreach (var key in kys.Select(x => x.Trim()).Where(x => x != ""))
        {
          reopt(key);
          FurnLive.Show(lays[idx], idx, lays.Count, OptLabels(db, kind, opts, beds));
          RibbonUi.Log("   KEYS " + key + " -> " + (idx + 1) + "/" + lays.Count + ": " + lays[idx].Desc + " | mau: " + (Furnish.ModelSig(lays[idx], opts) ?? "-") + " | cho: " + FurnLive.PosSig(lays[idx]));
          // A SNAP key runs after the panel update, so the captured view shows that key's state.
          if (key.StartsWith("SNAP:")) FurnView.Snap(key.Substring(5));
        }
        return Furnish.Commit(db, room, lays[idx], pts, kind);
      }
      // The first "PA" argument sets the preset. A non-number after "PA" counts as 1, and no such
      // argument gives 0.
      int pre = p.Skip(1).Select(x => x.Value as string).Where(x => x != null && x.StartsWith("PA")).Select(x => { int n; return int.TryParse(x.Substring(2), out n) ? n : 1; }).FirstOrDefault();
      // The preset is clamped to the list. For example, pre 0 becomes 1 and picks index 0, and pre
      // 7 with 3 layouts picks index 2.
      if (script || Cmds.ScriptMode()) return Furnish.Commit(db, room, lays[Math.Max(0, Math.Min(lays.Count, Math.Max(pre, 1)) - 1)], pts, kind);
      for (;;)
      {
        // Ghosts are built fresh for each pass and removed in finally right after the prompt, so a
        // cancel or an exception never leaves them drawn.
        var sel = lays[idx]; var ghosts = Preview(db, room, sel);
        string res;
        try
        {
          FurnLive.Show(sel, idx, lays.Count, OptLabels(db, kind, opts, beds));
          string kinds = kind == "WC" ? " Khutam" : kind == "BEP" ? " Kieu Tutren" : kind == "KHACH" ? " Sofa Bantra Ghedon Tv" : kind == "AN" ? " Ghe" : " Giuong Tuao Banhoc";
          string lbl = FurnLive.Locks.Count > 0 ? "Cách đặt " + (idx + 1) + "/" + lays.Count + " (giữ món đã khóa trên bảng)" : Furnish.LockedKeys(opts).Count > 0 ? "Vị trí " + (idx + 1) + "/" + lays.Count + " (giữ mẫu đã chọn)" : "Phương án " + (idx + 1) + "/" + lays.Count;
          // With AllowNone, Enter returns None, which maps to Chon. Esc maps to Huy.
          var pko = new PromptKeywordOptions("\n" + lbl + ": " + sel.Desc + " [Tiep/Truoc/Chon" + kinds.Replace(' ', '/') + "/Huy] <Chon>: ", "Tiep Truoc Chon" + kinds + " Huy"); pko.AllowNone = true; // Enter = Chọn (phương án mặc định)
          // A hidden keyword lets the panel trigger a redraw. reopt returns immediately for it, so
          // the loop simply shows the current layout again.
          pko.Keywords.Add("Capnhat", "Capnhat", "Capnhat", false, true); // ẩn — hộp thoại gửi lệnh đổi kèm theo
          PromptResult r = ed.GetKeywords(pko);
          res = r.Status == PromptStatus.Cancel ? "Huy" : r.Status == PromptStatus.None ? "Chon" : r.StringResult;
        }
        finally { Clear(ghosts); }
        RibbonUi.Log("   hoi -> " + res + (live ? " | " + FurnLive.PosSig(sel) : ""));
        if (res == "Huy") { ed.WriteMessage("\nĐã bỏ qua phòng này."); return 0; }
        if (res == "Chon") { int n = Furnish.Commit(db, room, sel, pts, kind); ed.WriteMessage("\nĐã đặt {0} món ({1}).", n, sel.Desc); return n; }
        // Every other keyword changes options or position, and the loop then previews the result.
        reopt(res);
      }
      }
      finally { if (live) FurnLive.End(); }
      }
      catch (System.Exception ex) { ed.WriteMessage("\nLỗi bố trí nội thất: " + ex.Message); RibbonUi.Log("vnm-furnish: " + ex); return null; }
    }

    /// <summary>(vnm-furnish-clean) — xóa các block không dùng trong bản vẽ</summary>
    [LispFunction("vnm-furnish-clean")]
    public object LispClean(ResultBuffer args)
    {
      if (!Lic.LispOk("vnm-furnish-clean")) return null;  // kh\u00f4ng d\u1ecdn block khi ch\u01b0a k\u00edch ho\u1ea1t
      var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
      try
      {
        // Returns the count removed and logs it only when positive. Any exception gives null.
        int n = Furnish.Clean(doc.Database);
        if (n > 0) RibbonUi.Log("vnm-furnish-clean: xoa " + n + " block khong dung");
        return n;
      }
      catch (System.Exception ex) { RibbonUi.Log("vnm-furnish-clean: " + ex); return null; }
    }

    /// <summary>Option button labels for the current kind</summary>
    static List<Tuple<string, string>> OptLabels(Database db, string kind, Furnish.Opts o, List<Furnish.Spec> beds)
    {
      // Builds one (keyword, label) pair per option button, following the same option encodings
      // that reopt uses.
      var l = new List<Tuple<string, string>>(); Action<string, string> add = (k, t) => l.Add(Tuple.Create(k, t));
      if (kind == "WC") add("Khutam", "Khu tắm: " + (o.BathMode == 0 ? "tự chọn" : o.BathMode == 1 ? "sen mở" : o.BathMode == 2 ? "vách kính" : "bồn tắm"));
      else if (kind == "BEP") { add("Kieu", "Bếp: " + (o.Shape == 0 ? "tự động" : o.Shape == 1 ? "chữ I" : "chữ L")); add("Tutren", "Tủ trên: " + (o.Upper ? "có" : "không")); }
      else if (kind == "KHACH") { add("Sofa", o.Sofa == 0 ? "Sofa: tự chọn" : "Sofa: mẫu " + o.Sofa); add("Bantra", o.Table == 0 ? "Bàn trà: tự chọn" : "Bàn trà: mẫu " + o.Table); add("Ghedon", o.Arm == 0 ? "Ghế đơn: tự động" : o.Arm == 1 ? "Ghế đơn: không" : "Ghế đơn: mẫu " + (o.Arm - 1)); add("Tv", "Kệ TV: " + (o.Tv ? "có" : "không")); }
      else if (kind == "AN") add("Ghe", o.Seats == 0 ? "Bàn ăn: tự chọn" : "Bàn ăn: " + o.Seats + " chỗ");
      else { add("Giuong", o.Bed < 0 || o.Bed >= beds.Count ? "Giường: tự chọn" : "Giường: " + Math.Round(Furnish.BedSize(beds[o.Bed]))); add("Tuao", "Tủ áo: " + (o.Wardrobe ? "có" : "không")); add("Banhoc", "Bàn học: " + (o.Desk ? "có" : "không")); }
      return l;
    }

    /// <summary>Bóng đặt thử (transient) của một phương án, mỗi món tô màu theo FurnLive.ColorOf.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static List<Entity> Preview(Database db, Furnish.Room r, Furnish.Layout l)
    {
      // Builds one transient per piece so each item can carry its own colour. The returned
      // entities must be handed to Clear.
      var tm = TransientManager.CurrentTransientManager; var cs = new IntegerCollection(); var es = new List<Entity>();
      foreach (var it in l.Items)
      {
        try
        {
          Furnish.Ensure(db, it.S);
          // An item is skipped when its spec has no geometry and no usable block record.
          if (it.S.Geo == null && (it.S.Btr.IsNull || it.S.Btr.IsErased || !it.S.Btr.IsValid)) continue;
          var b = Furnish.Ref(r, it);
          if (it.S.Geo != null)
          {
            // When the spec carries geometry, the block reference serves only for its transform
            // and is disposed. Each geometry entity is cloned and placed with that transform.
            var m = b.BlockTransform; b.Dispose();
            foreach (var eAny in it.S.Geo)
            {
              var e = eAny.Clone() as Entity; if (e == null) continue;
              // If the transform or colour fails, the clone is disposed and skipped so no
              // half-built entity is shown.
              try { e.TransformBy(m); e.ColorIndex = FurnLive.ColorOf(it); } catch { e.Dispose(); continue; }
              es.Add(e); tm.AddTransient(e, TransientDrawingMode.DirectShortTerm, 128, cs);
            }
          }
          else
          {
            // Without geometry, the block reference itself is coloured and drawn.
            b.ColorIndex = FurnLive.ColorOf(it);
            es.Add(b); tm.AddTransient(b, TransientDrawingMode.DirectShortTerm, 128, cs);
          }
        }
        catch (System.Exception ex) { RibbonUi.Log("vnm-furnish preview " + (it.S != null ? it.S.Name : "?") + ": " + ex.Message); }
      }
      return es;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Clear(List<Entity> es)
    {
      var tm = TransientManager.CurrentTransientManager; var cs = new IntegerCollection();
      // Erase errors are ignored, but every entity is still disposed.
      foreach (var e in es) { try { tm.EraseTransient(e, cs); } catch { } e.Dispose(); }
    }

    /// <summary>Thư mục tra cứu nội thất</summary>
    [CommandMethod("DMNT")]
    public void Dmnt()
    {
      var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
      // Load runs before PathOf is read.
      FurnCat.Load();
      ed.WriteMessage("\nDanh mục nội thất: {0}", FurnCat.PathOf);
      // Script mode only prints the path and does not open an editor.
      if (Cmds.ScriptMode()) return;
      // Opening the catalog in Notepad is optional, and a launch failure is ignored.
      try { System.Diagnostics.Process.Start("notepad.exe", "\"" + FurnCat.PathOf + "\""); } catch { }
    }
  }
}
