using System;
using System.Collections.Generic;
using System.IO;

namespace TorvoLia
{
    /// <summary>
    /// Thư mục thư viện block nội thất "Block Library\By Category": trong thư mục KienTruc cạnh add-in (hoặc
    /// cạnh thư mục cha của nó, như bảng BLV), rồi thư viện riêng của người dùng trong ApplicationData\TorvoLia.
    /// Không có thư mục nào thì null.
    /// </summary>
    public static class FurnLib
    {
        const string Sub = "Block Library";
        const string Cat = "By Category";

        public static string Dir()
        {
            var bases = new List<string>();
            try
            {
                if (ArchRibbon.Dir != null) bases.Add(ArchRibbon.Dir);
                string asm = Path.GetDirectoryName(typeof(FurnLib).Assembly.Location);
                string up = Path.GetDirectoryName(asm);
                if (up != null) bases.Add(Path.Combine(up, "KienTruc"));
            }
            catch { }
            bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia"));
            foreach (string b in bases)
            {
                string d = Path.Combine(b, Sub, Cat);
                if (Directory.Exists(d)) return d;
            }
            return null;
        }
    }
}
