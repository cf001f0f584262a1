/*
 * Main picks a mode from the first argument, lowercased: mcp and serve hand off to their own
 * runners, apps lists discovered bridges, call runs one tool and prints its results, and anything
 * else prints usage. An exception from any mode is printed to stderr, logged, and gives exit code
 * 1. Log appends timestamped lines to a file beside the bridges directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TorvoLia
{
    internal static class Program
    {
        internal const string Version = "0.7";

        static int Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                switch (cmd)
                {
                    case "mcp":    return Mcp.Run();
                    case "serve":  return ChatServer.Run(args);
                    case "apps":
                        Console.OutputEncoding = new UTF8Encoding(false);
                        foreach (var b in Bridges.Discover()) Console.WriteLine(b.Label + "  cổng " + b.Port + "  " + b.Product);
                        break;
                    case "call":
                        {
                            Console.OutputEncoding = new UTF8Encoding(false);
                            if (args.Length < 2) { Console.Error.WriteLine("dalmerix-ai call <công cụ> [json | @tệp.json]"); return 2; }
                            string json = args.Length > 2 ? args[2] : "{}";
                            // A leading "@" means the rest is a file path, so "@args.json" makes
                            // the tool's JSON argument the contents of args.json.
                            if (json.StartsWith("@")) json = File.ReadAllText(json.Substring(1), Encoding.UTF8);
                            bool bad;
                            // When AiJson.Obj returns null, the tool receives an empty argument
                            // dictionary instead.
                            var arr = Tools.Run(args[1], AiJson.Obj(AiJson.Parse(json)) ?? new Dictionary<string, object>(), out bad);
                            foreach (var item in arr)
                            {
                                var d = AiJson.Obj(item);
                                if (AiJson.Str(d, "type", "") == "image")
                                {
                                    // The temp file name depends only on the tool name, so a later
                                    // call to the same tool overwrites the earlier image.
                                    string tmp = Path.Combine(Path.GetTempPath(), "dalmerix_ai_" + args[1] + ".png");
                                    File.WriteAllBytes(tmp, Convert.FromBase64String(AiJson.Str(d, "data", "")));
                                    Console.WriteLine("[ảnh] " + tmp);
                                }
                                else Console.WriteLine(AiJson.Str(d, "text", ""));
                            }
                            // The tool sets bad, and then the exit code is 1.
                            return bad ? 1 : 0;
                        }
                    default:
                        Console.WriteLine("dalmerix-ai " + Version + " — Trợ lý AI Dalmerix. Dùng: dalmerix-ai mcp | serve | apps | call <công cụ> [json]");
                        // With no command the usage text is a normal exit (0), but an unknown
                        // command exits with 2.
                        return cmd == "" ? 0 : 2;
                }
                return 0;
            }
            catch (Exception e) { try { Console.Error.WriteLine("dalmerix-ai: " + e); } catch { } Log("Main " + cmd + ": " + e); return 1; }
        }

        internal static string LogPath { get { return Path.Combine(Bridges.Dir, "dalmerix-ai.log"); } }
        /// <summary>
        /// Once the log passes 2,000,000 bytes it is deleted and starts over, and any failure while
        /// logging is swallowed so Log never throws.
        /// </summary>
        internal static void Log(string s) { try { Directory.CreateDirectory(Bridges.Dir); var fi = new FileInfo(LogPath); if (fi.Exists && fi.Length > 2000000) fi.Delete(); File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine, Encoding.UTF8); } catch { } }
    }
}
