/*
 * Edits the shared house-plan options held in PlanState and shows a live preview of the generated
 * plan, with options for what gets drawn. LoadOpt copies PlanState.Opt onto the controls while the
 * loading flag is set, so their change handlers do not write back. User edits go through Changed,
 * HouseChanged, RoofChanged, SaveDraw and the section-cut handlers. These write into PlanState,
 * save, and then either fire PlanState at once or restart a 400 ms timer whose tick calls
 * PlanState.Regenerate. PlanState's Changed and FlagChanged events come back through OnPlans and
 * OnFlags, which move to the UI thread, resync the controls and refresh the notes and preview.
 * Controls are split into an auto-layout group and a drag-and-drop group, and Mode shows one of
 * them based on PlanState.Editing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Cửa sổ thiết kế: thông số từng tầng + xem trước mặt bằng sinh trực tiếp (phương án nháp).</summary>
    internal class PlanPane : PaneBase
    {
        // ====== widget ======
        readonly TextBox tW = Box(), tD = Box(), tFront = Box(), tRear = Box(), tH1 = Box(), tHn = Box();
        /// <summary>
        /// Bedroom and WC counts apply only to the level selected by sel; tTo and tTi hold wall
        /// thicknesses in millimetres, while the lot boxes above hold metres.
        /// </summary>
        readonly TextBox tBeds = Box(), tWcs = Box(), tTo = Box(), tTi = Box();
        /// <summary>
        /// Side setback in metres; LoadOpt enables it only when the house type index is 1.
        /// </summary>
        readonly TextBox tSide = Box();
        /// <summary>
        /// The selected index is clamped to 0..1 when loaded; HouseChanged reacts to it.
        /// </summary>
        readonly ComboBox cHouse = Combo(new[] { "Nhà phố (nhà ống)", "Biệt thự (khối nhô, sảnh cột, thang giữa nhà)" });
        /// <summary>
        /// Index + 1 is the number of floors not counting the roof level, so index 2 means three
        /// floors.
        /// </summary>
        readonly ComboBox cFloors = Combo(new[] { "1", "2", "3", "4", "5", "6", "7" });
        /// <summary>
        /// These indexes are stored unchanged as Opt.Well, Opt.StairKind and the ground level's
        /// Park value.
        /// </summary>
        readonly ComboBox cWell = Combo(new[] { "Tự chọn", "Có", "Không" }), cSk = Combo(new[] { "Tự chọn", "Chữ U (có / không bậc quạt)", "Thẳng dọc tường", "Chữ U quay ngang nhà" }), cPark = Combo(new[] { "Không", "Xe máy", "Gara ô tô" });
        /// <summary>
        /// kTum, kStair, kLift, kParty and kFeng are whole-house options; the other boxes here
        /// describe the selected level only.
        /// </summary>
        readonly CheckBox kTum = Chk("Có tum / áp mái"), kStair = Chk("Thang bộ"), kLift = Chk("Thang máy"),
                          kParty = Chk("Hai bên sát nhà bên"), kFeng = Chk("Phong thủy cơ bản"),
                          kLiving = Chk("Phòng khách"), kKitchen = Chk("Bếp + ăn"), kKitSep = Chk("Bếp riêng"),
                          kWorship = Chk("Phòng thờ"), kFamily = Chk("Sinh hoạt chung"), kBalcony = Chk("Ban công"),
                          kLaundry = Chk("Giặt phơi"), kStore = Chk("Kho"), kTerrace = Chk("Sân thượng"),
                          kGarden = Chk("Non bộ / tiểu cảnh"), kEnsuite = Chk("Phòng ngủ khép kín (WC riêng)");
        /// <summary>
        /// Drawing options: changing them only stores flags through SaveDraw and never restarts the
        /// regeneration timer.
        /// </summary>
        readonly CheckBox kFurn = Chk("Bố trí nội thất"), kLabel = Chk("Ghi tên + diện tích phòng"),
                          kDim = Chk("DIM mặt bằng"), kAxes = Chk("Lưới trục, cột"),
                          kSteps = Chk("Tam cấp trước cửa chính"), kSets = Chk("Bộ mặt bằng hồ sơ");
        /// <summary>
        /// cCut index 0 turns cuts off, 1 uses automatic cuts and 2 uses the user's own list; cCutN
        /// index + 1 becomes PlanState.CutN (1..4); cElev index maps to ElevN 1, 2 or 4.
        /// </summary>
        readonly ComboBox cCut = Combo(new[] { "Không vẽ", "Tự đặt", "Tự chọn vị trí" }),
                          cCutN = Combo(new[] { "1", "2", "3", "4" }), cElev = Combo(new[] { "Không vẽ", "Mặt tiền", "Mặt tiền + mặt sau", "Cả 4 mặt" });
        /// <summary>
        /// The index is stored as Opt.Roof; index 0 (flat) disables the structure, pitch and gable
        /// controls in RoofUi.
        /// </summary>
        readonly ComboBox cRoof = Combo(new[] { "Mái bằng", "Mái Nhật (dốc thoải, đua rộng)", "Mái Thái (dốc 30–45°)", "Mansard (tân cổ điển)" });
        readonly ComboBox cRoofSt = Combo(new[] { "BTCT dán ngói", "Kèo thép lợp ngói" });
        readonly CheckBox kGable = Chk("2 mái đầu hồi");
        readonly ComboBox cStyle = Combo(new[] { "Hiện đại", "Tân cổ điển (phào chỉ, viền cửa, cột ốp, lan can con tiện)" });
        /// <summary>
        /// Pitch in degrees; RoofChanged keeps only values from 5 to 75 and stores 0 for anything
        /// else.
        /// </summary>
        readonly TextBox tPitch = Box();
        /// <summary>
        /// Holds one editor row per custom cut; CutUi clears and rebuilds it.
        /// </summary>
        readonly FlowLayoutPanel cutRows = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 1, 0, 1), BackColor = DtPalette.Bg };
        readonly Label cutNote = new Label();
        /// <summary>
        /// Assigned in the constructor after the fields exist; CutUi checks them for null before
        /// toggling their visibility.
        /// </summary>
        Control cutNRow, cutBtns;
        readonly Label lot = new Label(), info = new Label(), summary = new Label();
        /// <summary>
        /// Level selector buttons; Floors rebuilds them whenever the number of levels changes.
        /// </summary>
        readonly FlowLayoutPanel floors = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 2, 0, 2) };
        readonly MbPreview pv = new MbPreview();
        readonly RadioButton rAuto = Rb("Máy đề xuất"), rUser = Rb("Tự bố trí (kéo thả mô-đun)");
        /// <summary>
        /// Debounce: each edit restarts this timer, so a burst of typing causes only one
        /// Regenerate, 400 ms after the last change.
        /// </summary>
        readonly Timer tmr = new Timer { Interval = 400 };               // ngừng gõ một lúc mới tính lại
        /// <summary>
        /// sel indexes Opt.Levels for the level being edited; optGen remembers PlanState.OptGen so
        /// OnPlans can tell when the options were replaced elsewhere.
        /// </summary>
        int sel, optGen = PlanState.OptGen;
        /// <summary>
        /// Set while the code itself is writing to controls, so change handlers return early
        /// instead of writing back into PlanState.
        /// </summary>
        bool loading;
        /// <summary>
        /// Filled by Only with the controls that belong to each layout mode; Mode toggles their
        /// visibility.
        /// </summary>
        readonly List<Control> autoOnly = new List<Control>(), userOnly = new List<Control>();
        /// <summary>
        /// Starts as null, so the first Mode call always applies visibility.
        /// </summary>
        bool? shown;                                                     // chế độ đang hiển thị (để không dựng lại mỗi lần)
        /// <summary>
        /// FrameCuts result at the last CutUi; OnPlans compares it to rebuild the cut controls only
        /// when it flips.
        /// </summary>
        bool lastFrame;

        static TextBox Box()
        {
            return new TextBox { BackColor = DtPalette.InBg, ForeColor = DtPalette.Fg, BorderStyle = BorderStyle.FixedSingle };
        }
        static ComboBox Combo(string[] items)
        {
            // Drop-down list style stops free text, so SelectedIndex is always a valid item.
            var c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = DtPalette.InBg, ForeColor = DtPalette.Fg
            };
            c.Items.AddRange(items);
            // Preselects the first item so every combo has a valid index before options are
            // loaded.
            c.SelectedIndex = 0;
            return c;
        }
        static RadioButton Rb(string t)
        {
            return new RadioButton { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = DtPalette.Fg, BackColor = DtPalette.Bg, Margin = new Padding(2, 2, 10, 2) };
        }
        static CheckBox Chk(string t)
        {
            return new CheckBox { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = DtPalette.Fg, BackColor = DtPalette.Bg, Margin = new Padding(2, 2, 8, 2) };
        }

        public PlanPane()
        {
            var col = ArchRibbon.ColorOf("Thiết kế");
            // Lets the preview push a parameter back into a text box by key. It returns a message
            // when the key is unknown or the box is disabled, and null on success. Setting Text
            // raises TextChanged, so the value goes through Changed and the debounce timer like a
            // typed edit.
            MbPreview.ApplyHook = (pp, vv) => {
                var tb = pp.Key == "w" ? tW : pp.Key == "d" ? tD : pp.Key == "front" ? tFront : pp.Key == "rear" ? tRear : pp.Key == "side" ? tSide : pp.Key == "h1" ? tH1 : pp.Key == "hn" ? tHn : null;
                if (tb == null) return "Không thấy ô thông số này trên bảng Thiết kế.";
                if (!tb.Enabled) return "Ô này đang khóa (vd. lùi hai bên chỉ dùng cho biệt thự).";
                // Metre values keep up to three decimals (6.5 gives "6.5") and millimetre values
                // are whole (3300 gives "3300"), with '.' as separator so Mm can read them back.
                tb.Text = vv.ToString(pp.Unit == "m" ? "0.###" : "0", CultureInfo.InvariantCulture);
                return null;
            };

            Add(Banner("Thiết kế"));
            // ---- khu đất ----
            Section("1. KHU ĐẤT");
            Buttons(new[]
            {
                B("Chọn khung lô đất", "MBTDLO", col, "□", delegate { DtPalette.Run("MBTDLO"); })
            }, 1);
            Note(lot);
            Add(Row("Rộng mặt tiền (m)", tW));
            Add(Row("Chiều sâu lô (m)", tD));
            Add(Row("Lùi trước - sân (m)", tFront));
            Add(Row("Lùi sau - sân sau (m)", tRear));
            Add(Row("Loại nhà", cHouse));
            Add(Row("Lùi hai bên - biệt thự (m)", tSide));
            Tip.SetToolTip(cHouse, "Biệt thự: phần xây giữa lô (lùi trước / sau / hai bên), khối nhô phía trước một bên (mái trán tam giác), sảnh cột tròn + tam cấp bên cạnh, ban công các tầng trên sảnh, thang chữ U giữa nhà (vế theo bề ngang), phòng trước / sau mở ra sảnh giữa. Chọn biệt thự: chương trình mặc định biệt thự, mái Thái, mặt đứng tân cổ điển (sửa lại được).");
            // ---- công trình ----
            Section("2. CÔNG TRÌNH");
            Add(Row("Số tầng (không kể tum)", cFloors));
            Add(Flow(kTum));
            Add(Row("Cao tầng 1 (mm)", tH1));
            Add(Row("Cao tầng lầu (mm)", tHn));
            Add(Row("Tường bao / sát nhà bên (mm)", tTo));
            Add(Row("Tường ngăn (mm)", tTi));
            Add(Row("Mái tầng trên cùng", cRoof));
            Add(Row("Kết cấu mái", cRoofSt));
            Add(Row("Độ dốc mái (°, trống = theo kiểu)", tPitch));
            Add(Flow(kGable));
            Add(Row("Phong cách mặt đứng", cStyle));
            Tip.SetToolTip(cStyle, "Tân cổ điển: mặt đứng tự vẽ phào tầng, phào đỉnh, viền cửa + đá khóa + mũ cửa, bậu cửa sổ, cột ốp hai đầu mặt nhà, lan can con tiện (ban công, sân thượng). Đi kèm mái Mansard / mái Thái cho nhà phố tân cổ điển.");
            Tip.SetToolTip(cRoof, "Mái dốc trên tầng trên cùng (tum hoặc tầng lầu cuối): mái Nhật 22° đua 900, mái Thái 35° đua 600, Mansard hai độ dốc 70° / 25°. Vẽ vào bản vẽ → MẶT BẰNG MÁI cạnh các tầng; mặt cắt / mặt đứng vẽ mái thay mái bằng + tường chắn mái. Sửa mái sau: lệnh MAI.");
            Section("3. BỐ TRÍ MẶT BẰNG");
            Add(Flow(rAuto, rUser));
            // Set before any CheckedChanged handler is attached, so this initial sync never opens
            // or closes the editor.
            rAuto.Checked = !PlanState.Editing;
            rUser.Checked = PlanState.Editing;
            rAuto.CheckedChanged += delegate
            {
                // The loading check stops the editor from closing when the radio is changed by
                // code (ToAuto, OnPlans), which closes it itself or only mirrors state.
                if (rAuto.Checked && !loading && PlanState.Editing) MbtdEdit.Close();
                Mode();
            };
            rUser.CheckedChanged += delegate
            {
                // Same guard as the auto radio: the editor opens only for a real click when it is
                // not already open.
                if (rUser.Checked && !loading && !PlanState.Editing) MbtdEdit.Open();
                Mode();
            };
            Tip.SetToolTip(rUser, "Mặt bằng trống (hoặc lấy phương án máy làm bản nháp): kéo thả phòng, thang, thang máy, giếng trời, cửa, đồ nội thất trong khung; bấm khối nhập kích thước; cao tầng, tường, lưới cột, mặt cắt; lưu / mở file .mbtd trong khung.");
            Tip.SetToolTip(rAuto, "Máy xếp phòng theo công năng từng tầng. Thang, thang máy, giếng trời, WC, cột BTCT thẳng trục mọi tầng; cửa sổ chỉ ra mặt tiền / mặt sau / giếng trời khi hai bên sát nhà bên; lõi theo 8 mẫu nhà phố thật (A thang cuối nhà, B thang U giữa + giếng trời, C thang U quay ngang + 2 WC kẹp thang, D thang bộ chạy cạnh thang máy, E 3 phòng ngủ + hành lang một bên, F thang thẳng dọc tường + giếng trời, G thang bộ bao quanh thang máy, H phòng cạnh thang); mọi phòng có lối vào; lô không đủ chỗ thì bớt dần (SHC → kho → ban công → WC riêng → … → phòng ngủ) và ghi rõ đã bớt gì; kích thước phòng theo TCVN 4451.");
            {
                // Everything build adds to the stack is recorded into autoOnly, so Mode hides it
                // while the drag-and-drop editor is in use.
                var el = autoOnly;
                Action build = delegate
                {
                    Add(Flow(kStair, kLift));
                    Add(Row("Kiểu thang", cSk));
                    Add(Row("Giếng trời", cWell));
                    Add(Flow(kParty, kFeng));
                    Cap("Công năng từng tầng");
                    Add(floors);
                    Add(Row("Phòng ngủ (số phòng)", tBeds));
                    Add(Row("WC (số phòng)", tWcs));
                    Add(Flow(kEnsuite));
                    Add(Flow(kLiving, kKitchen, kKitSep, kWorship, kFamily, kBalcony, kLaundry, kStore, kTerrace, kGarden));
                    Add(Row("Để xe (tầng 1)", cPark));
                    Note(summary);
                };
                Only(el, build);
            }
            // The preview and its note are added outside any Only call, so they stay visible in
            // both modes.
            pv.Height = 300;
            pv.Margin = new Padding(2, 4, 2, 4);
            Add(pv);
            Note(info);
            Only(autoOnly, delegate
            {
                Buttons(new[]
                {
                    B("◀ Trước", "MBTD", col, "◀", delegate { ToAuto(); PlanState.Step(-1); }),
                    B("Tiếp ▶", "MBTD", col, "▶", delegate { ToAuto(); PlanState.Step(1); }),
                    B("Xem lớn", "MBTD", col, "⌕", delegate { BigView(); })
                }, 3);
            });
            Only(userOnly, delegate
            {
                Buttons(new[]
                {
                    B("Mở khung kéo thả", "MBTD", col, "✥", delegate { loading = true; try { rUser.Checked = true; } finally { loading = false; } MbtdEdit.Open(); Mode(); }),
                    B("Xem lớn", "MBTD", col, "⌕", delegate { BigView(); })
                }, 2);
            });
            // ---- vẽ ra bản vẽ ----
            Section("4. VẼ RA BẢN VẼ");
            Add(Flow(kFurn, kLabel, kDim, kAxes, kSteps, kSets));
            Tip.SetToolTip(kSets, "Sau khi vẽ: mỗi tầng thêm mặt bằng TƯỜNG XÂY (kích thước lọt lòng phòng), ĐỊNH VỊ CỬA (ký hiệu cửa), LÁT SÀN (gạch / gỗ theo phòng), TRẦN THẠCH CAO (giật cấp, cao trần) và BỐ TRÍ ĐÈN — như bộ hồ sơ thiết kế mẫu; bản sao nền không tính khối lượng.");
            Tip.SetToolTip(kSteps, "Bậc tam cấp trước cửa chính tầng 1 (cốt nền ±0 xuống cốt sân của hộp MCAT, bậc 150 × 300, rộng cửa + 300 hai bên): vẽ trên mặt bằng tầng 1, mặt cắt và mặt đứng");
            Add(Row("Mặt cắt", cCut));
            // Kept in a field so CutUi can show it only in automatic-cut mode.
            cutNRow = Row("Số mặt cắt (tự đặt)", cCutN);
            Add(cutNRow);
            Add(cutRows);
            Add(cutBtns = Flow(
                SBtn("+ Thêm mặt cắt", delegate { CutAdd(); }),
                SBtn("Lấy vị trí tự đặt", delegate { CutFromAuto(); })
            ));
            Note(cutNote);
            Add(Row("Mặt đứng", cElev));
            Tip.SetToolTip(cElev, "Vẽ mặt đứng sau mặt bằng (hàng dưới mặt cắt): mỗi tầng theo đúng mặt bằng tầng đó, cửa theo hình mặt đứng của block thư viện, lan can, mái + tường chắn mái, tam cấp, cao độ, DIM cao tầng, trục — sửa mặt bằng thì mặt đứng tự vẽ lại");
            Buttons(new[]
            {
                B("Vẽ vào bản vẽ", "MBTDVE", col, "✎", delegate { SaveDraw(); DtPalette.Run("MBTDVE"); }),
                B("Mặt cắt thủ công…", "MBTDMC", col, "✂", delegate { DtPalette.Run("MBTDMC"); }),
                B("Nạp lại từ file .mbtd", "MBTDNAP", col, "⟳", delegate { DtPalette.Run("MBTDNAP"); }),
                B("Mặt đứng / mặt tiền…", "MDMB", col, "▥", delegate { DtPalette.Run("MDMB"); })
            }, 2);
            Resize += delegate
            {
                // Labels auto-size but wrap at their MaximumSize width, so the width follows the
                // pane: client width minus 24, never under 120.
                var w = new Size(Math.Max(120, ClientSize.Width - 24), 0);   // nhãn tự xuống dòng theo khung
                info.MaximumSize = w;
                lot.MaximumSize = w;
                summary.MaximumSize = w;
                cutNote.MaximumSize = w;
            };

            // Options are loaded before any change handler is attached, so filling the controls
            // cannot trigger a save or a regeneration.
            LoadOpt();
            foreach (var tb in new[] { tW, tD, tFront, tRear, tH1, tHn, tTo, tTi, tSide })
                tb.TextChanged += delegate { Changed(false); };
            cHouse.SelectedIndexChanged += delegate { HouseChanged(); };
            foreach (var tb in new[] { tBeds, tWcs })
                tb.TextChanged += delegate { Changed(true); };
            cRoof.SelectedIndexChanged += delegate { RoofChanged(); };
            cRoofSt.SelectedIndexChanged += delegate { RoofChanged(); };
            kGable.CheckedChanged += delegate { RoofChanged(); };
            cStyle.SelectedIndexChanged += delegate { RoofChanged(); };
            tPitch.TextChanged += delegate { RoofChanged(); };
            cFloors.SelectedIndexChanged += delegate { Changed(false); };
            cWell.SelectedIndexChanged += delegate { Changed(false); };
            cSk.SelectedIndexChanged += delegate { Changed(false); };
            cPark.SelectedIndexChanged += delegate { Changed(true); };
            foreach (var c in new[] { kTum, kStair, kLift, kParty, kFeng })
                c.CheckedChanged += delegate { Changed(false); };
            foreach (var c in new[] { kLiving, kKitchen, kKitSep, kWorship, kFamily, kBalcony, kLaundry, kStore, kTerrace, kGarden, kEnsuite })
                c.CheckedChanged += delegate { Changed(true); };
            kFurn.CheckedChanged += delegate { SaveDraw(); };
            kLabel.CheckedChanged += delegate { SaveDraw(); };
            kDim.CheckedChanged += delegate { SaveDraw(); };
            kAxes.CheckedChanged += delegate { SaveDraw(); };
            kSteps.CheckedChanged += delegate { SaveDraw(); };
            kSets.CheckedChanged += delegate { SaveDraw(); };
            // Guarded because LoadOpt and OnFlags set this combo by code.
            cCut.SelectedIndexChanged += delegate { if (!loading) CutMode(); };
            cCutN.SelectedIndexChanged += delegate
            {
                if (loading) return;
                // Index 0..3 becomes a count of 1..4 cuts.
                PlanState.CutN = cCutN.SelectedIndex + 1;
                CutUi();
                PlanState.Fire();
            };
            cElev.SelectedIndexChanged += delegate
            {
                if (loading) return;
                var i = cElev.SelectedIndex;
                PlanState.SetFlag("elev", i > 0);
                // Index 1 gives 1 elevation, 2 gives 2, 3 gives 4; index 0 only clears the flag
                // and leaves ElevN as it was.
                if (i > 0) PlanState.ElevN = i == 3 ? 4 : i;
                PlanState.Fire();
            };
            // The timer is one-shot: it stops itself before regenerating.
            tmr.Tick += delegate { tmr.Stop(); PlanState.Regenerate(this); };
            // PlanState events may come from another thread; both handlers marshal to the UI
            // thread themselves.
            PlanState.Changed += OnPlans;
            PlanState.FlagChanged += OnFlags;
            // Unsubscribing on dispose stops PlanState from calling into a disposed pane.
            Disposed += delegate { PlanState.Changed -= OnPlans; PlanState.FlagChanged -= OnFlags; };
            // Reloads when the pane becomes visible, unless focus is already inside it, so text
            // being typed is not overwritten.
            VisibleChanged += delegate { if (Visible && !ContainsFocus) LoadOpt(); };
            OnPlans();
            Mode();
            // Generates a first set of plans only when none exist and none are being computed.
            if (PlanState.Plans.Count == 0 && !PlanState.Busy) PlanState.Regenerate(this);
        }

        /// <summary>Tạo các widget rồi thêm vào nhóm chế độ: máy / bạn bố trí.</summary>
        void Only(List<Control> l, Action add)
        {
            // Records where the stack ends, so every control add() appends after this point is
            // assigned to the list; this only works when add() appends controls.
            int n = Stack.Controls.Count;
            add();
            for (int i = n; i < Stack.Controls.Count; i++) l.Add(Stack.Controls[i]);
        }

        /// <summary>Hiện đúng nhóm điều khiển theo chế độ đang dùng.</summary>
        void Mode()
        {
            bool ed = PlanState.Editing;
            // Skips the loop and layout pass when the mode has not changed since the last call.
            if (shown == ed) return;
            shown = ed;
            Stack.SuspendLayout();
            try
            {
                foreach (var c in autoOnly) c.Visible = !ed;
                foreach (var c in userOnly) c.Visible = ed;
            }
            finally { Stack.ResumeLayout(); }
        }

        void BigView()
        {
            // Any exception from the large view is caught and ignored, so it cannot reach the
            // pane's event handlers.
            try { FurnView.Show(PlanState.Editing ? "mbe" : "mb"); } catch { }
        }

        void Cap(string t)
        {
            Add(new Label
            {
                Text = t, Font = DtPalette.FB, ForeColor = DtPalette.Fg, AutoSize = true,
                Margin = new Padding(4, 8, 4, 2)
            });
        }

        void Note(Label l)
        {
            l.ForeColor = DtPalette.Dim;
            l.AutoSize = true;
            // Starts at 300 px wide; the Resize handler later widens it to match the pane.
            l.MaximumSize = new Size(300, 0);
            l.Margin = new Padding(4, 2, 4, 4);
            Add(l);
        }

        Control Flow(params Control[] cs)
        {
            var f = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = true, Margin = new Padding(0, 1, 0, 1), BackColor = DtPalette.Bg
            };
            f.Controls.AddRange(cs);
            return f;
        }

        Control Row(string text, Control c)
        {
            var t = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 1, 0, 1)
            };
            // Label and input share the row 58 % to 42 %; the label is clipped with an ellipsis,
            // not wrapped.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            t.Controls.Add(new Label
            {
                Text = text, ForeColor = DtPalette.Dim, AutoSize = false, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
            }, 0, 0);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(2);
            t.Controls.Add(c, 1, 0);
            return t;
        }

        /// <summary>
        /// Converts millimetres to metres with at most two decimals: 4250 gives "4.25", 5000 gives
        /// "5".
        /// </summary>
        static string M(double mm) => (mm / 1000.0).ToString("0.##", CultureInfo.InvariantCulture);
        static double Mm(TextBox t, double def, double min)
        {
            double v;
            // Accepts a comma or a dot as decimal separator. Text that cannot be parsed returns
            // def without the minimum applied; parsed values are raised to min, so "2" with min 3
            // gives 3.
            if (!double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return def;
            return Math.Max(min, v);
        }
        static int I(TextBox t, int def)
        {
            // Room counts are clamped to 0..6 ("9" gives 6); text that is not an integer keeps
            // def.
            int v; return int.TryParse(t.Text.Trim(), out v) ? Math.Max(0, Math.Min(6, v)) : def;
        }

        /// <summary>Lấy tùy chọn từ kho chung đổ lên các ô (không kích hoạt tính lại).</summary>
        void LoadOpt()
        {
            // Reads the stored state again before copying it, so the controls show the latest
            // saved options.
            PlanState.Load();
            var o = PlanState.Opt;
            loading = true;
            try
            {
                tW.Text = M(o.W);
                tD.Text = M(o.D);
                tFront.Text = M(o.Front);
                tRear.Text = M(o.Rear);
                // Every index copied from stored options is clamped to the combo's item range, so
                // out-of-range data cannot throw.
                cHouse.SelectedIndex = Math.Max(0, Math.Min(1, o.House));
                tSide.Text = M(o.Side);
                // The side setback is editable only for the house type at index 1.
                tSide.Enabled = o.House == 1;
                tH1.Text = o.H1.ToString(CultureInfo.InvariantCulture);
                tHn.Text = o.Hn.ToString(CultureInfo.InvariantCulture);
                kParty.Checked = o.Party;
                kFeng.Checked = o.Feng;
                kStair.Checked = o.Stair;
                kLift.Checked = o.Lift;
                cWell.SelectedIndex = Math.Max(0, Math.Min(2, o.Well));
                cSk.SelectedIndex = Math.Max(0, Math.Min(3, o.StairKind));
                tTo.Text = o.To.ToString(CultureInfo.InvariantCulture);
                tTi.Text = o.Ti.ToString(CultureInfo.InvariantCulture);
                bool tum = o.Levels.Count > 0 && o.Levels.Last().Tum;
                kTum.Checked = tum;
                // The floor index is the level count minus the roof level, minus one: four levels
                // with a roof level give three floors and index 2.
                cFloors.SelectedIndex = Math.Max(0, Math.Min(6, o.Levels.Count - (tum ? 1 : 0) - 1));
                // These two boxes read from UiMem and count as checked unless the stored value is
                // "0", so a missing entry means checked.
                kFurn.Checked = UiMem.Get("mbtd_furn") != "0";
                kLabel.Checked = UiMem.Get("mbtd_label") != "0";
                kDim.Checked = PlanState.Flag("dim");
                kAxes.Checked = PlanState.Flag("axes");
                kSteps.Checked = PlanState.Flag("steps");
                kSets.Checked = PlanState.Flag("sets");
                cCut.SelectedIndex = !PlanState.Flag("cut") ? 0 : (PlanState.CutCustom ? 2 : 1);
                cCutN.SelectedIndex = PlanState.CutN - 1;
                cElev.SelectedIndex = !PlanState.Flag("elev") ? 0 : (PlanState.ElevN == 4 ? 3 : PlanState.ElevN == 2 ? 2 : 1);
                cRoof.SelectedIndex = Math.Max(0, Math.Min(3, o.Roof));
                cRoofSt.SelectedIndex = Math.Max(0, Math.Min(1, o.RoofStruct));
                kGable.Checked = o.RoofGable;
                // A pitch of 0 or less shows as an empty box.
                tPitch.Text = o.RoofPitch > 0 ? o.RoofPitch.ToString(CultureInfo.InvariantCulture) : "";
                cStyle.SelectedIndex = Math.Max(0, Math.Min(1, o.Style));
                RoofUi();
                CutUi();
                // Resets the level selection when the loaded options have fewer levels.
                if (sel >= o.Levels.Count) sel = 0;
                Floors();
                LoadLevel();
            }
            finally { loading = false; }
            // Called after the guard is cleared, because it only sets label text.
            Info();
        }

        /// <summary>Dựng hàng nút chọn tầng theo số tầng hiện tại.</summary>
        void Floors()
        {
            floors.SuspendLayout();
            floors.Controls.Clear();
            var o = PlanState.Opt;
            for (int i = 0; i < o.Levels.Count; i++)
            {
                // Copies the loop index, so each button's handler selects its own level.
                int k = i;
                // nút dạng chọn tầng: không hiện ô tròn, chọn = tô màu (hợp phong cách thanh công cụ)
                var b = new RadioButton
                {
                    Appearance = Appearance.Button, Text = o.Levels[i].Tum ? "Tum" : "Tầng " + (i + 1),
                    AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = DtPalette.Fg, BackColor = DtPalette.Btn,
                    Checked = (i == sel), Margin = new Padding(1), TextAlign = ContentAlignment.MiddleCenter
                };
                // The checked button gets the same color as the design ribbon.
                b.FlatAppearance.CheckedBackColor = Color.FromArgb((int)ArchRibbon.ColorOf("Thiết kế"));
                b.CheckedChanged += delegate
                {
                    // Loading the level runs under the guard, so the per-level controls it fills
                    // do not call Changed(true) and write one level's values into another.
                    if (((RadioButton)b).Checked && !loading) { sel = k; loading = true; try { LoadLevel(); } finally { loading = false; } }
                };
                floors.Controls.Add(b);
            }
            floors.ResumeLayout();
            DtPalette.HookFocus(this);
        }

        void LoadLevel()
        {
            var o = PlanState.Opt;
            // With no levels there is nothing to show, and the per-level controls keep their old
            // values.
            if (o.Levels.Count == 0) return;
            // sel is clamped here as well, in case the level list shrank without sel being reset.
            var L = o.Levels[Math.Min(sel, o.Levels.Count - 1)];
            tBeds.Text = L.Beds.ToString(CultureInfo.InvariantCulture);
            tWcs.Text = L.Wcs.ToString(CultureInfo.InvariantCulture);
            kLiving.Checked = L.Living;
            kKitchen.Checked = L.Kitchen;
            kKitSep.Checked = L.KitchenSep;
            kWorship.Checked = L.Worship;
            kFamily.Checked = L.Family;
            kBalcony.Checked = L.Balcony;
            kLaundry.Checked = L.Laundry;
            kStore.Checked = L.Store;
            kTerrace.Checked = L.Terrace;
            kGarden.Checked = L.Garden;
            kEnsuite.Checked = L.Ensuite;
            cPark.SelectedIndex = Math.Max(0, Math.Min(2, L.Park));
            // Parking applies only to the ground level, and balconies only to upper levels;
            // Summary follows the same rules.
            cPark.Enabled = (sel == 0);
            kBalcony.Enabled = (sel > 0);
            kLiving.Enabled = true;
            Summary();
        }

        /// <summary>Ô thông số đổi: dàn lại tầng (giữ phòng đã chỉnh ở tầng cũ và ngược lại), chờ gõ xong mới tính.</summary>
        void Changed(bool level)
        {
            if (loading) return;
            var o = PlanState.Opt;
            // Width is raised to at least 3 m and depth to at least 6 m, then stored in
            // millimetres; unreadable text keeps the current value.
            double nw = Mm(tW, o.W / 1000, 3) * 1000, nd = Mm(tD, o.D / 1000, 6) * 1000;
            // If a lot frame was picked on the drawing and either dimension now differs by more
            // than 5 mm, the link to that frame is dropped.
            if (PlanState.HasLot && (Math.Abs(nw - o.W) > 5 || Math.Abs(nd - o.D) > 5)) // đổi kích thước rồi → không còn khớp khung lô trên bản vẽ
            {
                PlanState.HasLot = false;
                PlanState.LotInfo = "";
            }
            o.W = nw;
            o.D = nd;
            o.Front = Mm(tFront, o.Front / 1000, 0) * 1000;
            o.Rear = Mm(tRear, o.Rear / 1000, 0) * 1000;
            o.Side = Mm(tSide, o.Side / 1000, 0) * 1000;
            // Storey heights are kept in millimetres with a 2400 minimum; outer walls stay in
            // 100..400 and inner walls in 80..300.
            o.H1 = Mm(tH1, o.H1, 2400);
            o.Hn = Mm(tHn, o.Hn, 2400);
            o.Party = kParty.Checked;
            o.Feng = kFeng.Checked;
            o.Stair = kStair.Checked;
            o.Lift = kLift.Checked;
            o.Well = cWell.SelectedIndex;
            o.StairKind = cSk.SelectedIndex;
            o.To = Math.Min(400, Mm(tTo, o.To, 100));
            o.Ti = Math.Min(300, Mm(tTi, o.Ti, 80));
            int nf = cFloors.SelectedIndex + 1;
            bool tum = kTum.Checked;
            // Đổi tùy chọn rồi: DÀN LẠI tầng, giữ các tầng cũ, tầng thiếu lấy từ mẫu CHUẨN THEO BỀ MẶT LÔ
            var tp = o.Levels.Count > 0 && o.Levels.Last().Tum ? o.Levels.Last() : null;
            var old = o.Levels.Where(l => !l.Tum).ToList();
            // A template sized to the current lot supplies clones for any missing floors. Example:
            // three floors plus a roof level, user picks five: two template clones (template
            // indexes 3 and 4) are appended, then the old roof level, giving six levels.
            var fromLot = PgOpt.TypicalFor(Math.Max(nf, 1), tum, o.W, o.D, o.Front, o.Rear, o.To);
            while (old.Count < nf) old.Add(fromLot.Levels[Math.Min(old.Count, nf - 1)].Clone());
            // Reducing the floor count keeps the lowest floors and drops the rest.
            if (old.Count > nf) old = old.Take(nf).ToList();
            // Turning the roof level on when there was none clones the template's last level.
            if (tum) old.Add(tp ?? fromLot.Levels.Last().Clone());
            // Only a change in level count counts as a shape change; the other levels are kept and
            // not rebuilt.
            bool shape = (old.Count != o.Levels.Count);
            o.Levels = old;
            // Per-level edits apply only when the level list kept its size. After a shape change
            // the controls are reloaded from the rebuilt list, so edits made in the same event are
            // dropped.
            if (level && !shape && sel < o.Levels.Count)               // sửa công năng tầng đang xem
            {
                var L = o.Levels[sel];
                L.Beds = I(tBeds, L.Beds);
                L.Wcs = I(tWcs, L.Wcs);
                L.Ensuite = kEnsuite.Checked;
                L.Living = kLiving.Checked;
                L.Kitchen = kKitchen.Checked;
                L.KitchenSep = kKitSep.Checked;
                L.Worship = kWorship.Checked;
                L.Family = kFamily.Checked;
                L.Balcony = kBalcony.Checked;
                L.Laundry = kLaundry.Checked;
                L.Store = kStore.Checked;
                L.Terrace = kTerrace.Checked;
                L.Garden = kGarden.Checked;
                if (sel == 0) L.Park = cPark.SelectedIndex;
            }
            PlanState.Save();
            if (shape)
            {
                // When the list shrank below sel, the selection goes back to the ground level
                // before the buttons and level fields are rebuilt under the guard.
                if (sel >= o.Levels.Count) sel = 0;
                loading = true;
                try { Floors(); LoadLevel(); }
                finally { loading = false; }
            }
            else Summary();
            // Restarting (stop, then start) resets the 400 ms countdown on every edit.
            tmr.Stop();                                                  // chờ gõ xong mới tính lại
            tmr.Start();
        }

        /// <summary>Đổi loại nhà: sang biệt thự thì áp mặc định biệt thự, về nhà phố thì bỏ lùi hai bên.</summary>
        void HouseChanged()
        {
            if (loading) return;
            var o = PlanState.Opt;
            // Commits the typed values and level list first, then stops the timer that Changed
            // started, so no regeneration runs until the house-type change is finished.
            Changed(false);
            tmr.Stop();
            // Runs only when switching to index 1 from another type; choosing the same type again
            // only saves and reloads.
            if (cHouse.SelectedIndex == 1 && o.House != 1)
            {
                bool tum = o.Levels.Count > 0 && o.Levels.Last().Tum;
                int old = Math.Max(1, o.Levels.Count(l => !l.Tum));
                var a = PgOpt.Typical(old, tum).Save();
                var v = PgOpt.TypicalFor(old, tum, o.W, o.D, o.Front, o.Rear, o.To).Save();
                var bb = o.Save();
                // Keeps only the ';'-separated entries starting with "L" from a saved option
                // string. If they match either the plain template or the lot-sized template, the
                // levels count as unedited, and that result is passed to VillaDefaults.
                Func<string, string> lay = x => string.Join(";", x.Split(';').Where(k => k.StartsWith("L")).ToArray());
                PlanGen.VillaDefaults(o, lay(a) == lay(bb) || lay(v) == lay(bb)); // tầng còn đúng mẫu (chưa chỉnh tay)?
            }
            else if (cHouse.SelectedIndex == 0) { o.House = 0; o.Side = 0; }   // về phố → bỏ lùi hai bên
            PlanState.Save();
            // Reloads every control because the defaults may have changed many options, including
            // whether the side setback box is enabled.
            LoadOpt();
            tmr.Start();
        }

        void RoofChanged()
        {
            // Runs before the guard, so the enabled states follow the values that LoadOpt has just
            // set.
            RoofUi();
            if (loading) return;
            var o = PlanState.Opt;
            o.Roof = cRoof.SelectedIndex;
            o.RoofStruct = cRoofSt.SelectedIndex;
            o.RoofGable = kGable.Checked;
            o.Style = cStyle.SelectedIndex;
            double v;
            // The pitch parses with '.' or ',' as separator; "30,5" gives 30.5, while "80", an
            // empty box or any text gives 0. The roof settings are saved, but the regeneration
            // timer is not restarted.
            o.RoofPitch = double.TryParse(tPitch.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 5 && v <= 75 ? v : 0;
            PlanState.Save();
        }

        void RoofUi()
        {
            bool span = cRoof.SelectedIndex > 0;
            cRoofSt.Enabled = span;
            tPitch.Enabled = span;
            // Index 3 also disables the gable checkbox, even with a sloped roof.
            kGable.Enabled = span && cRoof.SelectedIndex != 3;           // Mansard đã là hình thang liền
        }

        /// <summary>Bấm chọn phương án máy thì tự chuyển chế độ máy (đỡ phải nhớ checkbox).</summary>
        void ToAuto()
        {
            // Nothing to do in auto mode; otherwise the radio is switched under the guard and the
            // editor is closed here, exactly once.
            if (!PlanState.Editing) return;
            loading = true;
            try { rAuto.Checked = true; }
            finally { loading = false; }
            MbtdEdit.Close();
        }

        /// <summary>Tùy chọn vẽ (nội thất / ghi nhãn) — lưu ngay, vẽ lại lần sau.</summary>
        void SaveDraw()
        {
            // Writes all six drawing flags together, so one checkbox change stores the full
            // current set.
            if (loading) return;
            PlanState.SetFlag("furn", kFurn.Checked);
            PlanState.SetFlag("label", kLabel.Checked);
            PlanState.SetFlag("dim", kDim.Checked);
            PlanState.SetFlag("axes", kAxes.Checked);
            PlanState.SetFlag("steps", kSteps.Checked);
            PlanState.SetFlag("sets", kSets.Checked);
        }

        /// <summary>
        /// h may be null; adding a null handler leaves Click empty, and CutRow attaches its own
        /// handlers later.
        /// </summary>
        static Button SBtn(string t, EventHandler h)
        {
            var b = new Button
            {
                Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = DtPalette.Fg,
                BackColor = DtPalette.Btn, Margin = new Padding(2), Padding = new Padding(2, 0, 2, 0)
            };
            b.FlatAppearance.BorderColor = DtPalette.Dim;
            b.Click += h;
            return b;
        }

        void CutMode()
        {
            int i = cCut.SelectedIndex;
            // Turning cuts off keeps CutCustom, so turning them back on restores the last custom
            // or automatic choice.
            PlanState.SetFlag("cut", i > 0);
            if (i > 0) PlanState.CutCustom = (i == 2);
            // Custom mode with an empty list is first seeded from the automatic cuts; CutFromAuto
            // refreshes and fires itself, so this returns.
            if (i == 2 && PlanState.CutList.Count == 0) { CutFromAuto(); return; }
            CutUi();
            PlanState.Fire();
        }

        /// <summary>Lấy vị trí của máy (tự đặt) làm điểm xuất phát cho mặt cắt tự chọn.</summary>
        void CutFromAuto()
        {
            var cur = PlanState.Current;
            // Without a current plan, one lengthwise cut "A" is placed at half the lot width
            // rounded to 10 mm: a 5000 mm width gives Pos 2500.
            var list = cur != null ? PlanGen.AutoCuts(cur, PlanState.CutN) : new List<PgCut>
                { new PgCut { Name = "A", AlongY = true, Pos = Math.Round(PlanState.Opt.W / 20.0) * 10, Look = -1 } };
            PlanState.CutList = list;
            CutUi();
            PlanState.Fire();
        }

        void CutAdd()
        {
            var l = PlanState.CutList;
            // The list is capped at four cuts; the note explains why nothing was added.
            if (l.Count >= 4) { cutNote.Text = "Tối đa 4 mặt cắt."; return; }
            var cur = PlanState.Current; var o = PlanState.Opt;
            // Takes the first letter from A to H that no existing cut uses; with at most three
            // cuts one is always free.
            string nm = "ABCDEFGH".Select(ch => ch.ToString()).First(x => !l.Any(c => c.Name == x));
            // Picks the direction that has fewer cuts, lengthwise on a tie: with one lengthwise
            // cut and no crosswise cut, the new cut is crosswise.
            bool ay = l.Count(c => c.AlongY) <= l.Count(c => !c.AlongY);    // ưu tiên hướng cắt đang ít hơn
            // Takes the first automatic position in that direction that is at least 600 mm from
            // every existing cut in the same direction. With no match, the cut goes at the middle
            // of the width or depth with Look 1.
            var s0 = cur != null ? PlanGen.AutoCuts(cur, 4).FirstOrDefault(a => a.AlongY == ay && !l.Any(c => c.AlongY == ay && Math.Abs(c.Pos - a.Pos) < 600)) : null;
            l.Add(new PgCut { Name = nm, AlongY = ay, Pos = s0 != null ? s0.Pos : Math.Round((ay ? o.W : o.D) / 20.0) * 10, Look = s0 != null ? s0.Look : 1 });
            PlanState.CutList = l;
            CutUi();
            PlanState.Fire();
        }

        /// <summary>Vẽ lại dòng điều khiển mặt cắt + dòng tóm tắt (đã chọn gì sẽ vẽ vào).</summary>
        void CutUi()
        {
            int m = cCut.SelectedIndex;
            // While the editor holds its own cuts, the cut-count row, the custom rows and the add
            // buttons are all hidden, because cuts are edited in the editor.
            bool frame = lastFrame = FrameCuts();                        // mặt cắt đang đặt trong khung → không còn chỗ tự chỉnh
            if (cutNRow != null) cutNRow.Visible = (m == 1 && !frame);
            if (cutBtns != null) cutBtns.Visible = (m == 2 && !frame);
            cutRows.SuspendLayout();
            // Rows are rebuilt from PlanState.CutList on every call, so each row reflects the
            // saved cut values.
            cutRows.Controls.Clear();
            if (m == 2 && !frame)
            {
                var l = PlanState.CutList;
                for (int i = 0; i < l.Count; i++)
                    cutRows.Controls.Add(CutRow(l, i));
            }
            cutRows.ResumeLayout();
            CutInfo();
            DtPalette.HookFocus(this);
        }

        static bool FrameCuts()
        {
            // True only in editor mode when the edited layout has at least one cut.
            return PlanState.Editing && PlanState.Edit != null && PlanState.Edit.Cuts != null && PlanState.Edit.Cuts.Count > 0;
        }

        void CutInfo()
        {
            int m = cCut.SelectedIndex;
            var cur = PlanState.Current;
            // The note lists the cuts PlanState will actually use for the current plan, as "A-A"
            // with direction and position rounded to whole millimetres.
            var cuts = PlanState.CutsFor(cur);
            if (m > 0 && FrameCuts())
            {
                cutNote.Text = "Mặt cắt đặt trong khung kéo thả" + (cuts.Count > 0
                    ? ": " + string.Join(", ", cuts.Select(c => c.Name + "-" + c.Name + (c.AlongY ? " dọc x = " : " ngang y = ") + Math.Round(c.Pos)).ToArray()) : "")
                    + " — thêm / dời / xóa trong khung (nút ✂ Mặt cắt, kéo đường cắt, Delete).";
                return;
            }
            cutNote.Text = m == 0 ? "Không vẽ mặt cắt."
                : (cuts.Count > 0 ? "Sẽ vẽ: " + string.Join(", ", cuts.Select(c => c.Name + "-" + c.Name + (c.AlongY ? " dọc x = " : " ngang y = ") + Math.Round(c.Pos)).ToArray()) : "")
                + (m == 1 ? " — A-A dọc + B-B ngang qua thang, C-C ngang qua khối phòng lớn, D-D dọc phía còn lại; đường cắt tránh tường." : " — x tính từ mép trái lô, y từ mặt tiền; nằm trong tường thì tự dời ra.");
        }

        /// <summary>Một mặt cắt tự chọn: tên + dọc/ngang + vị trí (mm) + đổi hướng nhìn + xóa.</summary>
        Control CutRow(List<PgCut> l, int i)
        {
            // The row edits this cut object in place and saves the shared list l; it holds no copy
            // of its own.
            var c = l[i];
            var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), BackColor = DtPalette.Bg };
            f.Controls.Add(new Label { Text = c.Name + "-" + c.Name, AutoSize = true, ForeColor = DtPalette.Fg, Font = DtPalette.FB, Margin = new Padding(2, 6, 4, 0) });
            var dir = Combo(new[] { "Dọc nhà", "Ngang nhà" });
            dir.SelectedIndex = c.AlongY ? 0 : 1;
            dir.Width = 82;
            dir.Margin = new Padding(1, 2, 1, 2);
            var pos = Box();
            pos.Text = Math.Round(c.Pos).ToString(CultureInfo.InvariantCulture);
            pos.Width = 52;
            pos.Margin = new Padding(1, 3, 1, 2);
            Tip.SetToolTip(pos, c.AlongY ? "x (mm) tính từ mép trái lô" : "y (mm) tính từ mặt tiền");
            var look = SBtn(c.AlongY ? (c.Look < 0 ? "← nhìn" : "nhìn →") : (c.Look > 0 ? "↑ nhìn" : "↓ nhìn"), null);
            Tip.SetToolTip(look, "Đổi hướng nhìn");
            var del = SBtn("✕", null);
            Tip.SetToolTip(del, "Xóa mặt cắt " + c.Name + "-" + c.Name);
            // Saving clears and rebuilds cutRows, including this row, so it is queued with
            // BeginInvoke and runs after the current event has finished.
            Action save = delegate   // lưu vào PlanState + vẽ lại hàng này (gọi sau khi sự kiện kết thúc)
            {
                PlanState.CutList = l;
                CutUi();
                PlanState.Fire();
            };
            dir.SelectedIndexChanged += delegate
            {
                c.AlongY = dir.SelectedIndex == 0;
                var o = PlanState.Opt;
                // After switching direction the position is capped to the new extent: width for a
                // lengthwise cut, depth for a crosswise one.
                c.Pos = Math.Min(c.Pos, c.AlongY ? o.W : o.D);
                BeginInvoke(save);
            };
            Action commit = delegate
            {
                double v;
                var o = PlanState.Opt;
                string t = pos.Text.Trim().Replace(',', '.');
                // Unreadable text restores the last valid position and changes nothing.
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                { pos.Text = Math.Round(c.Pos).ToString(CultureInfo.InvariantCulture); return; }
                // Values between 0 and 50 are taken as metres. With a 5000 mm width, "3.2" gives
                // 3200, while "7" gives 7000 and is then capped to 5000.
                if (v > 0 && v < 50) v *= 1000;                          // 12 → 12 mét
                v = Math.Max(0, Math.Min(c.AlongY ? o.W : o.D, v));
                // Changes under half a millimetre are ignored, so leaving the box without editing
                // does not rebuild the rows.
                if (Math.Abs(v - c.Pos) < 0.5) return;
                // The stored position is rounded to 10 mm: 2347 gives 2350.
                c.Pos = Math.Round(v / 10.0) * 10;
                BeginInvoke(save);
            };
            pos.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Enter commits at once, and the key press is suppressed so the text box does not
                // handle it too.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; commit(); }
            };
            pos.Leave += delegate { commit(); };
            look.Click += delegate
            {
                // Look is a sign; flipping it reverses the viewing direction, and the button
                // caption is chosen from that sign.
                c.Look = -c.Look;
                BeginInvoke(save);
            };
            del.Click += delegate
            {
                l.Remove(c);
                BeginInvoke(save);
            };
            f.Controls.Add(dir);
            f.Controls.Add(pos);
            f.Controls.Add(look);
            f.Controls.Add(del);
            return f;
        }

        void Summary()
        {
            var o = PlanState.Opt;
            var lines = new List<string>();
            // Builds one line per level, in level order; a level with nothing selected shows a
            // dash.
            for (int i = 0; i < o.Levels.Count; i++)
            {
                var L = o.Levels[i];
                var parts = new List<string>();
                if (i == 0 && L.Park == 1) parts.Add("xe máy");
                if (i == 0 && L.Park == 2) parts.Add("gara");
                if (L.Living) parts.Add("khách");
                if (L.Kitchen) parts.Add(L.KitchenSep ? "ăn, bếp riêng" : "bếp + ăn");
                if (L.Beds > 0) parts.Add(L.Beds + " PN" + (L.Ensuite ? " khép kín" : ""));
                if (L.Wcs > 0) parts.Add(L.Wcs + " WC");
                if (L.Worship) parts.Add("thờ");
                if (L.Family) parts.Add("SHC");
                if (L.Balcony && i > 0) parts.Add("ban công");
                if (L.Laundry) parts.Add("giặt phơi");
                if (L.Store) parts.Add("kho");
                if (L.Terrace) parts.Add("sân thượng");
                if (L.Garden) parts.Add("non bộ");
                lines.Add((L.Tum ? "Tum" : "Tầng " + (i + 1)) + ": " + (parts.Count > 0 ? string.Join(", ", parts) : "—"));
            }
            summary.Text = string.Join("\n", lines);
        }

        void OnFlags()
        {
            if (IsDisposed) return;
            // Flag events may arrive off the UI thread; the call is re-posted onto it.
            if (InvokeRequired) { BeginInvoke(new Action(OnFlags)); return; }
            // Keeps the previous guard value, because this can run while a load is already in
            // progress.
            bool was = loading;
            loading = true;
            try
            {
                kFurn.Checked = UiMem.Get("mbtd_furn") != "0";
                kLabel.Checked = UiMem.Get("mbtd_label") != "0";
                kDim.Checked = PlanState.Flag("dim");
                kAxes.Checked = PlanState.Flag("axes");
                kSteps.Checked = PlanState.Flag("steps");
                kSets.Checked = PlanState.Flag("sets");
                cCut.SelectedIndex = !PlanState.Flag("cut") ? 0 : (PlanState.CutCustom ? 2 : 1);
                cElev.SelectedIndex = !PlanState.Flag("elev") ? 0 : (PlanState.ElevN == 4 ? 3 : PlanState.ElevN == 2 ? 2 : 1);
                CutUi();
            }
            finally { loading = was; }
            // The note is refreshed after the guard is restored, so it shows the just-synced
            // flags.
            CutInfo();
            pv.Invalidate();
        }

        void OnPlans()
        {
            if (IsDisposed) return;
            // Re-posted onto the UI thread, as in OnFlags.
            if (InvokeRequired) { BeginInvoke(new Action(OnPlans)); return; }
            // After a lot is picked on the drawing, the width and depth boxes are refreshed from
            // the stored options, unless the user is typing in this pane.
            if (!ContainsFocus && PlanState.HasLot && PlanState.Opt != null   // bấm chọn lô xong → cập nhật lại bảng kích thước
                && (tW.Text != M(PlanState.Opt.W) || tD.Text != M(PlanState.Opt.D)))
            {
                loading = true;
                try { tW.Text = M(PlanState.Opt.W); tD.Text = M(PlanState.Opt.D); }
                finally { loading = false; }
            }
            // Đồng bộ checkbox theo chế độ máy — không để bảng kẹt chế độ cũ.
            if (rUser.Checked != PlanState.Editing)
            {
                loading = true;
                try { rUser.Checked = PlanState.Editing; rAuto.Checked = !PlanState.Editing; }
                finally { loading = false; }
            }
            Mode();
            // A new OptGen means the options were replaced outside this pane, so every control is
            // reloaded once.
            if (optGen != PlanState.OptGen)               // tùy chọn đổi từ nơi khác → đổ lại lên bảng
            {
                optGen = PlanState.OptGen;
                LoadOpt();
            }
            Info();
            // The cut controls are rebuilt only when the editor's cuts appear or disappear;
            // otherwise only the note text changes.
            if (FrameCuts() != lastFrame) CutUi();        // vừa ĐẶT mặt cắt trong khung (hoặc bỏ khung) → đổi dòng điều khiển
            else CutInfo();                               // mặt cắt đổi → đổi dòng chú thích
            pv.Invalidate();
        }

        void Info()
        {
            lot.Text = PlanState.HasLot ? PlanState.LotInfo
                : "Chưa chọn lô: nhập rộng × sâu (xem trước), khi vẽ bấm điểm đặt góc trái mặt tiền.";
            var p = PlanState.Current;
            if (PlanState.Editing)                        // bạn tự bố trí: báo lỗi của chính bạn
            {
                if (p == null)
                {
                    info.Text = "Tự bố trí: bấm \"Mở khung kéo thả\" — mặt bằng trống, kéo mô-đun (phòng, thang, thang máy…) thả vào từng tầng, co giãn tự do.";
                    info.ForeColor = DtPalette.Dim;
                    return;
                }
                // In editor mode only notes starting with the two error prefixes are listed, each
                // prefixed with its floor title, with duplicates removed and at most four shown,
                // in red.
                var probs = p.Floors.SelectMany(f => f.Notes.Where(n => n.StartsWith("LỖI") || n.StartsWith("Còn chỗ trống"))
                    .Select(n => f.Title.Replace("MẶT BẰNG ", "") + ": " + n)).Distinct().Take(4).ToList();
                info.ForeColor = probs.Count > 0 ? Color.FromArgb(235, 90, 80) : DtPalette.Dim;
                info.Text = p.Summary + (probs.Count > 0 ? "\n✗ " + string.Join("\n✗ ", probs) : "\n✓ Bố trí hợp lệ — vẽ được.");
                return;
            }
            if (PlanState.Busy)
            {
                info.Text = "Đang tính phương án…";
                info.ForeColor = DtPalette.Dim;
                return;
            }
            if (p == null)
            {
                // With no plan, PlanState.Why is shown when set, otherwise a default message, in
                // orange.
                info.Text = PlanState.Why ?? "Chưa có phương án.";
                info.ForeColor = Color.FromArgb(230, 140, 60);
                return;
            }
            // For generated plans every floor note is a warning except those containing "thừa"; at
            // most five are listed, and with none a success line is shown instead.
            var warn = p.Floors.SelectMany(f => f.Notes.Where(n => !n.Contains("thừa"))
                .Select(n => f.Title.Replace("MẶT BẰNG ", "") + ": " + n)).Distinct().Take(5).ToList();
            info.ForeColor = warn.Count > 0 ? Color.FromArgb(230, 140, 60) : DtPalette.Dim;
            info.Text = "Phương án " + (PlanState.Index + 1) + "/" + PlanState.Plans.Count + ": " + p.Summary
                + (warn.Count > 0 ? "\n⚠ " + string.Join("\n⚠ ", warn) : "\n✓ Đủ lối vào, đủ sáng, kích thước phòng hợp lý.");
        }
    }
}
