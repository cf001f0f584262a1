/*
 * Loads one named dialog definition through KtDclFile, expands it with Resolve and flattens the
 * result into a list of keyed tiles. Each tile carries an initial value, an enabled state, a radio
 * group and, for images, a pixel size. Load is what fills Tiles, walking the tree once in document
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>
    /// Group is set only for radio buttons, and W and H only for image tiles.
    /// </summary>
    public class KtTile
    {
        public string Key, Kind;
        public int W, H;
        public KtDclNode Node;
        public string Group = "";
        public string Value = "";
        public bool Enabled = true;
    }

    // Mo hinh hop thoai DCL: danh sach o co key, gia tri va trang thai bat/tat.
    public class KtDclModel
    {
        public const int CharW = 7, CharH = 13;
        public KtDclNode Dialog;
        public string Name, Path;

        public static KtDclModel Load(string path, string name)
        {
            KtDclFile file = KtDclFile.Load(path);
            KtDclNode d;
            // Throws when the name is missing; the name lookup ignores case.
            if (!file.Defs.TryGetValue(name, out d)) throw new Exception("khong co hop thoai " + name + " trong " + System.IO.Path.GetFileName(path));
            var m = new KtDclModel { Dialog = file.Resolve(d, 0), Name = name, Path = path };
            m.Collect(m.Dialog, "");
            return m;
        }

        public List<KtTile> Tiles = new List<KtTile>();
        private int radioSeq;

        /// <summary>
        /// Matches by substring, so boxed_radio_row and boxed_radio_column count as hosts too.
        /// </summary>
        public static bool IsRadioHost(string t) { return t.IndexOf("radio_row", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("radio_column", StringComparison.OrdinalIgnoreCase) >= 0; }

        private void Collect(KtDclNode n, string group)
        {
            string t = n.Type;
            if (IsRadioHost(t))
            {
                // A host without a key gets a generated group name such as #r1, so its buttons
                // still share a group. A keyed host becomes a tile whose value is the key of its
                // first direct radio_button child with value "1", or "" if there is none.
                group = n.Key != "" ? n.Key : "#r" + (++radioSeq);
                if (n.Key != "") Add(n, "", n.Kids.Where(k => k.Type == "radio_button" && k.Get("value", "") == "1").Select(k => k.Key).FirstOrDefault() ?? "");
            }
            else if (n.Key != "" && t != "dialog") Add(n, group, null);
            foreach (var k in n.Kids) Collect(k, group);
        }

        private void Add(KtDclNode n, string group, string value)
        {
            // An explicit value attribute wins. Otherwise toggles and radio buttons start at "0",
            // text tiles show their label, and other tiles start empty.
            var t = new KtTile { Key = n.Key, Kind = n.Type, Group = n.Type == "radio_button" ? group : "", Node = n,
                Value = value ?? n.Get("value", n.Type == "toggle" || n.Type == "radio_button" ? "0" : n.Type == "text" || n.Type == "text_part" ? n.Get("label", "") : ""),
                Enabled = !string.Equals(n.Get("is_enabled", "true"), "false", StringComparison.OrdinalIgnoreCase) };
            if (n.Type == "image" || n.Type == "image_button")
            {
                // Sizes are given in character cells of 7 x 13 px; the default 20 x 8 gives 140 x
                // 104 px before DPI scaling.
                double w = n.Num("width", 20), h = n.Num("height", 8);
                t.W = Dpi.Px((int)Math.Round(w * CharW));
                t.H = Dpi.Px((int)Math.Round(h * CharH));
            }
            Tiles.Add(t);
        }

        public static bool IsInput(string kind) { return kind == "edit_box" || kind == "popup_list" || kind == "list_box" || kind == "toggle" || kind == "radio_button" || kind == "slider" || IsRadioHost(kind); }
    }
}
