/*
 * Windows Forms dialogs for the drawing tool: a preset picker filtered to one member type, a
 * checklist for choosing which members to draw, a settings sheet that edits project numbers and
 * strings in place, and a small numeric editor panel floated over a host control. The forms report
 * back through public fields read after they close, plus DialogResult. PvBoxWin keeps at most one
 * open editor in static fields: Box opens it, Commit parses and applies typed text, and Close
 * tears it down. In Quiet mode the same state is recorded without any UI, so the Test members can
 * drive the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia {
public class PresetForm : Form {
  /// <summary>
  /// Set only by Pick, together with AsNew: Pick(true) means create a new member from the preset,
  /// and Pick(false) means apply it to the current one.
  /// </summary>
  public Library.Preset Chosen;
  public bool AsNew;
  readonly string type;
  ListView lv;
  /// <summary>
  /// Every title assigned to the form, including the one set in the constructor, passes through
  /// Brand.Title.
  /// </summary>
  public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }
  public PresetForm(string type, Mong cur) {
    this.type = type;
    AutoScaleMode = AutoScaleMode.None;
    Text = "Thư viện mẫu – " + Defs.Label[type];
    Font = new System.Drawing.Font("Segoe UI", 9f);
    StartPosition = FormStartPosition.CenterParent;
    ShowInTaskbar = false; MinimizeBox = false;
    Size = new System.Drawing.Size(Dpi.Px(640), Dpi.Px(420));
    lv = new ListView(){ Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    lv.Columns.Add("Tên mẫu", Dpi.Px(150)); lv.Columns.Add("Thông số chính", Dpi.Px(300)); lv.Columns.Add("Ngày lưu", Dpi.Px(130));
    var panel = new FlowLayoutPanel(){ Dock = DockStyle.Bottom, Height = Dpi.Px(48), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(Dpi.Px(6)) };
    Func<string,int,EventHandler,Button> mk = (t,w,h) => { var b = new Button(){ Text=t, Width=Dpi.Px(w), Height=Dpi.Px(30) }; b.Click += h; return b; };
    panel.Controls.Add(mk("Đóng",80,(s,e)=>Close()));
    // Deletes the preset only after a Yes answer, then reloads the list from Library so the
    // removed row disappears.
    panel.Controls.Add(mk("Xóa mẫu",90,(s,e)=>{ var p = Sel(); if(p==null) return; if(MessageBox.Show(this,"Xóa mẫu \""+p.Name+"\"?",Text,MessageBoxButtons.YesNo)==DialogResult.Yes){ Library.Delete(p.Type,p.Name); Fill(); } }));
    panel.Controls.Add(mk("Tạo mới từ mẫu",140,(s,e)=>Pick(true)));
    // The apply-to-current button exists only when a current member was passed in.
    if (cur != null) panel.Controls.Add(mk("Áp dụng cho "+cur.Name,170,(s,e)=>Pick(false)));
    // Double-click creates a new member when there is no current one and otherwise applies the
    // preset to it.
    lv.DoubleClick += (s,e)=>Pick(cur==null);
    // The Fill list is added before the Bottom panel, so WinForms docks the panel first and the
    // list takes the remaining space.
    Controls.Add(lv); Controls.Add(panel);
    Fill();
  }
  void Fill() {
    lv.Items.Clear();
    // Each Fill reloads every preset from Library, keeps those of this form's type and sorts them
    // by name; each row's Tag holds its preset for Sel.
    foreach (var p in Library.Load().Where(x=>x.Type==type).OrderBy(x=>x.Name))
      lv.Items.Add(new ListViewItem(new[]{p.Name, Library.Summary(p), p.Saved}){ Tag=p });
    // The placeholder row has no Tag, so Sel returns null for it and Pick shows the
    // choose-a-preset message instead of returning it.
    if (lv.Items.Count==0) lv.Items.Add(new ListViewItem(new[]{"(chưa có mẫu)","Bấm \"Lưu mẫu…\" trong hộp thoại để lưu",""}));
  }
  Library.Preset Sel() { return lv.SelectedItems.Count>0 ? lv.SelectedItems[0].Tag as Library.Preset : null; }
  void Pick(bool asNew) {
    var p = Sel(); if (p==null) { MessageBox.Show(this,"Chọn một mẫu trong danh sách.",Text); return; }
    // Setting DialogResult lets the caller of ShowDialog see OK and then read Chosen and AsNew.
    Chosen = p; AsNew = asNew; DialogResult = DialogResult.OK; Close();
  }
}

// Hiện các cấu kiện, tick sẵn hết, cho bỏ bớt rồi bấm Vẽ các mục đã chọn.
public class PickForm : Form {
  public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }
  /// <summary>
  /// Stays empty unless OK is pressed with at least one box ticked.
  /// </summary>
  public List<Mong> Chosen = new List<Mong>();
  public PickForm(List<Mong> items, string title, Mong cur) {
    Text = title; Font = new System.Drawing.Font("Segoe UI", 9f);
    AutoScaleMode = AutoScaleMode.None;
    StartPosition = FormStartPosition.CenterParent; Size = new System.Drawing.Size(Dpi.Px(420), Dpi.Px(520));
    MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
    var lbl = new Label(){ Dock=DockStyle.Top, Height=Dpi.Px(40),
        Padding=new Padding(Dpi.Px(8),Dpi.Px(8),Dpi.Px(8),0),
        Text="Đánh dấu các cấu kiện cần vẽ. Chi tiết được xếp lần lượt từ trên xuống, bắt đầu từ điểm bạn chọn." };
    var cl = new CheckedListBox(){ Dock=DockStyle.Fill, CheckOnClick=true, IntegralHeight=false, Font=new System.Drawing.Font("Segoe UI",10f) };
    // Rows are added in the same order as items, so a checked index maps straight back to items[i]
    // on OK. Beam rows show their spans with spaces turned into plus signs, so "3000 4500" appears
    // as "(3000+4500)".
    foreach (var m in items)
      cl.Items.Add(Defs.Label[m.Type] + " " + m.Name
          + (Defs.IsBeam(m.Type) ? "   (" + m.TS("spans").Replace(" ", "+") + ")" : ""), true);
    var bot = new FlowLayoutPanel(){ Dock=DockStyle.Bottom, Height=Dpi.Px(46), FlowDirection=FlowDirection.RightToLeft, Padding=new Padding(Dpi.Px(6)) };
    Func<string,EventHandler,int,Button> mk = (t,h,w)=>{var b=new Button(){Text=t,Width=Dpi.Px(w),Height=Dpi.Px(30)};b.Click+=h;return b;};
    var can = mk("Hủy",(s,e)=>{DialogResult=DialogResult.Cancel;Close();},70);
    var ok = mk("Vẽ các mục đã chọn",(s,e)=>{
        // CheckedIndices come back in ascending order, so Chosen keeps the order of items.
        Chosen = cl.CheckedIndices.Cast<int>().Select(i=>items[i]).ToList();
        // With nothing ticked the dialog stays open and DialogResult is left unset.
        if (Chosen.Count==0) { MessageBox.Show(this,"Chưa chọn cấu kiện nào.",Text); return; }
        DialogResult=DialogResult.OK;Close();},150);
    // With right-to-left flow the first button added sits at the far right.
    bot.Controls.Add(can);bot.Controls.Add(ok);
    bot.Controls.Add(mk("Bỏ chọn",(s,e)=>{for(int i=0;i<cl.Items.Count;i++)cl.SetItemChecked(i,false);},75));
    bot.Controls.Add(mk("Tất cả",(s,e)=>{for(int i=0;i<cl.Items.Count;i++)cl.SetItemChecked(i,true);},65));
    Controls.Add(cl); Controls.Add(lbl); Controls.Add(bot);
    AcceptButton = ok; CancelButton = can;
  }
}

public class SettingsForm : Form {
  public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }
  /// <summary>
  /// Without the flag the dialog shows the foundation schema.
  /// </summary>
  public SettingsForm(Project prj) : this(prj, false) { }
  // beams: hộp thoại chung cho dầm nối móng — chỉ bảng Dầm.
  public SettingsForm(Project prj, bool beams) {
    Text = beams ? "Thông số chung — phần dầm" : "Thông số chung — phần móng";
    Font = new System.Drawing.Font("Segoe UI", 9f);
    AutoScaleMode = AutoScaleMode.None;
    Size = new System.Drawing.Size(Dpi.Px(480), Dpi.Px(660));
    StartPosition = FormStartPosition.CenterParent;
    MinimizeBox=false;MaximizeBox=false;ShowInTaskbar=false;
    var scroll = new Panel(){ Dock=DockStyle.Fill, AutoScroll=true, Padding=new Padding(10) };
    var tbl = new TableLayoutPanel(){ ColumnCount=2, AutoSize=true, Dock=DockStyle.Top, Padding=new Padding(0,0,14,0) };
    tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    // Missing project keys fall back to the Defs defaults without writing them; a key reaches prj
    // only when a field reports a change.
    Func<string,double> get = k => { double v; return prj.N.TryGetValue(k, out v) ? v : Defs.ProjectN[k]; };
    Func<string,string> gs = k => { string v; return prj.S.TryGetValue(k, out v) ? v : Defs.ProjectS[k]; };
    FieldGen.Build(tbl, beams ? Defs.PSchDam() : Defs.PSch(), get,
        (k,v)=>{ if (k.StartsWith("s") && (k.StartsWith("sDet") || k.StartsWith("sLay")) && v < 1) return;
                 prj.N[k] = v; },
        gs, (k,v)=>{ prj.S[k] = v; });
    scroll.Controls.Add(tbl);
    var btn = new Button(){ Text="Xong", Dock=DockStyle.Bottom, Height=Dpi.Px(36) };
    btn.Click += (s,e)=>Close();
    Controls.Add(scroll); Controls.Add(btn);
  }
}

// Ô nhập số hiện sát móng đang chọn (giống hộp "Nhập số lấy tới lớn" trong
// AutoCAD): gõ 1200 rồi Enter → chiều cao đài đổi ngay, móng vẽ lại.
public static class PvBoxWin {
  /// <summary>
  /// State of the single open editor panel; all four are null when no panel is open.
  /// </summary>
  static Panel cur;
  static Control curHost;
  static PvParam curP;
  static Func<PvParam,double,string> curApply;
  static readonly System.Drawing.Color Amber = System.Drawing.Color.FromArgb(227,164,67);
  public static PvParam OpenParam { get { return curP; } }
  // Một nút pin = nhiều thông số: bật danh sách chọn, rồi
  // mở ô sát nút như thường.
  public static bool Quiet;
  /// <summary>
  /// Kept for TestChoices and TestChoose; Box clears qPs, so one recorded choice can be opened per
  /// Edit.
  /// </summary>
  static List<PvParam> qPs; static System.Drawing.RectangleF qR;
  static Control qHost; static Func<PvParam,double,string> qApply;
  public static void Edit(Control host, System.Drawing.RectangleF r,
      List<PvParam> ps, Func<PvParam,double,string> apply) {
    // Bad arguments are ignored silently.
    if (host == null || ps == null || ps.Count == 0 || apply == null) return;
    if (ps.Count == 1) { Box(host, r, ps[0], apply); return; }
    if (Quiet) { qPs = ps; qR = r; qHost = host; qApply = apply; return; }
    var menu = new ContextMenuStrip();
    menu.Items.Add(new ToolStripMenuItem("Số này trùng nhiều thông số — sửa thông số nào?"){ Enabled=false });
    foreach (var p in ps) { var pp = p;
      menu.Items.Add(p.Label + "  = " + p.ShowText + " " + p.ShowUnit, null,
        (s,e)=>host.BeginInvoke((Action)(()=>Box(host, r, pp, apply))));
    }
    menu.Show(host, System.Drawing.Point.Round(new System.Drawing.PointF(r.Left, r.Bottom + 2)));
  }
  public static void Box(Control host, System.Drawing.RectangleF r, PvParam p, Func<PvParam,double,string> apply) {
    // Closes any open panel first, so only one editor exists at a time.
    Close(); qPs = null;
    var pn = new Panel(){ BackColor=System.Drawing.Color.FromArgb(43,50,58), Padding=new Padding(5), BorderStyle=BorderStyle.FixedSingle };
    var lb = new Label(){ Text=p.Label+" ("+p.ShowUnit+")", AutoSize=true, ForeColor=Amber,
        Font=new System.Drawing.Font("Segoe UI",8.5f,System.Drawing.FontStyle.Bold), Location=new System.Drawing.Point(4,3) };
    var tb = new TextBox(){ Text=p.ShowText, Width=Dpi.Px(120), Location=new System.Drawing.Point(4,4+lb.PreferredHeight+2) };
    // The error label shares the hint's position; the Enter handler hides the hint when it shows
    // an error.
    var er = new Label(){ AutoSize=true, ForeColor=System.Drawing.Color.FromArgb(255,120,110),
        Font=new System.Drawing.Font("Segoe UI",8f), Location=new System.Drawing.Point(4,tb.Bottom+3), Visible=false };
    var hint = new Label(){ Text="Enter = áp dụng · Esc = thôi", AutoSize=true, ForeColor=System.Drawing.Color.FromArgb(150,160,170),
        Font=new System.Drawing.Font("Segoe UI",7.5f), Location=new System.Drawing.Point(4,tb.Bottom+3) };
    pn.Controls.Add(lb); pn.Controls.Add(tb); pn.Controls.Add(hint); pn.Controls.Add(er);
    // Width is the widest of label, hint and text box plus 12: with 90, 140 and 120 the width is
    // 152.
    int pw = Math.Max(Math.Max(lb.PreferredWidth, hint.PreferredWidth), tb.Width) + 12;
    int ph = tb.Bottom + hint.PreferredHeight + 8;
    pn.Size = new System.Drawing.Size(pw, ph);
    // Clamps horizontally inside the host: a host 500 wide with pw 152 and r.Left 420 gives 348,
    // and a host narrower than the panel gives 0.
    int px = (int)Math.Max(0, Math.Min(host.Width-pw, r.Left));
    int py = (int)(r.Bottom + 4);
    // If the panel would run past the bottom of the host, it flips above the rectangle, but never
    // above 0.
    if (py + ph > host.Height) py = (int)Math.Max(0, r.Top - ph - 4);
    pn.Location = new System.Drawing.Point(px, py);
    tb.KeyDown += (s,e)=>{
      if (e.KeyCode == Keys.Return) { e.SuppressKeyPress=true;
        // On failure the message stays on screen and the text is selected for retyping; on success
        // Commit has already closed the panel.
        var m = Commit(tb.Text);
        if (m != null) { er.Text = m; er.Visible = true; hint.Visible = false; tb.SelectAll(); }
      } else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress=true; Close(); }
    };
    tb.Enter += (s,e)=>{ if (Preview.KeepFocus != null) Preview.KeepFocus(true); };
    tb.Leave += (s,e)=>{ if (Preview.KeepFocus != null) Preview.KeepFocus(false);
      // Closing on Leave is deferred and happens only if this panel is still current, so a newer
      // box opened meanwhile survives.
      host.BeginInvoke((Action)(()=>{ if (ReferenceEquals(cur, pn)) Close(); })); };
    // State is set before the Quiet return, so Commit works with no panel on screen.
    cur = pn; curHost = host; curP = p; curApply = apply;
    if (Quiet) return;
    host.Controls.Add(pn);
    pn.BringToFront(); tb.Focus(); tb.SelectAll();
  }
  public static void Close() {
    // Copies and clears the statics before disposing, so a reentrant Close finds nothing to close;
    // the host is invalidated to repaint.
    var pn = cur; var host = curHost;
    cur = null; curHost = null; curP = null; curApply = null;
    if (pn != null) { if (pn.Parent != null) pn.Parent.Controls.Remove(pn);
        pn.Dispose(); if (host != null) host.Invalidate(); }
  }
  /// <summary>
  /// Returns null on success and otherwise an error text. The apply callback signals acceptance by
  /// returning null, and any exception it throws becomes the message, which leaves the box open.
  /// </summary>
  public static string Commit(string text) {
    var p = curP; var apply = curApply;
    if (p == null || apply == null) return "Không có ô.";
    double v;
    if (!p.TryParse(text, out v))
      return !p.Signed || p.Mapped ? "Số không hợp lệ (cần số dương)." : "Số không hợp lệ.";
    string m; try { m = apply(p, v); } catch (Exception ex) { m = ex.Message; }
    if (m == null) Close();
    return m;
  }
  // Cổng thử nghiệm: chọn một dòng trong hộp như bấm vào nó, xem vùng nào đang
  // sửa, rồi gõ một số qua đúng đường mà ô hộp gọi.
  public static int TestChoices { get { return qPs == null ? 0 : qPs.Count; } }
  /// <summary>
  /// Opens the i-th recorded choice through Box, the same path a menu click takes; it returns false
  /// for an index out of range or when nothing was recorded.
  /// </summary>
  public static bool TestChoose(int i) {
    if (qPs == null || i < 0 || i >= qPs.Count) return false;
    Box(qHost, qR, qPs[i], qApply);
    return curP != null;
  }
  /// <summary>
  /// Sends text through the same Commit that the Enter key uses.
  /// </summary>
  public static string TestCommit(string text) { return Commit(text); }
}
}
