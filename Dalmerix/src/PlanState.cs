namespace TorvoLia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// MBTD — trạng thái dùng chung giữa ruy băng và bảng chi tiết:
    /// tuỳ chọn, các phương án đã sinh và phương án đang sửa tay.
    /// </summary>
    internal static class PlanState
    {
        internal const string Mem = "mbtd_opt";
        internal static PgOpt Opt;
        internal static int Index;
        internal static string Why;
        internal static bool Busy;
        internal static bool HasLot;
        internal static double Ox, Oy;
        internal static List<double[]> LotPoly;
        internal static int OptGen;

        /// <summary>Phương án có ô thang/WC ra ngoài khu đất xếp sau.</summary>
        internal static List<PgPlan> LotSort(List<PgPlan> ps)
        {
            // Null gives an empty list. With no lot or fewer than two plans, the order is left
            // unchanged.
            if (ps == null || LotPoly == null || ps.Count < 2) return ps ?? new List<PgPlan>();
            // Counts stair and WC cells with any of their four corners outside the lot polygon,
            // using tolerance 50 in PlanLot.Inside.
            Func<PgPlan, int> bad = pl => pl.Floors.Sum(f => f.Cells.Count(c =>
                ((c.Kind == "THANG" || c.Kind == "TM") && (!PlanLot.Inside(LotPoly, c.X0, c.Y0, 50)
                || !PlanLot.Inside(LotPoly, c.X1, c.Y0, 50) || !PlanLot.Inside(LotPoly, c.X1, c.Y1, 50)
                || !PlanLot.Inside(LotPoly, c.X0, c.Y1, 50)))
                || ((c.Kind == "WC" || c.Kind == "WCR") && (!PlanLot.Inside(LotPoly, c.X0, c.Y0, 50)
                || !PlanLot.Inside(LotPoly, c.X1, c.Y0, 50) || !PlanLot.Inside(LotPoly, c.X1, c.Y1, 50)
                || !PlanLot.Inside(LotPoly, c.X0, c.Y1, 50)))));
            var ok = ps.Where(pl => bad(pl) == 0).ToList();
            // If every plan has a cell outside the lot, the original order is kept.
            if (ok.Count <= 0) return ps;
            // Both groups keep their generated order; the only change is that offending plans move
            // to the end.
            return ok.Concat(ps.Where(pl => bad(pl) > 0)).ToList();
        }
        internal static string LotInfo = "";
        internal static double Ux = 1, Uy = 0;
        internal static event Action Changed;

        /// <summary>Sửa phương án tay: phương án nào sinh ra nó và chữ ký tại lúc vào sửa.</summary>
        internal static bool Editing;
        internal static PgFree Edit;
        internal static PgPlan EditPlan;
        internal static string EditSig;

        /// <summary>Chữ ký tuỳ chọn, để biết bản sửa tay còn khớp hay không.</summary>
        internal static string Sig(PgOpt o)
        {
            // Uses the invariant culture so the same options give the same string on any locale.
            // Example: W=5, D=20, Front=1, Rear=0, To=0.2, Ti=0.1, H1=3.6, Hn=3.3, 3 levels, last
            // with Tum, stair only gives "5|20|1|0|0.2|0.1|3.6|3.3|3TS".
            return o == null ? "" :
                string.Join("|", new double[] { o.W, o.D, o.Front, o.Rear, o.To, o.Ti, o.H1, o.Hn,
                    o.Levels.Count }.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                + (o.Levels.Count > 0 && o.Levels.Last().Tum ? "T" : "") + (o.Lift ? "L" : "") + (o.Stair ? "S" : "");
        }

        internal static event Action EditReset;  // sửa tay không khớp thước → xóa lớp kẻ cũ
        internal static event Action EditRefresh; // sửa tay vẫn khớp, chỉ tầng/khung gắn theo đã dời

        /// <summary>Tuỳ chọn chụp lúc vào sửa tay.</summary>
        internal static PgOpt EditOpt0;
        /// <summary>
        /// Matching this signature means only thicknesses or storey heights changed, so the hand
        /// edit can be refitted instead of discarded.
        /// </summary>
        static string Sig0(PgOpt o)
        {
            // Không gồm To/Ti/H1/Hn.
            return o == null ? "" :
                string.Join("|", new double[] { o.W, o.D, o.Front, o.Rear, o.Levels.Count }
                .Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                + (o.Levels.Count > 0 && o.Levels.Last().Tum ? "T" : "") + (o.Lift ? "L" : "") + (o.Stair ? "S" : "");
        }

        static void CheckEdit()
        {
            // Nothing to do with no hand edit, or when options still match the signature taken at
            // edit time.
            if (Edit == null || EditSig == Sig(Opt)) return;
            if (EditOpt0 != null && Sig0(EditOpt0) == Sig0(Opt))
            {
                var O = Edit.O;
                // Only the values that changed since the snapshot are copied, so other hand-set
                // values in the edit stay.
                if (Opt.To != EditOpt0.To) O.To = Opt.To;
                if (Opt.Ti != EditOpt0.Ti) O.Ti = Opt.Ti;
                if (Opt.H1 != EditOpt0.H1) O.H1 = Opt.H1;
                if (Opt.Hn != EditOpt0.Hn) O.Hn = Opt.Hn;
                // If the refit fails, the error is logged and EditPlan keeps its previous value.
                try { PlanGen.FreeRefit(Edit); EditPlan = PlanGen.FreeBuild(Edit); } catch (Exception ex) { RibbonUi.Log("MBTD edit refit: " + ex.Message); }
                // Signature and snapshot are re-taken so the next check compares against the
                // options just applied.
                EditSig = Sig(Opt);
                EditOpt0 = Opt.Clone();
                if (EditRefresh != null) { try { EditRefresh(); } catch { } }
                return;
            }
            // Plan size, setbacks, level count or flags changed, so the hand edit no longer fits
            // and is dropped.
            Edit = null;
            EditPlan = null;
            if (EditReset != null) { try { EditReset(); } catch { } }
        }


        /// <summary>Phương án đang hiển thị — sửa tay thì là bản sửa.</summary>
        internal static PgPlan Current { get { return Editing ? EditPlan : Proposal; } }

        /// <summary>Phương án đang chọn trong danh sách.</summary>
        internal static PgPlan Proposal { get { return Plans.Count > 0 && Index >= 0 && Index < Plans.Count ? Plans[Index] : null; } }

        internal static List<PgPlan> Plans = new List<PgPlan>();
        internal static void Load()
        {
            if (Opt != null) return;
            // Runs once; stored options that are missing or fail to parse fall back to the
            // three-level default.
            Opt = PgOpt.Parse(UiMem.Get(Mem), PgOpt.Typical(3, true));
        }
        internal static void Save()
        {
            try
            {
                UiMem.Set(Mem, Opt.Save());
            }
            catch { }
        }

        internal static bool Flag(string key)
        {
            string v = UiMem.Get("mbtd_" + key);
            // A stored value other than "1" or "0" counts as off for dim and cut, and as on for
            // every other key.
            return key == "dim" || key == "cut" ? v == "1" : v != "0";
        }

        internal static event Action FlagChanged;

        /// <summary>Công tắc bật/tắt lưu trong UiMem; dim và cut mặc định tắt, còn lại mặc định bật.</summary>
        internal static void SetFlag(string key, bool on)
        {
            bool was = Flag(key);
            UiMem.Set("mbtd_" + key, on ? "1" : "0");
            // Listeners are told only on an actual change, and their exceptions are swallowed.
            if (was != on && FlagChanged != null) { try { FlagChanged(); } catch { } }
        }

        internal static int CutN
        {
            // Clamped to 1..4, default 2. Stored 7 reads as 4 and 0 reads as 1. Unlike ElevN, 3 is
            // allowed.
            get { int v; return int.TryParse(UiMem.Get("mbtd_cutn"), out v) ? Math.Max(1, Math.Min(4, v)) : 2; }
            set { UiMem.Set("mbtd_cutn", Math.Max(1, Math.Min(4, value)).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        }
        /// <summary>Chỉ nhận 1, 2 hoặc 4.</summary>
        internal static int ElevN
        {
            get { int v; return int.TryParse(UiMem.Get("mbtd_elevn"), out v) && (v == 2 || v == 4) ? v : 1; }
            set { UiMem.Set("mbtd_elevn", (value == 2 || value == 4 ? value : 1).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        }

        /// <summary>Cắt theo khai báo của người (PlanGen.CutsParse/CutsSave); mặc định tự chia.</summary>
        internal static bool CutCustom { get { return UiMem.Get("mbtd_cutmode") == "1"; } set { UiMem.Set("mbtd_cutmode", value ? "1" : "0"); } }
        internal static List<PgCut> CutList
        {
            get { return PlanGen.CutsParse(UiMem.Get("mbtd_cutlist")); }
            set { UiMem.Set("mbtd_cutlist", PlanGen.CutsSave(value ?? new List<PgCut>())); }
        }
        /// <summary>Vết cắt áp cho phương án: của chính phương án nếu có, không thì theo khai báo
        /// hoặc tự chia theo CutN; tắt cờ cut thì rỗng.</summary>
        internal static List<PgCut> CutsFor(PgPlan p)
        {
            if (p == null) return new List<PgCut>();
            // The plan's own cuts are cloned so the nudging below never changes the plan.
            List<PgCut> cs = !Flag("cut") ? new List<PgCut>() :
                p.Cuts != null && p.Cuts.Count > 0 ? p.Cuts.Select(c => c.Clone()).ToList() :
                CutCustom ? CutList : PlanGen.AutoCuts(p, CutN);
            foreach (PgCut c in cs)
            {
                // The position is clamped to [0, W] for cuts along Y and [0, D] otherwise, then
                // nudged. With W=5, a position of 7 becomes 5.
                c.Pos = PlanGen.CutNudge(p, c.AlongY, Math.Max(0, Math.Min(c.AlongY ? p.W : p.D, c.Pos)));
            }
            return cs;
        }

        internal static void Fire() { if (Changed != null) { try { Changed(); } catch (Exception ex) { RibbonUi.Log("MBTD changed: " + ex.Message); } } }

        static int gen;

        internal static void RegenerateNow()
        {
            Load(); Save();
            // Bumping gen makes any background run still in progress drop its result.
            gen++; CheckEdit();
            try
            {
                Plans = LotSort(PlanGen.Generate(Opt.Clone()));
                Why = Plans.Count == 0 ? PlanGen.LastWhy : null;
            }
            catch (Exception ex) { Plans = new List<PgPlan>(); Why = "Lỗi khi tính: " + ex.Message; RibbonUi.Log("MBTD generate: " + ex); }
            // Selection returns to the first plan after each run.
            Index = 0; Busy = false; Fire();
        }

        internal static void Regenerate(Control ui)
        {
            Load();
            Save();
            CheckEdit();
            // The clone keeps edits to Opt made during the background run from affecting it.
            var o = Opt.Clone(); // chốt bằng giá trị
            int my = ++gen; // việc cũ về sau phải tự bỏ, không được đè kết quả mới
            Busy = true; Fire();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                List<PgPlan> r = null;
                string why = null;
                try
                {
                    r = PlanGen.Generate(o);
                    why = PlanGen.LastWhy;
                }
                catch (Exception ex) { why = "Lỗi khi tính: " + ex.Message; RibbonUi.Log("MBTD generate: " + ex); }

                Action done = () =>
                {
                    // A newer Regenerate or RegenerateNow has started; this result is stale.
                    if (my != gen) return;
                    // Lot sorting runs at completion, using the lot polygon current at that
                    // moment.
                    Plans = LotSort(r ?? new List<PgPlan>());
                    Index = 0;
                    Why = Plans.Count == 0 ? (why ?? "Không có phương án.") : null;
                    Busy = false;
                    Fire();
                };
                try
                {
                    // Results go back on the control's thread. Without a handle, or if BeginInvoke
                    // throws, they are applied on the worker thread.
                    if (ui != null && ui.IsHandleCreated) ui.BeginInvoke(done); else done();
                }
                catch
                {
                    done();
                }
            });
        }

        internal static void Step(int d)
        {
            if (Plans.Count == 0) return;
            // Wraps around at both ends. Count 3, Index 0, d −1 gives 2. Correct while |d| is no
            // larger than Count.
            Index = (Index + d + Plans.Count) % Plans.Count;
            Fire();
        }
    }
}
