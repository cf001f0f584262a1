/*
 * Finds local bridge processes that advertise themselves through bridge_*.json files, and sends
 * one tool request to one of them over loopback TCP. Discover reads every matching file in Dir,
 * deletes files whose process is gone, and orders the rest by their Started string. Pick takes the
 * first entry for an app, and Call uses that entry's port and token to send one JSON line and read
 * one JSON line back. Each Call rescans the directory, so nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace TorvoLia
{
    /// <summary>Cau noi tren kenh TCP cua app.</summary>
    internal class BridgeInfo
    {
        public string App, Product, File, Started;
        public int Pid, Port;
        public string Token;
        /// <summary>
        /// Known app ids get a display name and others are shown as stored; e.g. App "foo", Pid 42
        /// gives "foo (pid 42)".
        /// </summary>
        public string Label { get { return (App == "autocad" ? "AutoCAD" : App == "sketchup" ? "SketchUp" : App) + " (pid " + Pid + ")"; } }
    }

    internal static class Bridges
    {
        /// <summary>Thu muc quet bridge_*.json.</summary>
        internal static string Dir
        {
            get
            {
                // A non-empty environment variable takes precedence; otherwise the roaming
                // application data folder is used.
                string env = Environment.GetEnvironmentVariable("DALMERIX_AI_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "ai");
            }
        }

        internal static List<BridgeInfo> Discover()
        {
            var list = new List<BridgeInfo>();
            if (!Directory.Exists(Dir)) return list;
            foreach (string file in Directory.GetFiles(Dir, "bridge_*.json"))
            {
                // Unreadable or malformed files are skipped silently. Missing fields default to ""
                // or 0, and pid 0 counts as dead, so such a file is deleted.
                try
                {
                    var o = AiJson.Obj(AiJson.Parse(File.ReadAllText(file, Encoding.UTF8)));
                    var b = new BridgeInfo
                    {
                        App = AiJson.Str(o, "app", ""), Pid = (int)AiJson.Num(o, "pid", 0),
                        Port = (int)AiJson.Num(o, "port", 0), Token = AiJson.Str(o, "token", ""),
                        Product = AiJson.Str(o, "product", ""), Started = AiJson.Str(o, "started", ""),
                        File = file,
                    };
                    if (!Alive(b.Pid))
                    {
                        Program.Log("cầu nối cũ (pid " + b.Pid + " đã tắt): xóa " + Path.GetFileName(file));
                        try { File.Delete(file); } catch { }
                        continue;
                    }
                    list.Add(b);
                }
                catch { }
            }
            // Started is compared as a string, so the order is newest first only when those
            // strings sort chronologically.
            return list.OrderByDescending(b => b.Started).ToList();
        }

        private static bool Alive(int pid)
        {
            if (pid <= 0) return false;
            // An unknown pid throws ArgumentException and counts as dead; any other failure counts
            // as alive, so the bridge file is kept.
            try { Process.GetProcessById(pid); }
            catch (ArgumentException) { return false; }
            catch { return true; }
            try { return !Process.GetProcessById(pid).HasExited; }
            catch { return true; }
        }

        internal static BridgeInfo Pick(string app)
        {
            // Returns null when no live bridge matches; with several matches, the greatest Started
            // string wins.
            return Discover().FirstOrDefault(b => b.App == app);
        }

        /// <summary>Goi 1 cong cu tren cau noi (app) — tra ket qua op result.</summary>
        internal static object Call(string app, string tool, Dictionary<string, object> args, int timeoutMs)
        {
            var b = Pick(app);
            if (b == null)
                throw new InvalidOperationException(app == "autocad"
                    ? "Chưa kết nối AutoCAD: mở AutoCAD có Dalmerix rồi gõ lệnh TROLYAI (hoặc AINOI → Bat)."
                    : "Chưa kết nối SketchUp: mở SketchUp, Extensions > Dalmerix MBTD > Trợ lý AI (hoặc Bật cầu nối AI).");
            var req = new Dictionary<string, object>
            {
                { "id", Guid.NewGuid().ToString("N").Substring(0, 8) }, { "token", b.Token },
                { "tool", tool }, { "args", args ?? new Dictionary<string, object>() }
            };
            string line;
            using (var client = new TcpClient())
            {
                var conn = client.BeginConnect("127.0.0.1", b.Port, null, null);
                // The connect wait is fixed at 3 s; timeoutMs only limits reading the reply.
                if (!conn.AsyncWaitHandle.WaitOne(3000))
                    throw new InvalidOperationException(b.Label + " không trả lời (cổng " + b.Port + ")");
                client.EndConnect(conn);
                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = 15000;
                var stream = client.GetStream();
                // UTF-8 without a BOM and "\n" framing: one request line out, one reply line in.
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                writer.WriteLine(AiJson.Write(req));
                try { line = reader.ReadLine(); }
                catch (IOException) { throw new TimeoutException(b.Label + " chưa trả lời sau " + (timeoutMs / 1000) + " s"); }
            }
            // A null line means the peer closed the connection before replying.
            if (line == null) throw new InvalidOperationException(b.Label + " đóng kết nối");
            var resp = AiJson.Obj(AiJson.Parse(line));
            // A reply without ok true raises its error text; otherwise the parsed result field is
            // returned.
            if (!AiJson.Bool(resp, "ok", false)) throw new InvalidOperationException(AiJson.Str(resp, "error", "lỗi không rõ"));
            return AiJson.Get(resp, "result");
        }
    }
}
