using System;
using System.IO;
using System.Text.RegularExpressions;
namespace TorvoLia {
 // Ten luu theo PACKAGE giu no moi: ham ban trong PackageContents.xml (tu viet lai sau moi lan cai).
 // Dung cho: thanh tieu de cua so.
 public static class Brand {
  public const string Name = "Dalmerix";
  static string ver;
  public static string Version {
   get { // lay ban ham PackageContents.xml (uu tien ban cai user), khong thi ban da build
    // The result is cached. It is set to "?" before reading, so a missing file or a failed read
    // leaves "?" and the file is never read again.
    if (ver != null) return ver; ver = "?";
    try {
     string asm = Path.GetDirectoryName(typeof(Brand).Assembly.Location);
     // The PackageContents.xml one level up is tried first, then the one inside Dalmerix.bundle. The
     // first AppVersion found wins.
     foreach (string cand in new[] { Path.Combine(asm, "..", "PackageContents.xml"),
                                     Path.Combine(asm, "..", "Dalmerix.bundle", "PackageContents.xml") }) {
      if (!File.Exists(cand)) continue;
      var m = Regex.Match(File.ReadAllText(cand), "AppVersion=\"([^\"]+)\"");
      if (m.Success) { ver = m.Groups[1].Value; break; }
     }
    } catch { }
    return ver; }
  }
  public static string Title(string t) {
   t = (t ?? "").Trim();
   // A title that already starts with Name is returned unchanged, so branding twice adds no second
   // prefix.
   if (t.StartsWith(Name)) return t;
   t = Regex.Replace(t, @"^(Vẽ Nhanh( Móng| Dầm| Kết Cấu Thân| Kết Cấu| Kiến Trúc)?|Vẽ Kiến Trúc|Vẽ Kết Cấu)\s*([—–-]\s*)?", "");
   t = Regex.Replace(t, @"^[A-Z][A-Z0-9-]{0,11}\s+[-—–]\s+", ""); // tien to ma hang muc (DK48-...)
   t = Regex.Replace(t, @"\s*[-—–]?\s*(KT\s*)?v2\.8\s*$", "");       // hau to code-era
   t = t.Trim();
   // For example, "DK48-A - Mong" becomes "Dalmerix - Mong". If nothing is left after stripping, the
   // result is just "Dalmerix".
   return t == "" ? Name : Name + " - " + t; }
 }
}
