/*
 * Keeps string values under a fixed key in the current user's registry hive, with Load/Save pairs
 * that turn checkbox, radio button, text box and combo box state to and from those strings. Any
 * registry failure is swallowed: Get then gives null and Set does nothing. Each Load leaves its
 * control untouched when there is no stored value.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using WF = System.Windows.Forms;

namespace TorvoLia
{
    // Trí nhớ giữa các lần mở lệnh: nhớ các tùy chọn để lần tới mở ra giữ nguyên.
    // Lưu CurrentUser → dùng chung giữa các bản vẽ.
    public static class UiMem
    {
        /// <summary>
        /// Path relative to HKEY_CURRENT_USER.
        /// </summary>
        private const string Key = @"Software\TorvoLia\UiMem";
        public static string Get(string k)
        {
            // Null covers a missing key, a missing value, a value that is not a string, and any
            // exception.
            try { using (RegistryKey r = Registry.CurrentUser.OpenSubKey(Key)) return r == null ? null : r.GetValue(k) as string; }
            catch { return null; }
        }
        public static void Set(string k, string v)
        {
            // CreateSubKey opens the key, or creates it if it is missing; a null value is stored
            // as an empty string.
            try { using (RegistryKey r = Registry.CurrentUser.CreateSubKey(Key)) r.SetValue(k, v ?? ""); }
            catch { }
        }
        /// <summary>
        /// Any stored value other than "1" unticks the box; only a missing value leaves it as it
        /// was.
        /// </summary>
        public static void Load(string k, WF::CheckBox c) { string v = Get(k); if (v != null) c.Checked = v == "1"; }
        public static void Save(string k, WF::CheckBox c) { Set(k, c.Checked ? "1" : "0"); }
        public static void Load(string k, WF::RadioButton c) { string v = Get(k); if (v != null) c.Checked = v == "1"; }
        public static void Save(string k, WF::RadioButton c) { Set(k, c.Checked ? "1" : "0"); }
        public static void Load(string k, WF::TextBox t) { string v = Get(k); if (v != null) t.Text = v; }
        public static void Save(string k, WF::TextBox t) { Set(k, t.Text); }
        /// <summary>
        /// The stored text is compared with each item's invariant-culture string, and the first
        /// match is selected; if nothing matches, the selection is unchanged.
        /// </summary>
        public static void Load(string k, WF::ComboBox cb)
        {
            string v = Get(k);
            if (v == null) return;
            for (int i = 0; i < cb.Items.Count; i++)
                if (Convert.ToString(cb.Items[i], CultureInfo.InvariantCulture) == v) { cb.SelectedIndex = i; return; }
        }
        /// <summary>
        /// With nothing selected, Convert.ToString gives an empty string, and that is what is
        /// saved.
        /// </summary>
        public static void Save(string k, WF::ComboBox cb) { Set(k, Convert.ToString(cb.SelectedItem, CultureInfo.InvariantCulture)); }
    }
}
