using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static TorvoLia.Tests.TestKit;

namespace TorvoLia.Tests
{
    /// <summary>The plug-in's AI bridge (AINOI, every op through `dalmerix-ai call`), the chat panel (TROLYAI, AIVUNG,
    /// vnm-ai-*), AINHAN, the palettes, the architecture UI bridge (ktui-*, vnm-kt-xlsx), XEM3D and NHOM / MENUDT / RIB,
    /// run from acad.exe as a user does. Bridge runs feed acad.exe through standard input (no script file, so the
    /// bridge may send its runs), with dalmerix-ai called beside it.</summary>
    public class AiBridgeTests
    {
        // ── shared preparation ──
        // Three pads M1 on y = 0 (x = 0, 4000, 7000), then the pad's detail drawing at (0,-10000).
        const string Pads = "-QLM\nDon\nM1\nA=2200\nB=2000\n\nDM\nM1\n0,0\n4000,0\n7000,0\n\n";
        const string Detail = "CTM\nM1\n0,-10000\n";
        const string BridgeOn = "AINOI\nBat\n";

        static int Num(Dictionary<string, object> d, string k) { return Convert.ToInt32(d[k]); }
        static List<Dictionary<string, object>> Items(object o) { return J.Arr(o).Select(J.Obj).ToList(); }

        /// <summary>acad.exe fed through standard input (AcadLive); dalmerix-ai run with the same HOME and AI folder;
        /// on Dispose acad.exe quits and the chat agents this run started are ended.</summary>
        sealed class Live : AcadLive
        {
            int marks;

            public Live(string home = null) : this(home ?? Repo.NewDir("live"), 0) { }
            Live(string home, int _) : base(home, new Dictionary<string, string> { { "DALMERIX_AI_DIR", Path.Combine(home, "ai") }, { "DALMERIX_AI_DEMO", "1" },
                { "TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName } }) { }

            /// <summary>Waits until all that was sent has run: a (ktui-version) mark and its answer.</summary>
            public string Sync()
            {
                int m = ++marks;
                Send("(ktui-version)");
                Wait(() => Regex.Matches(Out, "\"VNM-UI 1.0\"").Count >= m, "the command line");
                return Out;
            }
            /// <summary>Turns the bridge on and waits for its file.</summary>
            public string BridgeFile()
            {
                Send(BridgeOn);
                string f = null;
                Wait(() => (f = Directory.Exists(Env["DALMERIX_AI_DIR"]) ? Directory.GetFiles(Env["DALMERIX_AI_DIR"], "bridge_autocad_*.json").FirstOrDefault() : null) != null, "the bridge file");
                return f;
            }

            public Ran Ai(params string[] args) { return Proc.Mono(Repo.AiExe, args, null, Home, Env, 200000); }
            /// <summary>dalmerix-ai call: the tool's JSON answer (its last line); the call must succeed.</summary>
            public object CallAny(string tool, string json = "{}")
            {
                var r = Ai("call", tool, json);
                Assert.True(r.Code == 0, tool + " " + json + "\n" + r + "\n--- acad\n" + Out);
                return J.Parse(r.Out.Trim().Split('\n').Last());
            }
            public Dictionary<string, object> Call(string tool, string json = "{}") { return J.Obj(CallAny(tool, json)); }

            /// <summary>The dalmerix-ai serve processes of this run (their AI folder is this run's).</summary>
            public List<int> Agents()
            {
                var l = new List<int>();
                foreach (var d in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                    try
                    {
                        string cmd = File.ReadAllText(Path.Combine(d, "cmdline")), env = "\0" + File.ReadAllText(Path.Combine(d, "environ"));
                        if (cmd.Contains("dalmerix-ai.exe\0serve") && env.Contains("\0DALMERIX_AI_DIR=" + Env["DALMERIX_AI_DIR"] + "\0")) l.Add(pid);
                    }
                    catch (Exception) { }
                }
                return l;
            }

            public override void Dispose()
            {
                base.Dispose();
                foreach (int pid in Agents()) try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }
        }

        // ── the bridge, read tools ──
        [Fact]
        public void Ainoi_bridge_answers_dalmerix_ai_with_the_drawing()
        {
            using (var s = new Live())
            {
                s.BridgeFile();
                s.Send(Pads + Detail); s.Sync();
                Assert.Matches(@"^AutoCAD \(pid \d+\)  cổng 478[23]\d  AutoCAD ", s.Ai("apps").Out);

                var info = s.Call("acad_info");
                int total = Num(info, "model_entities");
                Assert.True(total > 100, "the pads and their detail: " + total);
                Assert.Equal(3, Num(J.Obj(info["model_by_type"]), "INSERT"));

                var pads = s.Call("acad_entities", "{\"type\":\"INSERT\"}");
                Assert.Equal(3, Num(pads, "total"));
                var items = Items(pads["items"]);
                Assert.All(items, x => Assert.Equal("DALMERIX_M1", x["block"]));
                Assert.Equal(new[] { 0.0, 4000, 7000 }, items.Select(x => Convert.ToDouble(J.Arr(x["position"])[0])).OrderBy(x => x));

                var layers = Items(s.CallAny("acad_layers"));
                Assert.Contains(layers, l => (string)l["name"] == "KC-THEP" && Num(l, "model_entities") > 0);
                Assert.Equal(total, layers.Sum(l => Num(l, "model_entities")));

                string h0 = (string)items[0]["handle"], h1 = (string)items[1]["handle"];
                var sel = s.Call("acad_select", "{\"handles\":[\"" + h0 + "\",\"" + h1 + "\",\"FFFFF\"]}");
                Assert.Equal(2, Num(sel, "selected")); Assert.Equal(3, Num(sel, "requested"));
                var picked = s.Call("acad_selection");
                Assert.Equal(2, Num(picked, "count"));
                Assert.Equal(new[] { h0, h1 }.OrderBy(x => x), Items(picked["items"]).Select(x => (string)x["handle"]).OrderBy(x => x));

                // A screenshot of the drawing's extents: a PNG of the asked size with the drawing on it.
                var shot = s.Call("acad_screenshot", "{\"zoom\":\"extents\",\"width\":400,\"height\":300}");
                Assert.Equal(400, Num(shot, "width"));
                using (var png = new Bitmap(Path.Combine(s.Home, "tmp", "dalmerix_ai_acad_screenshot.png")))
                {
                    Assert.Equal(new Size(400, 300), png.Size);
                    int ink = 0;
                    for (int y = 0; y < png.Height; y++) for (int x = 0; x < png.Width; x++) if (png.GetPixel(x, y).GetBrightness() < 0.5f) ink++;
                    Assert.True(ink > 500, "drawn pixels: " + ink);
                }
            }
        }

        // ── the bridge, Dalmerix tools: the drawing, the layout file saved by the plug-in, the plan generator ──
        [Fact]
        public void Dalmerix_tools_read_the_drawing_and_the_layout_file()
        {
            using (var s = new Live())
            {
                s.BridgeFile();
                string mbtd = Path.Combine(s.Home, "nha pho.mbtd");
                s.Send(Pads + "(vnm-mbtd-set \"W=5000;D=18000\")\n(vnm-mbtd-edit \"OPEN\")\n(vnm-mbtd-edit \"FROM\")\n(vnm-mbtd-edit \"SAVE\" \"" + mbtd + "\")\n");
                s.Sync();
                Assert.True(File.Exists(mbtd), s.Out);

                var plan = s.Call("dalmerix_plan");
                Assert.Equal(0, Num(J.Obj(plan["counts"]), "walls"));
                Assert.Contains("Không thấy tường / phòng Dalmerix", (string)plan["hint"]);

                // The pads stand on layer 0 without data of their own: the audit finds them.
                var pads = Items(s.Call("acad_entities", "{\"type\":\"INSERT\"}")["items"]).Select(x => (string)x["handle"]).OrderBy(x => x).ToList();
                var audit = s.Call("dalmerix_audit");
                var l0 = Items(audit["groups"]).Single(g => (string)g["code"] == "LAYER0");
                Assert.Equal(pads, Items(l0["items"]).SelectMany(i => J.Arr(i["handles"]).Cast<string>()).OrderBy(x => x));
                Assert.Equal(Num(audit, "total"), J.Obj(audit["by_level"]).Values.Sum(v => Convert.ToInt32(v)));

                // Estimate and regulation check of the saved 5 × 18 m house.
                string file = "\"file\":" + J.Write(mbtd);
                var est = s.Call("dalmerix_estimate", "{" + file + "}");
                Assert.Equal("5 × 18 m", est["lo"]);
                var rows = Items(est["hang_muc"]);
                Assert.Equal("Móng (móng đơn)", rows[0]["hang_muc"]);
                Assert.Equal(27.0, Convert.ToDouble(rows[0]["dien_tich_quy_doi_m2"]), 2);        // 90 m² × 0.3
                double sum = rows.Sum(r => Convert.ToDouble(r["dien_tich_quy_doi_m2"]));
                Assert.Equal(Math.Round(sum, 2), Convert.ToDouble(est["tong_quy_doi_m2"]), 1);
                Assert.Equal(Math.Round(Convert.ToDouble(est["tong_quy_doi_m2"]) * 3.6), Convert.ToDouble(J.Obj(est["phan_tho"])["thanh_tien_trieu"]), 0);
                var reg = s.Call("dalmerix_regulation", "{" + file + ",\"road\":12}");
                var density = Items(reg["kiem_tra"]).Single(c => (string)c["muc"] == "Mật độ xây dựng thuần");
                Assert.Equal("≤ 100 % (lô 90 m²)", density["gioi_han"]);
                // Without a layout file the tools say what they need.
                Assert.Contains("Bản vẽ chưa liên kết file .mbtd", s.Ai("call", "dalmerix_estimate").Out);

                // A plan proposal, then its layout checked as dalmerix_mbtd takes it.
                var prop = s.Call("dalmerix_mbtd_propose", "{\"lot\":[5000,18000],\"floors\":[\"khach,bep\"]}");
                Assert.True((bool)prop["ok"], J.Write(prop));
                var first = J.Obj(J.Arr(prop["proposals"])[0]);
                Assert.Equal(1, Num(first, "index"));
                Assert.True(File.Exists(Path.Combine(s.Home, "tmp", "dalmerix_ai_dalmerix_mbtd_propose.png")));
                var layout = J.Obj(first["layout"]); layout["check_only"] = true;
                var check = s.Call("dalmerix_mbtd", J.Write(layout));
                Assert.True((bool)check["ok"], J.Write(check));
                Assert.Equal(new object[] { 5000, 18000 }, J.Arr(check["lot"]).Select(x => (object)Convert.ToInt32(x)).ToArray());

                // The layout link of the drawing (dalmerix_mbtd_link, through dalmerix_to_sketchup): none yet.
                Assert.Contains("chưa liên kết file .mbtd", s.Ai("call", "dalmerix_to_sketchup").Out);
                var lib = s.Call("dalmerix_lib");
                Assert.Equal(0, Num(lib, "total_blocks"));
                Assert.Contains("Không tìm thấy thư viện", (string)lib["note"]);
            }
        }

        /// <summary>Starts a bridge run in the background and waits until acad.exe has it: the run's id (from its
        /// command-line marker) and its answer to come. The stand-in has no LISP engine, so the line the bridge
        /// sends ends at that boundary; the test then plays AutoLISP's part with the plug-in's own functions.</summary>
        static Task<Ran> Begin(Live s, string tool, string json, out string id)
        {
            var rx = new Regex(@"\[Trợ lý AI\] #(\d+):");
            int before = rx.Matches(s.Out).Count;
            var t = Task.Run(() => s.Ai("call", tool, json));
            s.Wait(() => Reached(s, rx, before), tool + " to reach acad.exe");
            id = rx.Matches(s.Out).Cast<Match>().Last().Groups[1].Value;
            return t;
        }
        // The latest run's line has been rejected at the command line.
        static bool Reached(Live s, Regex rx, int before)
        {
            string o = s.Out; var m = rx.Matches(o);
            return m.Count > before && o.IndexOf("; error: no function definition: EVAL\n", m[m.Count - 1].Index, StringComparison.Ordinal) > 0;
        }
        static Dictionary<string, object> Answer(Ran r) { return J.Obj(J.Parse(r.Out.Trim().Split('\n').Last())); }

        [Fact]
        public void Run_lisp_reaches_the_lisp_boundary_and_returns_through_vnm_ai_ret()
        {
            using (var s = new Live())
            {
                s.BridgeFile();
                s.Send(Pads); s.Sync();
                // Nothing answers the run: it ends after its timeout with the command line's own lines.
                var w = s.Call("acad_run_lisp", "{\"code\":\"(+ 1 2)\",\"timeout\":5}");
                Assert.Equal("WAITING", w["status"]);
                Assert.StartsWith("Chưa xong sau 5 s", (string)w["message"]);
                Assert.Contains("; error: no function definition: EVAL", J.Arr(w["output"]).Cast<string>());

                // AutoLISP's part of a run: read the wrapper and the code, run it (here: a DM the code would do),
                // ask whether anything changed, report the result.
                string id;
                var run = Begin(s, "acad_run_lisp", "{\"code\":\"(command \\\"_.LINE\\\" \\\"0,0\\\" \\\"100,0\\\" \\\"\\\") ; vẽ\",\"agent\":\"ve\"}", out id);
                s.Send("(vnm-ai-wrap \"" + id + "\")\n(vnm-ai-code \"" + id + "\")\nDM\nM1\n0,5000\n\n(vnm-ai-empty \"" + id + "\")\n(vnm-ai-ret \"" + id + "\" \"OK\" \"nil\")\n");
                Assert.Equal(0, run.Result.Code);
                var r = Answer(run.Result);
                string o = s.Out;
                Assert.Contains("(vl-catch-all-apply (function (lambda () (eval (read (vnm-ai-code \\\"" + id + "\\\")))))", o);
                Assert.Contains("(vnm-ai-code \"" + id + "\")\n\"(progn\\n(command \\\"_.LINE\\\" \\\"0,0\\\" \\\"100,0\\\" \\\"\\\") \\n\\n)\"", o);
                Assert.Contains("(vnm-ai-empty \"" + id + "\")\nnil", o);
                Assert.Equal("OK", r["status"]); Assert.Equal("nil", r["result"]); Assert.Equal("ve", r["agent"]);
                var ch = J.Obj(r["changes"]);
                Assert.Equal(1, Num(ch, "added")); Assert.Equal(1, Num(J.Obj(ch["types"]), "INSERT"));
                Assert.Contains("Đã đặt 1 móng đơn M1. Số lượng móng tự đếm theo bản vẽ.", J.Arr(r["output"]).Cast<string>());

                // A drawing op needs vnm:ai-do of VNM_AI.lsp; without it the code's own fallback list is the result.
                var walls = Begin(s, "dalmerix_walls", "{\"walls\":[{\"points\":[[0,0],[5000,0]],\"thickness\":220}]}", out id);
                s.Send("(vnm-ai-code \"" + id + "\")");
                s.Sync();
                Match code = Regex.Match(s.Out, @"\(if vnm:ai-do \(vnm:ai-do \(function \(lambda \(\) \(vnm:ai-walls \(list \(list \(list \(list 0 0\) \(list 5000 0\)\) 220 0 nil 0\)\) nil \(list \)\)\)\)\) \(list \\""ERR\\"" \\""([^\\]+)\\""\)\)");
                Assert.True(code.Success, s.Out);
                s.Send("(vnm-ai-ret \"" + id + "\" \"OK\" " + Q("(\"ERR\" \"" + code.Groups[1].Value + "\")") + ")");
                // An ERR result is a tool error for dalmerix-ai (exit code 1).
                Assert.Equal(1, walls.Result.Code);
                var wr = Answer(walls.Result);
                Assert.Equal("ERR", wr["status"]);
                Assert.Equal("Dalmerix chưa nạp VNM_AI.lsp (bản Dalmerix cũ / chưa có bản quyền) — cài Dalmerix mới.", wr["message"]);
            }
        }

        [Fact]
        public void Undo_and_cancel_through_the_bridge()
        {
            using (var s = new Live())
            {
                s.BridgeFile();
                s.Send(Pads); s.Sync();
                s.Send(Detail); s.Sync();
                Assert.True(Num(s.Call("acad_info"), "model_entities") > 100);
                // acad_undo sends UNDO 1: the detail drawing (the last command) goes, the three pads stay.
                var u = s.Call("acad_undo");
                Assert.Equal("OK", u["status"]);
                Assert.Equal(new[] { "Command: _.UNDO", "Enter the number of operations to undo <1>: 1", "CTM" }, J.Arr(u["output"]).Cast<string>());
                var left = s.Call("acad_info");
                Assert.Equal(3, Num(left, "model_entities"));
                Assert.Equal(3, Num(J.Obj(left["model_by_type"]), "INSERT"));
                u = s.Call("acad_undo", "{\"steps\":9}");
                Assert.Contains("Everything has been undone", J.Arr(u["output"]).Cast<string>());
                Assert.Equal(0, Num(s.Call("acad_info"), "model_entities"));

                Assert.Equal("\"đã gửi Esc\"", s.Ai("call", "acad_cancel").Out.Trim());
                s.Sync();
                Assert.Contains("Command: *Cancel*\nCommand: *Cancel*\n", s.Out);
            }
        }

        // ── the chat panel ──
        /// <summary>Asks the chat panel (vnm-ai-chat-snap) and waits for the panel's last item to hold text.</summary>
        static string Ask(Live s, string png, string question, string expect)
        {
            s.Send("(vnm-ai-chat-snap " + Q(png) + " " + Q(question) + ")");
            string state = null;
            s.Wait(() =>
            {
                s.Send("(vnm-ai-chat-ui \"state\")");
                Thread.Sleep(400);
                var m = Regex.Matches(s.Out, "Command: \\(vnm-ai-chat-ui \"state\"\\)\n(\"[^\n]*)\n");
                state = m.Count > 0 ? m[m.Count - 1].Groups[1].Value : "";
                return state.Contains("busy=False") && state.Contains(expect);
            }, "the chat answer");
            return state;
        }

        [Fact]
        public void Trolyai_chat_turn_through_serve_runs_a_tool_on_the_drawing()
        {
            using (var s = new Live())
            {
                s.Send(Pads + "TROLYAI\n");
                s.Sync();
                string png = Path.Combine(s.Home, "chat.png");
                // The demo back-end of serve runs the tool named in the question through the bridge.
                string st = Ask(s, png, "cho xem acad_layers", "Kết quả acad_layers");
                Assert.Contains("session=acad:tmp:", st);
                Assert.Contains("title=Trợ lý AI · Drawing1.dwg", st);
                Assert.Contains("| last=Label:\\n\\nKết quả acad_layers: [{\\\"name\\\":\\\"0\\\"", st);
                Assert.Contains("KC-BT", st);
                Assert.True(File.Exists(png));
                // One agent serves the panel, recorded in agent.json.
                var agents = s.Agents();
                Assert.Single(agents);
                Assert.Equal(agents[0], Num(J.Obj(J.Parse(File.ReadAllText(Path.Combine(s.Home, "ai", "agent.json")))), "pid"));
                // The panel's buttons and its history: the same conversation comes back from serve.
                s.Send("(vnm-ai-chat-ui \"refresh\")\n(vnm-ai-chat-ui \"quick\" \"không có nút này\")\n(vnm-ai-chat-draft \"keep\")");
                s.Sync();
                Assert.Contains("(vnm-ai-chat-ui \"quick\" \"không có nút này\")\n\"\"", s.Out);
            }
        }

        // A turn that changed the drawing leaves a Keep / Discard card; Discard ("drop") undoes the turn's steps.
        [Fact]
        public void Chat_draft_discard_undoes_the_turn()
        {
            using (var s = new Live())
            {
                s.Send(Pads + "TROLYAI\n");
                s.Sync();
                var rx = new Regex(@"\[Trợ lý AI\] #(\d+):");
                s.Send("(vnm-ai-chat-snap " + Q(Path.Combine(s.Home, "c.png")) + " " + Q("chạy acad_run_lisp {\"code\":\"(ve-mong)\"}") + ")");
                s.Wait(() => Reached(s, rx, 0), "the chat's run");
                string id = rx.Match(s.Out).Groups[1].Value;
                // AutoLISP's part: the code places one more pad.
                s.Send("DM\nM1\n0,5000\n\n(vnm-ai-ret \"" + id + "\" \"OK\" \"nil\")");
                s.Wait(() => { s.Send("(vnm-ai-chat-ui \"state\")"); Thread.Sleep(300); return Regex.IsMatch(s.Out, "busy=False [^\n]*last=AiDraftBar"); }, "the draft card");
                s.Send("(vnm-ai-chat-draft \"drop\")"); s.Sync();
                Assert.Contains("(vnm-ai-chat-draft \"drop\")\n\"Claude vừa sửa bản vẽ: thêm 1 (1 bước Undo). Phần mới đang tô sáng.\"", s.Out);
                s.Wait(() => s.Out.Contains("UNDO 1\nCommand: _.UNDO\nEnter the number of operations to undo <1>: 1\nDM\n"), "the undo");
                s.BridgeFile();
                var info = s.Call("acad_info");
                Assert.Equal(3, Num(J.Obj(info["model_by_type"]), "INSERT"));
                // A second press finds no card.
                s.Send("(vnm-ai-chat-draft \"drop\")"); s.Sync();
                Assert.Contains("(vnm-ai-chat-draft \"drop\")\n\"\"", s.Out);
            }
        }

        [Fact]
        public void Aivung_attaches_the_region_to_the_chat()
        {
            using (var s = new Live())
            {
                s.Send(Pads + "AIVUNG\n3000,-1500\n8500,1500\n");
                s.Sync();
                // The panel attaches the picture and the list of the region, and starts the question.
                s.Wait(() => { s.Send("(vnm-ai-chat-ui \"state\")"); Thread.Sleep(300); return s.Out.Contains("files=2 | input=Ở vùng anh vừa khoanh: "); }, "the attached files");
                string dir = Path.GetDirectoryName(Directory.GetFiles(Path.Combine(s.Home, "ai", "uploads"), "vung_khoanh.txt", SearchOption.AllDirectories).Single());
                string txt = File.ReadAllText(Path.Combine(dir, "vung_khoanh.txt"));
                Assert.StartsWith("VÙNG NGƯỜI DÙNG KHOANH TRÊN BẢN VẼ (toạ độ WCS, mm): [3000, -1500, 8500, 1500] — rộng 5500 × cao 3000 mm.", txt);
                // The pads at x = 4000 and 7000 lie in the region, the one at 0 does not.
                var ents = J.Obj(J.Parse(txt.Substring(txt.IndexOf("(acad_entities, tối đa 150):\n") + 29)));
                Assert.Equal(2, Num(J.Obj(ents["by_type"]), "INSERT"));
                using (var b = new Bitmap(Path.Combine(dir, "vung_khoanh.png"))) Assert.Equal(1400, b.Width);
            }
        }

        [Fact]
        public void Ainhan_switches_the_agent_labels()
        {
            var r = Acad.Run("AINHAN\nBat\n120\n(vnm-ai-nhan \"state\")\nAINHAN\nXoa\nAINHAN\n\n(vnm-ai-nhan \"on\" 40)\n(vnm-ai-nhan \"off\")\n");
            Assert.Contains("Nhãn agent [Bat/Tat/Xoa] <Bat>: Bat", r.Out);
            Assert.Contains("Đã bật nhãn agent: lệnh AI có tên agent hiện nhãn màu tại chỗ vừa vẽ, trễ 120 ms giữa các lệnh", r.Out);
            Assert.Contains("Cầu nối AI đang TẮT — gõ AINOI → Bat.", r.Out);
            Assert.Contains("(vnm-ai-nhan \"state\")\n\"ON delay=120\"", r.Out);
            Assert.Contains("Đã xóa nhãn agent đang hiện.", r.Out);
            // Enter switches to the other state: off.
            Assert.Contains("Nhãn agent [Bat/Tat/Xoa] <Tat>: \nĐã tắt nhãn agent", r.Out);
            Assert.Contains("(vnm-ai-nhan \"on\" 40)\n\"ON delay=40\"", r.Out);
            Assert.Contains("(vnm-ai-nhan \"off\")\n\"OFF delay=40\"", r.Out);
        }

        [Fact]
        public void Ainoi_bridge_starts_again_with_acad_until_switched_off()
        {
            string home = Repo.NewDir("live");
            string dir = Path.Combine(home, "ai");
            var r = Acad.Run("AINOI\nBat\n(vnm-ai-start)\n", home, new Dictionary<string, string> { { "DALMERIX_AI_DIR", dir } });
            var port = Regex.Match(r.Out, @"Cầu nối Trợ lý AI: 127\.0\.0\.1:(\d+) \(tự bật lại khi mở AutoCAD\)\.").Groups[1].Value;
            Assert.Contains("Command: (vnm-ai-start)\n" + port + ".0\n", r.Out);
            // Quitting keeps the flag and removes the bridge file.
            Assert.True(File.Exists(Path.Combine(dir, "bridge_autocad_on.flag")));
            Assert.Empty(Directory.GetFiles(dir, "bridge_autocad_*.json"));
            using (var s = new Live(home))
            {
                s.Wait(() => Directory.GetFiles(dir, "bridge_autocad_*.json").Length == 1, "the bridge to start by itself");
                Assert.Contains("  cổng ", s.Ai("apps").Out);
                Assert.Equal("Drawing1.dwg", s.Call("acad_info")["doc"]);
                s.Send("AINOI\n\n"); s.Sync();
                Assert.Contains("Cầu nối Trợ lý AI đang BẬT (cổng ", s.Out);
                Assert.Contains("Đã tắt cầu nối Trợ lý AI.", s.Out);
                Assert.Empty(Directory.GetFiles(dir, "bridge_autocad_*"));
                Assert.Equal("", s.Ai("apps").Out.Trim());
            }
        }

        // ── palettes ──
        [Fact]
        public void Palettes_show_every_group_and_snap_a_pane()
        {
            string home = Repo.NewDir("pal");
            string dcl = Path.Combine(home, "thu.dcl");
            File.WriteAllText(dcl, Dcl);
            var groups = new[] { "Chung", "Thiết kế", "Trục - Cột", "Tường", "Cửa", "Phòng - Sàn - Trần", "Nội thất", "Tiện ích", "Chi tiết", "DIM - Ghi chú", "Khối lượng", "Bảng thống kê", "Hồ sơ", "Điện nước" };
            var sb = new StringBuilder("(vnm-pal-show)\n");
            foreach (var g in groups) sb.Append("(vnm-pal-show \"" + g + "\")\n");
            sb.Append("(vnm-pal-data \"materials\" \"(\\\"Gạch\\\" \\\"BT\\\")\")\n(vnm-pal-data \"thick\" \"0.25\")\n(vnm-pal-data \"prefs:kt_wall\" \"\")\n");
            sb.Append("(vnm-pal-form \"thu\" \"Chung\" 0 " + Q("(\"" + dcl + "\" nil nil nil nil nil \"thu\")") + ")\n");
            sb.Append("(vnm-pal-snap \"Cửa\" \"" + Path.Combine(home, "cua.png") + "\")\n(vnm-pal-snap \"Khối lượng\" \"" + Path.Combine(home, "kl.png") + "\")\n");
            var r = Acad.Run(sb.ToString(), home);
            Assert.Equal(groups.Length + 7, Regex.Matches(r.Out, @"\)\nT\n").Count);
            Assert.True(File.Exists(Path.Combine(home, ".config", "TorvoLia", "blv_seen.flag")));
            foreach (string f in new[] { "cua.png", "kl.png", "kl_xem.png" })
                using (var b = new Bitmap(Path.Combine(home, f))) Assert.True(b.Width > 100 && b.Height > 100, f);
            // Without its arguments a snap is refused (nil).
            Assert.Contains("(vnm-pal-snap)\nnil", Acad.Run("(vnm-pal-snap)\n").Out);
        }

        // ── the architecture UI bridge ──
        const string Dcl = "thu : dialog {\n  label = \"Thử\";\n  : edit_box { key = \"w\"; label = \"Rộng\"; value = \"120\"; edit_width = 8; }\n"
            + "  : toggle { key = \"opt\"; label = \"Chọn\"; value = \"1\"; }\n  : radio_row { key = \"kieu\";\n    : radio_button { key = \"a\"; label = \"A\"; value = \"1\"; }\n"
            + "    : radio_button { key = \"b\"; label = \"B\"; }\n  }\n  ok_cancel;\n}\n";

        [Fact]
        public void Ktui_dcl_dialog_from_a_dcl_file()
        {
            string home = Repo.NewDir("ktui");
            string dcl = Path.Combine(home, "thu.dcl"), png = Path.Combine(home, "hop.png");
            File.WriteAllText(dcl, Dcl);
            // VNM_UI_HIDDEN runs the dialog's own action script without showing it; the ktui-dcl-event handler
            // lives in the KT LISP (not in this repository), so the script here only sets a value, ends the
            // dialog (D 1) and takes a picture of it.
            var env = new Dictionary<string, string> { { "VNM_UI_HIDDEN", "1" }, { "VNM_UI_SHOT", home } };
            var r = Acad.Run("(ktui-version)\n(ktui-dcl-open \"" + dcl + "\" \"thu\")\n(ktui-dcl-show \"V\" \"w\" \"150\" \"D\" 1 \"A\" 1 \"shot\" \"" + png + "\" \"\")\n"
                + "(ktui-dcl-show)\n(ktui-dcl-open \"" + dcl + "\" \"thu\")\n(ktui-dcl-close)\n(ktui-dcl-show)\n(ktui-dcl-open \"" + dcl + "\" \"khac\")\n(vnm-ui-trace \"xong\")\n"
                + "(ktui-browse '((\"title\" \"Cửa\") (\"records\" ((1 \"D\" 0 1 \"Cửa đi\" \"\" \"900x2200\" \"CUA\" \"cua\" \"Cửa\" (\"x\"))))))\n", home, env);
            Assert.Contains("(ktui-version)\n\"VNM-UI 1.0\"", r.Out);
            Assert.Contains("\n((\"w\" \"edit_box\" \"\" \"120\" 1 0 0) (\"opt\" \"toggle\" \"\" \"1\" 1 0 0) (\"kieu\" \"radio_row\" \"\" \"a\" 1 0 0) (\"a\" \"radio_button\" \"kieu\" \"1\" 1 0 0) (\"b\" \"radio_button\" \"kieu\" \"0\" 1 0 0) (\"accept\" \"button\" \"\" \"\" 1 0 0) (\"cancel\" \"button\" \"\" \"\" 1 0 0))\n", r.Out);
            Assert.Contains(png + "\" \"\")\n1\n", r.Out);
            using (var b = new Bitmap(png)) Assert.True(b.Width > 100 && b.Height > 50);
            // Each open serves one show; a close drops the open dialog.
            Assert.Equal(2, Regex.Matches(r.Out, @"\(ktui-dcl-show\)\n""ktui-dcl-show: chua mo hop thoai""").Count);
            Assert.Contains("\"ktui-dcl-open: khong co hop thoai khac trong thu.dcl\"", r.Out);
            Assert.Contains("\"ktui-browse: Input string was not in a correct format.\"", r.Out);
            string trace = File.ReadAllText(Path.Combine(home, "ui_trace.txt"));
            Assert.Matches(@"kich ban thu: shot [^\n]*hop\.png \n[^\n]* tra ve \(an\) thu status=1\n[^\n]* LISP xong", trace.Replace("\r", ""));
        }

        // AutoCAD's ok_cancel_help_info cluster ends in an Info button keyed "info".
        [Fact]
        public void Ktui_dcl_ok_cancel_help_info_has_the_info_button()
        {
            string home = Repo.NewDir("ktui");
            string dcl = Path.Combine(home, "hoi.dcl");
            File.WriteAllText(dcl, "hoi : dialog {\n  label = \"Hỏi\";\n  ok_cancel_help_info;\n}\n");
            var r = Acad.Run("(ktui-dcl-open " + Q(dcl) + " \"hoi\")\n", home);
            Assert.Contains("\n((\"accept\" \"button\" \"\" \"\" 1 0 0) (\"cancel\" \"button\" \"\" \"\" 1 0 0) (\"help\" \"button\" \"\" \"\" 1 0 0) (\"info\" \"button\" \"\" \"\" 1 0 0))\n", r.Out);
        }

        [Fact]
        public void Kt_xlsx_exports_the_quantities_and_updates_the_file()
        {
            string home = Repo.NewDir("ktxl");
            string xl = Path.Combine(home, "kl.xlsx");
            const string data = "'((\"TẦNG 1\" 1 \"Xây tường 220\" \"m3\" ((\"Trục A\" 5.0 0.22 3.3 nil nil) (\"Trục B\" 4.0 0.22 3.3 2 nil))) (\"TẦNG 2\" 2 \"Cửa đi D1\" \"cửa\" ((\"D1\" nil nil nil 3 nil))))";
            var r = Acad.Run("(vnm-kt-xlsx \"Nhà A\" " + data + ")\n" + xl + "\n(vnm-kt-xlsx-mode \"CAPNHAT\")\n"
                + "(vnm-kt-xlsx \"Nhà A\" '((\"TẦNG 1\" 1 \"Xây tường 220\" \"m3\" ((\"Trục A\" 6.0 0.22 3.3 nil nil)))))\n(vnm-kt-xlsx \"Nhà A\" nil)\n", home);
            Assert.Contains("Cập nhật khối lượng vào file đã có (ghi đè phần cũ): " + xl, r.Out);
            Assert.Equal(2, Regex.Matches(r.Out, "Đã xuất: " + Regex.Escape(xl)).Count);
            Assert.Contains("Chưa có dữ liệu khối lượng kiến trúc để xuất.", r.Out);
            using (var z = ZipFile.OpenRead(xl))
            {
                string sum = new StreamReader(z.GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd();
                // The summary after the update: wall 6 × 0.22 × 3.3 = 4.356 m³ only.
                Assert.Contains("<f>SUMIF('KL chi tiết'!J", sum);
                Assert.Contains("<v>4.356</v>", sum);
                Assert.DoesNotContain("<v>9.438</v>", sum);
            }
        }

        // ── the 3-D viewer ──
        [Fact]
        public void Xem3d_serves_the_page_the_model_and_its_events()
        {
            using (var s = new Live())
            {
                s.Send(Pads + "(vnm-xem3d)\n");
                s.Sync();
                var m = Regex.Match(s.Out, "\\(vnm-xem3d\\)\n\"(\\d+)\\|3 cấu kiện, (\\d+) thanh, ");
                Assert.True(m.Success, s.Out);
                string url = "http://127.0.0.1:" + m.Groups[1].Value;
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    Assert.Contains("<title>Dalmerix - Cốt thép 3D</title>", web.DownloadString(url + "/index.html"));
                    var model = J.Obj(J.Parse(web.DownloadString(url + "/data.json")));
                    var els = Items(model["els"]);
                    Assert.Equal(3, els.Count);
                    Assert.All(els, e => { Assert.Equal("M1", e["n"]); Assert.Equal("Móng", e["k"]); });
                    Assert.Equal(new[] { 0.0, 4000, 7000 }, els.Select(e => Convert.ToDouble(J.Arr(e["p"])[0])).OrderBy(x => x));
                    var ev = J.Obj(J.Parse(web.DownloadString(url + "/ev?since=0")));
                    Assert.Contains("{\"reload\":1}", J.Write(ev["ev"]));
                    int seq = Num(ev, "seq");
                    // Picking a pad in the drawing sends the page to it.
                    s.Send("(vnm-xem3d-test \"sel\" \"" + J.Obj(Items(model["els"])[0])["key"].ToString().Split(':')[0] + "\")");
                    s.Sync();
                    ev = J.Obj(J.Parse(web.DownloadString(url + "/ev?since=" + seq)));
                    Assert.Contains("\"sel\":\"" + els[0]["key"] + "\"", J.Write(ev["ev"]));
                    // The page reports its state through /act (from its own origin only).
                    web.Headers["Origin"] = url;
                    Assert.Equal("{\"ok\":true}", web.UploadString(url + "/act", "{\"op\":\"state\",\"sel\":\"M1\"}"));
                    web.Headers["Origin"] = "http://example.com";
                    var no = Assert.Throws<WebException>(() => web.UploadString(url + "/act", "{\"op\":\"state\",\"sel\":\"X\"}"));
                    Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)no.Response).StatusCode);
                }
                s.Send("(vnm-xem3d-test \"state\")"); s.Sync();
                Assert.Contains("(vnm-xem3d-test \"state\")\n\"{\\\"op\\\":\\\"state\\\",\\\"sel\\\":\\\"M1\\\"}\"", s.Out);
                s.Send("XEM3D"); s.Sync();
                Assert.Matches(@"Cốt thép 3D: 3 cấu kiện, \d+ thanh, ", s.Out);
            }
        }

        // ── menu bar ──
        // MENUDT fills the four pop-up menus of the stand-in's menu bar; run again, it refills the same four.
        [Fact]
        public void Menudt_twice_fills_the_same_four_menus()
        {
            var r = Acad.Run("MENUDT\nMENUDT\n");
            // Rows of MenuBarUi.Kc, ArchRibbon.List, DnRibbon.List and HtRibbon.List.
            string rep = "Đã đặt menu \"Dalmerix Kết cấu\" (65 lệnh), \"Dalmerix Kiến trúc\" (96 lệnh), \"Dalmerix Điện nước\" (13 lệnh) và \"Dalmerix Hạ tầng\" (7 lệnh) lên thanh menu.";
            Assert.Contains("Command: MENUDT\n" + rep + "\nCommand: MENUDT\n" + rep + "\n", r.Out);
            Assert.Equal(2, Count(r.Out, "Đã đặt menu"));
            Assert.DoesNotContain("Không tạo được menu", r.Out);
        }

        // ── rules the jobs rest on ──
        // Rule (AiBridge.Serve/Handle): one JSON reply line per request line, in order, with the id echoed; the token
        // is checked before anything runs; unknown tools and lines that are not JSON objects are refused.
        [Fact]
        public void Bridge_protocol_one_reply_per_line_token_first()
        {
            using (var s = new Live())
            {
                var info = J.Obj(J.Parse(File.ReadAllText(s.BridgeFile())));
                string tok = (string)info["token"];
                Assert.Matches("^[0-9a-f]{32}$", tok);
                using (var c = new TcpClient("127.0.0.1", Num(info, "port")))
                {
                    var st = c.GetStream();
                    var w = new StreamWriter(st, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                    var rd = new StreamReader(st, Encoding.UTF8);
                    w.WriteLine("{\"id\":\"a1\",\"token\":\"" + tok.Substring(1) + "0\",\"tool\":\"ping\"}\n\n{\"id\":\"a2\",\"token\":\"" + tok + "\",\"tool\":\"xoa_het\"}\n[1,2]\n{\"id\":7,\"token\":\"" + tok + "\",\"tool\":\"ping\"}");
                    var a = Enumerable.Range(0, 4).Select(i => J.Obj(J.Parse(rd.ReadLine()))).ToList();
                    Assert.Equal("a1", a[0]["id"]); Assert.False((bool)a[0]["ok"]); Assert.Equal("sai token", a[0]["error"]);
                    Assert.Equal("a2", a[1]["id"]); Assert.Equal("không có công cụ 'xoa_het'", a[1]["error"]);
                    Assert.False(a[2].ContainsKey("id")); Assert.Equal("yêu cầu không phải đối tượng JSON", a[2]["error"]);
                    Assert.Equal(7, Num(a[3], "id")); Assert.True((bool)a[3]["ok"]);
                    Assert.Equal("autocad", J.Obj(a[3]["result"])["app"]); Assert.Equal(false, J.Obj(a[3]["result"])["busy"]);
                }
                // Runs that save / close / purge wait for the user's yes; a command needs its arguments. Neither
                // reaches the command line.
                var ask = s.Call("acad_run_lisp", "{\"code\":\"(command \\\"_.QSAVE\\\")\"}");
                Assert.Equal("NEED_CONFIRM", ask["status"]);
                var cmd = s.Ai("call", "acad_command", "{\"args\":[]}");
                Assert.Equal(1, cmd.Code);
                Assert.Contains("LỖI: command cần args: danh sách chuỗi", cmd.Out);
                s.Sync();
                Assert.DoesNotContain("[Trợ lý AI] #", s.Out);
            }
        }

        // Rule (AiBridge.Entities): layer / type wildcards (comma lists), a window that overlaps, offset and limit
        // over the matches with a note of what is left.
        [Fact]
        public void Entities_filters_window_and_paging()
        {
            using (var s = new Live())
            {
                s.BridgeFile();
                s.Send(Pads + Detail); s.Sync();
                var all = s.Call("acad_entities", "{\"layer\":\"KC-B*,KC-LOT\",\"limit\":1000}");
                int total = Num(all, "total");
                Assert.True(total > 3);
                Assert.All(Items(all["items"]), x => Assert.Matches("^KC-(B.*|LOT)$", (string)x["layer"]));
                var page = s.Call("acad_entities", "{\"layer\":\"KC-B*,KC-LOT\",\"offset\":2,\"limit\":3}");
                Assert.Equal(total, Num(page, "total")); Assert.Equal(3, Num(page, "returned"));
                Assert.Equal(Items(all["items"]).Skip(2).Take(3).Select(x => x["handle"]), Items(page["items"]).Select(x => x["handle"]));
                Assert.Equal("còn " + (total - 5) + " đối tượng — tăng offset hoặc lọc hẹp hơn", page["note"]);
                // The window over the pad at (4000,0) reaches no further than its 2200 × 2000 outline.
                var win = s.Call("acad_entities", "{\"type\":\"INSERT\",\"window\":[4500,-500,5200,500]}");
                Assert.Equal(1, Num(win, "total"));
                Assert.Equal(4000.0, Convert.ToDouble(J.Arr(Items(win["items"])[0]["position"])[0]));
                Assert.Equal(0, Num(s.Call("acad_entities", "{\"type\":\"INSERT\",\"window\":[5200,-500,5800,500]}"), "total"));
            }
        }

        // Rule (AiBridge.RunLisp0 / Ret / Empty): a LISP error comes back as ERR with its message; a run that changed
        // nothing is "empty" (the wrapper then undoes its empty group) and reports no changes.
        [Fact]
        public void Run_results_err_and_empty()
        {
            using (var s = new Live())
            {
                s.BridgeFile();
                string id;
                var bad = Begin(s, "acad_run_lisp", "{\"code\":\"(car 1)\"}", out id);
                s.Send("(vnm-ai-ret \"" + id + "\" \"ERR\" \"bad argument type: consp 1\")");
                Assert.Equal(1, bad.Result.Code);
                var r = Answer(bad.Result);
                Assert.Equal("ERR", r["status"]); Assert.Equal("bad argument type: consp 1", r["result"]);
                Assert.False(r.ContainsKey("changes"));

                var none = Begin(s, "acad_run_lisp", "{\"code\":\"(getvar \\\"CLAYER\\\")\"}", out id);
                s.Send("(vnm-ai-empty \"" + id + "\")\n(vnm-ai-ret \"" + id + "\" \"OK\" \"\\\"0\\\"\")");
                r = Answer(none.Result);
                Assert.Equal("OK", r["status"]); Assert.Equal("\"0\"", r["result"]);
                Assert.False(r.ContainsKey("changes"));
                Assert.Contains("(vnm-ai-empty \"" + id + "\")\nT", s.Out);
                // A reply for a run nobody waits for any more is ignored; an unknown id has no code.
                s.Send("(vnm-ai-ret \"99\" \"OK\" \"1\")\n(vnm-ai-code \"99\")\n(vnm-ai-wrap \"99\")"); s.Sync();
                Assert.Contains("(vnm-ai-code \"99\")\n\"(princ)\"\nCommand: (vnm-ai-wrap \"99\")\nnil", s.Out);
            }
        }

        // Rule (AiDalmerix.AuditFixCode): a fix needs an audit of this drawing, applies to a whole group only (a group
        // cut short in the audit is refused) and deletes all but the first copy of each duplicate.
        [Fact]
        public void Audit_fix_needs_the_last_audit_and_a_whole_group()
        {
            using (var s = new Live())
            {
                s.BridgeFile();
                // The detail drawn twice on the same spot: every piece of it is a duplicate.
                s.Send(Pads + Detail + Detail); s.Sync();
                Assert.Contains("Chưa soát bản vẽ này — gọi dalmerix_audit trước.", s.Ai("call", "dalmerix_audit_fix", "{\"fix\":\"xoa_trung\"}").Out);
                var all = s.Call("dalmerix_audit");
                var dup = Items(all["groups"]).Single(g => (string)g["code"] == "DUPLICATE");
                Assert.True(Num(dup, "count") > 30);
                Assert.Contains("Nhóm có " + Num(dup, "count") + " mục (quá nhiều cho một lần)", s.Ai("call", "dalmerix_audit_fix", "{\"fix\":\"xoa_trung\"}").Out);
                Assert.Contains("Lần soát gần nhất không có nhóm sửa được bằng \"bylayer\".", s.Ai("call", "dalmerix_audit_fix", "{\"fix\":\"bylayer\"}").Out);

                // An audit of a small window: its few duplicates are fixed in one run.
                var part = s.Call("dalmerix_audit", "{\"window\":[-1200,-11100,1200,-8900],\"checks\":\"DUPLICATE\"}");
                var d2 = Items(part["groups"]).Single(g => (string)g["code"] == "DUPLICATE");
                var pairs = Items(d2["items"]).Select(i => J.Arr(i["handles"]).Cast<string>().ToList()).ToList();
                Assert.True(pairs.Count > 0 && pairs.Count <= 30 && pairs.All(p => p.Count == 2), J.Write(d2));
                string id;
                var fix = Begin(s, "dalmerix_audit_fix", "{\"fix\":\"xoa_trung\"}", out id);
                s.Send("(vnm-ai-code \"" + id + "\")"); s.Sync();
                string code = Regex.Match(s.Out, "\\(vnm-ai-code \"" + id + "\"\\)\n([^\n]*)\n").Groups[1].Value;
                Assert.Contains("(foreach h '(" + string.Join(" ", pairs.Select(p => "\\\"" + p[1] + "\\\"")) + ") (if (and (setq e (handent h)) (entget e)) (progn (entdel e)", code);
                s.Send("(vnm-ai-ret \"" + id + "\" \"OK\" " + Q("\"Đã xóa " + pairs.Count + " đối tượng\"") + ")");
                Assert.Equal("\"Đã xóa " + pairs.Count + " đối tượng\"", Answer(fix.Result)["result"]);
            }
        }

        // Rule (the AI commands' own licence checks, AiBridge.Hook): with the licence locked -- here the clock set back
        // more than an hour behind the last use, through the time zone as a user would -- AINOI, TROLYAI, AIVUNG,
        // AINHAN and the AI LISP functions refuse, and the bridge does not start by itself although its flag is on.
        [Fact]
        public void Locked_licence_stops_the_ai_commands_and_the_bridge()
        {
            using (new KeepMachineStore())
            {
                string home = Repo.NewDir("lock"), tmp1 = Path.Combine(home, "t1"), tmp2 = Path.Combine(home, "t2");
                Directory.CreateDirectory(tmp1); Directory.CreateDirectory(tmp2);
                var ok = Acad.Run("AINOI\nBat\n", home, new Dictionary<string, string> { { "TZ", "Etc/GMT-14" }, { "TMPDIR", tmp1 } });
                Assert.Contains("Cầu nối Trợ lý AI: 127.0.0.1:", ok.Out);
                Assert.True(File.Exists(Path.Combine(home, "ai", "bridge_autocad_on.flag")));
                var r = Acad.Run("AINOI\nBat\nTROLYAI\nAIVUNG\nAINHAN\n\n(vnm-ai-start)\n(vnm-ai-nhan)\n(vnm-ai-chat-ui)\n", home, new Dictionary<string, string> { { "TZ", "Etc/GMT+12" }, { "TMPDIR", tmp2 } });
                foreach (string c in new[] { "AINOI", "TROLYAI", "AIVUNG", "AINHAN", "(vnm-ai-nhan)", "(vnm-ai-chat-ui)" })
                    Assert.Contains("Dalmerix: lệnh " + c + " cần bản quyền — Ngày giờ máy tính đang lùi về trước", r.Out);
                Assert.DoesNotContain("Cầu nối Trợ lý AI đang", r.Out);
                Assert.Contains("Command: (vnm-ai-start)\nnil", r.Out);
                Assert.Contains("AiBridge: nghe 127.0.0.1:", File.ReadAllText(Path.Combine(tmp1, "TorvoLia.log")));
                Assert.DoesNotContain("AiBridge: nghe", File.Exists(Path.Combine(tmp2, "TorvoLia.log")) ? File.ReadAllText(Path.Combine(tmp2, "TorvoLia.log")) : "");
            }
        }
    }
}
