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

        /// <summary>acad.exe fed through standard input, its output collected as it comes; dalmerix-ai run with
        /// the same HOME and AI folder; on Dispose standard input is closed (acad.exe then quits) and the chat
        /// agents this run started are ended.</summary>
        sealed class Live : IDisposable
        {
            public readonly string Home;
            public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
            readonly Process p;
            readonly StringBuilder o = new StringBuilder();
            int marks;

            public Live(string home = null)
            {
                Home = home ?? Repo.NewDir("live");
                Directory.CreateDirectory(Path.Combine(Home, "tmp"));
                Env["DALMERIX_AI_DIR"] = Path.Combine(Home, "ai");
                Env["DALMERIX_AI_DEMO"] = "1";
                Env["TMPDIR"] = Path.Combine(Home, "tmp");
                var psi = new ProcessStartInfo("mono", "\"" + Repo.AcadExe + "\" \"" + Repo.PluginDll + "\"")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Home };
                psi.EnvironmentVariables["HOME"] = Home;
                psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                foreach (var kv in Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
                p = Process.Start(psi);
                p.StandardInput.AutoFlush = true;
                new Thread(() => { var b = new char[4096]; int n; while ((n = p.StandardOutput.Read(b, 0, b.Length)) > 0) lock (o) o.Append(b, 0, n); }) { IsBackground = true }.Start();
                p.ErrorDataReceived += (s, e) => { }; p.BeginErrorReadLine();
            }

            public string Out { get { lock (o) return o.ToString(); } }
            public void Send(string text) { p.StandardInput.Write(text.EndsWith("\n") ? text : text + "\n"); }

            public void Wait(Func<bool> ok, string what, int ms = 90000)
            {
                for (var t0 = DateTime.Now; !ok(); Thread.Sleep(100))
                    if ((DateTime.Now - t0).TotalMilliseconds > ms || p.HasExited) throw new TimeoutException("waited for " + what + "\n" + Out);
            }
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
                        string cmd = File.ReadAllText(Path.Combine(d, "cmdline")), env = File.ReadAllText(Path.Combine(d, "environ"));
                        if (cmd.Contains("dalmerix-ai.exe\0serve") && env.Contains("\0DALMERIX_AI_DIR=" + Env["DALMERIX_AI_DIR"] + "\0")) l.Add(pid);
                    }
                    catch (Exception) { }
                }
                return l;
            }

            public void Dispose()
            {
                try { p.StandardInput.Close(); } catch (Exception) { }
                if (!p.WaitForExit(30000)) try { p.Kill(); } catch (Exception) { }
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
        static Task<Dictionary<string, object>> Begin(Live s, string tool, string json, out string id)
        {
            var rx = new Regex(@"\[Trợ lý AI\] #(\d+):");
            int before = rx.Matches(s.Out).Count;
            var t = Task.Run(() => s.Call(tool, json));
            s.Wait(() => rx.Matches(s.Out).Count > before && s.Out.EndsWith("; error: no function definition: EVAL\n"), tool + " to reach acad.exe");
            id = rx.Matches(s.Out).Cast<Match>().Last().Groups[1].Value;
            return t;
        }
        static string Q(string x) { return "\"" + x.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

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
                var r = run.Result;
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
                Match code = Regex.Match(s.Out, @"\(if vnm:ai-do \(vnm:ai-do \(function \(lambda \(\) \(vnm:ai-walls \(list \(list \(list '\(0\.0 0\.0\) '\(5000\.0 0\.0\)\) 220\.0 0 nil 0\)\) nil \(list\)\)\)\)\) \(list \\""ERR\\"" \\""([^\\]+)\\""\)\)");
                Assert.True(code.Success, s.Out);
                s.Send("(vnm-ai-ret \"" + id + "\" \"OK\" " + Q("(\"ERR\" \"" + code.Groups[1].Value + "\")") + ")");
                var wr = walls.Result;
                Assert.Equal("ERR", wr["status"]);
                Assert.Equal("Dalmerix chưa nạp VNM_AI.lsp (bản Dalmerix cũ / chưa có bản quyền) — cài Dalmerix mới.", wr["message"]);
            }
        }
    }
}
