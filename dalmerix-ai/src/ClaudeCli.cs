/*
 * Runs one chat turn by starting the claude command as a child process, writing the user message
 * to its stdin as a single JSON line, and reading its stdout line by line until the stream closes.
 * Each parsed line becomes events for the send callback: text deltas, tool starts, tool results,
 * and an error when the final result reports failure. A done event ends every turn that does not
 * throw. The session id from any output line is kept and passed back with --resume on the next
 * Send, and Snapshot and Restore carry it across reopening. Stop runs on another thread: it sets a
 * volatile flag and kills the process held in live, which ends the read loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    // Claude qua Claude Code (lệnh "claude", gói Claude của người dùng): mỗi lượt chạy
    //   claude -p --input-format stream-json --output-format stream-json --verbose --include-partial-messages
    //          --mcp-config <Dir>\mcp_dalmerix.json --strict-mcp-config --allowedTools mcp__dalmerix
    //          --append-system-prompt <AiPrompt> [--model m] [--effort e] [--resume <phiên>]
    // MCP "dalmerix" chính là "dalmerix-ai mcp" (tệp exe này) nên công cụ đến dưới tên mcp__dalmerix__<tên>.
    // Dòng JSON ra: chữ → delta, tool_use / tool_result → tool, result → hết lượt. Phiên Claude (session_id)
    // được giữ để lượt sau --resume.
    internal class ClaudeCli : IChatBackend
    {
        private readonly string app;
        private readonly AiSettings settings;
        /// <summary>
        /// Null until an output line carries a session_id, and replaced only by a non-empty id.
        /// </summary>
        private string session;
        private volatile bool stop;
        /// <summary>
        /// Set only while Send runs its process, so Stop knows what to kill.
        /// </summary>
        private volatile Process live;

        public ClaudeCli(string app, AiSettings settings) { this.app = app; this.settings = settings; }

        /// <summary>Đường dẫn lệnh claude: tìm trong PATH, rồi các chỗ cài thường gặp; không có → null.</summary>
        internal static string FindExe()
        {
            // Windows is detected by its backslash separator.
            bool win = Path.DirectorySeparatorChar == '\\';
            var names = win ? new[] { "claude.exe", "claude.cmd", "claude.bat" } : new[] { "claude" };
            // A missing PATH gives no entries, and blank entries are dropped before the fallback
            // folders are appended.
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(d => d.Trim() != "").ToList();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            dirs.Add(Path.Combine(home, ".local", "bin"));
            dirs.Add(Path.Combine(home, ".claude", "local"));
            if (win) dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"));
            foreach (var d in dirs)
                foreach (var n in names)
                {
                    // Entries may be wrapped in quotes. An entry with invalid path characters
                    // throws ArgumentException and is skipped. The first hit wins, in directory
                    // order and then in name order.
                    try { var p = Path.Combine(d.Trim().Trim('"'), n); if (File.Exists(p)) return p; }
                    catch (ArgumentException) { }
                }
            return null;
        }

        // Cấu hình MCP cho claude: server "dalmerix" = exe này với lệnh mcp (Mono thì chạy qua mono).
        private static string McpConfig()
        {
            string exe = typeof(ClaudeCli).Assembly.Location;
            // Under Mono the command is the running runtime executable, and the assembly path
            // becomes its first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var server = new Dictionary<string, object> {
                { "type", "stdio" },
                { "command", mono ? Process.GetCurrentProcess().MainModule.FileName : exe },
                { "args", mono ? new List<object> { exe, "mcp" } : new List<object> { "mcp" } },
                { "env", new Dictionary<string, object> { { "DALMERIX_AI_DIR", Bridges.Dir } } } };
            var cfg = new Dictionary<string, object> { { "mcpServers", new Dictionary<string, object> { { "dalmerix", server } } } };
            // Rewritten on every Send, because Send calls McpConfig each turn.
            Directory.CreateDirectory(Bridges.Dir);
            string path = Path.Combine(Bridges.Dir, "mcp_dalmerix.json");
            File.WriteAllText(path, AiJson.Write(cfg), new UTF8Encoding(false));
            return path;
        }

        public void Send(string text, List<object> attachments, Action<Dictionary<string, object>> send)
        {
            // Clears any Stop that arrived before this turn began.
            stop = false;
            string exe = FindExe();
            if (exe == null) throw new InvalidOperationException("Không thấy lệnh claude (Claude Code) trên máy.");
            var args = new List<string> { "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose",
                "--include-partial-messages", "--mcp-config", McpConfig(), "--strict-mcp-config", "--allowedTools", "mcp__dalmerix",
                "--append-system-prompt", AiPrompt.Build(app) };
            if (!string.IsNullOrEmpty(settings.Model)) { args.Add("--model"); args.Add(settings.Model); }
            if (!string.IsNullOrEmpty(settings.Effort)) { args.Add("--effort"); args.Add(settings.Effort); }
            if (session != null) { args.Add("--resume"); args.Add(session); }
            string line = string.Join(" ", args.Select(Quote).ToArray());
            var ext = Path.GetExtension(exe).ToLowerInvariant();
            // A .cmd or .bat cannot be started directly without the shell, so it runs through
            // cmd.exe. /s strips the outer quotes around the whole line, and /d skips AutoRun
            // commands.
            var psi = ext == ".cmd" || ext == ".bat"
                ? new ProcessStartInfo("cmd.exe", "/d /s /c \"" + Quote(exe) + " " + line + "\"")
                : new ProcessStartInfo(exe, line);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            // Stderr is read asynchronously while stdout is read on this thread, so neither pipe
            // can fill and block the child.
            psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = psi.StandardErrorEncoding = new UTF8Encoding(false);
            psi.WorkingDirectory = Bridges.Dir;

            var content = new List<object>();
            // Attachment blocks come first and the typed text comes last in the message content.
            if (attachments != null) content.AddRange(attachments);
            content.Add(Tools.Text(text));
            var user = new Dictionary<string, object> { { "type", "user" }, { "message", new Dictionary<string, object> { { "role", "user" }, { "content", content } } } };

            var err = new StringBuilder();
            bool streamed = false, finished = false;
            using (var p = Process.Start(psi))
            {
                live = p;
                // The handler runs on another thread, hence the lock. Whole lines are appended
                // until about 4000 characters, so the text can run slightly past that.
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) { if (err.Length < 4000) err.AppendLine(e.Data); } };
                p.BeginErrorReadLine();
                try
                {
                    var inb = Encoding.UTF8.GetBytes(AiJson.Write(user) + "\n");
                    p.StandardInput.BaseStream.Write(inb, 0, inb.Length);
                    // Closing stdin tells claude no more input follows. An IOException, such as
                    // from a process that has already exited, is ignored; the missing result line
                    // then surfaces after WaitForExit.
                    p.StandardInput.Close();
                }
                catch (IOException) { }
                string l;
                while ((l = p.StandardOutput.ReadLine()) != null)
                {
                    Dictionary<string, object> o;
                    // Lines that are not JSON objects are skipped.
                    try { o = AiJson.Obj(AiJson.Parse(l)); } catch { continue; }
                    if (o == null) continue;
                    string sid = AiJson.Str(o, "session_id", null);
                    // Any line, of any type, may update the session kept for --resume.
                    if (!string.IsNullOrEmpty(sid)) session = sid;
                    switch (AiJson.Str(o, "type", ""))
                    {
                        case "stream_event":
                            {
                                var ev = AiJson.Obj(AiJson.Get(o, "event"));
                                var d = AiJson.Obj(AiJson.Get(ev, "delta"));
                                // Only text deltas are forwarded; other stream events are dropped.
                                if (AiJson.Str(ev, "type", "") == "content_block_delta" && AiJson.Str(d, "type", "") == "text_delta")
                                { streamed = true; send(Ev.Make("delta", "text", AiJson.Str(d, "text", ""))); }
                                break;
                            }
                        case "assistant":
                            foreach (var b in Blocks(o))
                            {
                                string ty = AiJson.Str(b, "type", "");
                                // Text already streamed as partial messages is not sent twice.
                                if (ty == "text" && !streamed) send(Ev.Make("delta", "text", AiJson.Str(b, "text", "")));
                                else if (ty == "tool_use")
                                    send(Ev.Make("tool", "id", AiJson.Str(b, "id", ""), "name", Tools.Short(AiJson.Str(b, "name", "")),
                                        "input", AiJson.Obj(AiJson.Get(b, "input")) ?? new Dictionary<string, object>(), "state", "run"));
                            }
                            // Reset per assistant message: after deltas "Hel" and "lo", the
                            // message's full text "Hello" is not sent again. The next message's
                            // text is sent from its block only if no deltas arrived for it.
                            streamed = false;
                            break;
                        case "user":
                            foreach (var b in Blocks(o).Where(b => AiJson.Str(b, "type", "") == "tool_result"))
                            {
                                var c = AiJson.Get(b, "content");
                                // Content may be an array of blocks or a plain string. A string is
                                // wrapped as one text block, and anything else gives empty text.
                                var parts = AiJson.Arr(c) ?? new List<object> { Tools.Text(c as string ?? "") };
                                // Text blocks are joined with newlines, and the image flag is set
                                // if any block has type image.
                                string txt = string.Join("\n", parts.Select(x => AiJson.Str(AiJson.Obj(x), "text", null)).Where(x => x != null).ToArray());
                                send(Ev.ToolDone(AiJson.Str(b, "tool_use_id", ""), AiJson.Bool(b, "is_error", false), txt,
                                    parts.Any(x => AiJson.Str(AiJson.Obj(x), "type", "") == "image")));
                            }
                            break;
                        case "result":
                            finished = true;
                            // Failure means is_error is true or the subtype is not success; a
                            // missing subtype counts as success. The message prefers result, then
                            // subtype.
                            if (AiJson.Bool(o, "is_error", false) || AiJson.Str(o, "subtype", "success") != "success")
                                send(Ev.Make("error", "msg", "Claude Code: " + AiJson.Str(o, "result", AiJson.Str(o, "subtype", "lỗi"))));
                            break;
                    }
                }
                p.WaitForExit();
                live = null;
                // A run without a result line is an error unless Stop ended it. The exit code and
                // captured stderr go into the message.
                if (!finished && !stop)
                    throw new InvalidOperationException("claude dừng giữa chừng (mã " + p.ExitCode + ")" + (err.Length > 0 ? ": " + err.ToString().Trim() : ""));
            }
            var done = Ev.Make("done");
            // A stopped turn still ends with done, marked stopped.
            if (stop) done["stopped"] = true;
            send(done);
        }

        private static IEnumerable<Dictionary<string, object>> Blocks(Dictionary<string, object> o)
        {
            // Missing message or content gives no blocks, and entries that are not objects are
            // dropped.
            return (AiJson.Arr(AiJson.Get(AiJson.Obj(AiJson.Get(o, "message")), "content")) ?? new List<object>()).Select(AiJson.Obj).Where(b => b != null);
        }

        // Quoting that both Windows (CommandLineToArgvW) and Mono on Unix split back into the same argument.
        private static string Quote(string a)
        {
            // Non-empty text without spaces, quotes, backslashes or shell characters passes
            // unquoted. An empty string becomes "".
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '"', '\\', '\'', '$', '`' }) < 0) return a;
            // On Unix, backslashes and quotes are escaped with a backslash inside double quotes.
            if (Path.DirectorySeparatorChar != '\\') return "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            var sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char c in a)
            {
                if (c == '\\') { bs++; continue; }
                // The Windows rule: backslashes before a quote are doubled, plus one to escape the
                // quote; elsewhere they stay literal. For example, a\"b becomes "a\\\"b".
                sb.Append('\\', c == '"' ? bs * 2 + 1 : bs); bs = 0; sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote stays a quote: C:\dir\ becomes
            // "C:\dir\\".
            return sb.Append('\\', bs * 2).Append('"').ToString();
        }

        public void Stop()
        {
            stop = true;
            var p = live;
            // The process may exit between the check and Kill, so exceptions are swallowed.
            if (p != null) try { if (!p.HasExited) p.Kill(); } catch { }
        }

        /// <summary>
        /// Null until the first session id arrives.
        /// </summary>
        public object Snapshot() { return session == null ? null : new Dictionary<string, object> { { "session_id", session } }; }

        public void Restore(object state, string recap)
        {
            string sid = AiJson.Str(AiJson.Obj(state), "session_id", "");
            // State without a session id is rejected, leaving the current session unchanged.
            if (sid == "") throw new ArgumentException("không có phiên Claude Code để nối lại");
            session = sid;
        }

        /// <summary>
        /// Disposing kills any running turn.
        /// </summary>
        public void Dispose() { Stop(); }
    }
}
