using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorvoLia
{
    // ---- Cốt lõi giấy phép của Dalmerix ----
    //   machine code = Base32(9 byte đầu SHA256("VNM-MAY|" + MachineGuid đã chuẩn hóa + "|" + serial ổ hệ thống) + byte kiểm) = mã 16 ký tự
    //   giấy phép    = Base32(payload[6 byte] + chữ ký ECDSA P-256 của (ASCII "VNM1" + payload + machine10)) = 112 ký tự
    // ---- Payload (little-endian): ver(1) | ngày hết hạn = số ngày từ Epoch, 0 = vĩnh viễn (2) | serial (2) | packMask (1)
    // Khóa công khai "Pub" là đoạn base64 đã export. Khóa bí mật KHÔNG nằm trong dll.
    public static class LicCore
    {
        public const string Pub = "kqWW2VCzkAgpfFUWUv4YhLWegaTsUd2Fzuk0GCv7Cs/G81IoxgMKD+gcEhpyfZrTGhL7d0YIaqdcEBENhnS0Gw==";
        /// <summary>
        /// Day 0 of the expiry count. Changing it shifts the expiry of every licence already
        /// issued.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(2024, 1, 1);
        public const int Ver = 1;
        public const int PackAll = 0xFF;

        /// <summary>
        /// The defaults are version 1, no expiry (permanent) and all packs.
        /// </summary>
        public sealed class Key { public int Ver = 1; public DateTime? Expiry; public int Serial; public int Pack = 0xFF; }

        const string B32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";   // Crockford, 32 ký tự

        // ---------------- Base32 Crockford ----------------
        public static string ToB32(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            int acc = 0, bits = 0;
            foreach (byte v in b)
            {
                // Bits are read high first. acc is never masked: left shifts lose only high bits,
                // and just the low `bits` bits are read.
                acc = (acc << 8) | v; bits += 8;
                for (; bits >= 5; bits -= 5) sb.Append(B32[(acc >> (bits - 5)) & 31]);
            }
            // Leftover bits are padded with zeros on the right. 10 bytes = 80 bits = 16 chars, and
            // 70 bytes = 560 bits = 112 chars, so neither needs padding.
            if (bits > 0) sb.Append(B32[(acc << (5 - bits)) & 31]);
            return sb.ToString();
        }

        // bytes = số byte cần lấy. Được trả về null nếu có ký tự lạ hoặc không đủ byte.
        public static byte[] FromB32(string s, int bytes)
        {
            string t = Clean(s);
            // Quick length check: 16 chars give 80 bits, which is 10 bytes.
            if (t.Length * 5 / 8 < bytes) return null;
            byte[] o = new byte[bytes];
            int acc = 0, bits = 0, n = 0;
            foreach (char c in t)
            {
                int v = B32.IndexOf(c);
                if (v < 0) return null;
                acc = (acc << 5) | v; bits += 5;
                if (bits >= 8)
                {
                    if (n < bytes) o[n] = (byte)(acc >> (bits - 8));
                    n++; bits -= 8;
                }
                // Keeps acc within 16 bits, which is enough to hold the fewer than 8 unread bits
                // plus the next 5.
                acc &= 0xffff;
            }
            // If n runs past `bytes`, the text held more whole bytes than requested, and it is
            // rejected.
            return (n == bytes) ? o : null;   // n != bytes là vẫn còn đuôi không hợp lệ
        }

        // ---------------- Mã máy ----------------
        // Bỏ đi dấu gạch ngang / khoảng trắng và chuẩn hóa I,L,O → 1,1,0
        public static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Null becomes "". Other stray characters are kept here and make FromB32 fail.
            foreach (char ch in (s ?? "").ToUpperInvariant())
            {
                if (ch == '-' || char.IsWhiteSpace(ch)) continue;
                sb.Append(ch == 'I' || ch == 'L' ? '1' : (ch == 'O' ? '0' : ch));
            }
            return sb.ToString();
        }

        public static string Group(string s, int n)
        {
            StringBuilder sb = new StringBuilder();
            // Group("ABCDEFGH", 4) gives "ABCD-EFGH".
            for (int i = 0; i < s.Length; i++) { if (i > 0 && i % n == 0) sb.Append('-'); sb.Append(s[i]); }
            return sb.ToString();
        }

        static string MachineGuid()
        {
            try
            {
                // The 64-bit registry view gives the same MachineGuid to 32-bit and 64-bit
                // processes.
                using (RegistryKey bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey rk = bk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return rk == null ? "" : Convert.ToString(rk.GetValue("MachineGuid")).Trim().ToUpperInvariant();
            }
            catch { return ""; }
        }

        // Số serial ổ hệ thống (32 bit)
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformation(string root, System.Text.StringBuilder name, int nameSize,
            out uint serial, out uint maxLen, out uint flags, System.Text.StringBuilder fs, int fsSize);

        static string VolumeSerial()
        {
            try
            {
                uint s, m, f;
                // Root of the volume holding the Windows system directory. Only the serial is
                // requested, so the name buffers are null with size 0.
                string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory);   // "C:\"
                return GetVolumeInformation(root, null, 0, out s, out m, out f, null, 0) ? s.ToString("X8") : "";
            }
            catch { return ""; }
        }

        // Mã máy đã tính
        static byte[] machine;

        // 10 byte: 9 byte đầu SHA256 + byte kiểm
        public static byte[] MachineRaw()
        {
            // Computed once per process. Copies are returned so callers cannot change the cached
            // bytes.
            if (machine != null) { return (byte[])machine.Clone(); }
            byte[] h;
            using (SHA256 sha = SHA256.Create())
                h = sha.ComputeHash(Encoding.UTF8.GetBytes("VNM-MAY|" + MachineGuid() + "|" + VolumeSerial()));
            byte[] o = new byte[10];
            Array.Copy(h, o, 9);
            // The check byte lets ParseMachine reject a mistyped code before any signature work.
            o[9] = Check(o);
            machine = o;
            return (byte[])o.Clone();
        }

        // Byte kiểm = byte đầu SHA256 của 9 byte đầu
        static byte Check(byte[] m9) { using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(m9, 0, 9)[0]; }

        /// <summary>
        /// 10 bytes give 16 Base32 chars, in the form "XXXX-XXXX-XXXX-XXXX".
        /// </summary>
        public static string MachineCode() { return Group(ToB32(MachineRaw()), 4); }

        // Đọc mã máy code: đủ 16 ký tự và byte kiểm đúng, nếu không thì trả null.
        public static byte[] ParseMachine(string code)
        {
            // Length is counted after Clean, so dashes, spaces and lower case are accepted.
            if (Clean(code).Length != 16) return null;
            byte[] m = FromB32(code, 10);
            return (m != null && m[9] == Check(m)) ? m : null;
        }

        // ngày hết hạn → số ngày (vĩnh viễn = 0, có hạn tối thiểu = 1)
        static byte[] Payload(Key k)
        {
            // Whole days since Epoch. A date on or before Epoch is clamped to 1 so it never reads
            // as 0, which means permanent.
            int days = k.Expiry.HasValue ? Math.Max(1, (int)(k.Expiry.Value.Date - Epoch).TotalDays) : 0;
            // Little-endian 16-bit fields. Ver and Pack are cut to one byte.
            return new byte[] { (byte)k.Ver, (byte)days, (byte)(days >> 8),
                                (byte)k.Serial, (byte)(k.Serial >> 8), (byte)k.Pack };
        }

        /// <summary>
        /// "VNM1" and the machine bytes are signed but not stored in the licence. The verifier must
        /// supply the same machine10.
        /// </summary>
        static byte[] Message(byte[] payload, byte[] machine10)
        { return Encoding.ASCII.GetBytes("VNM1").Concat(payload).Concat(machine10).ToArray(); }

        // Ký giấy phép bằng khóa bí mật P-256: chỉ dùng cho công cụ cấp giấy phép, không dùng để kích hoạt.
        // Trả về chuỗi 112 ký tự chia nhóm, hoặc null nếu mã máy không hợp lệ.
        public static string Sign(Key k, byte[] machine10, byte[] priv96)
        {
            if (machine10 == null || machine10.Length != 10) return null;
            // Payload keeps only 16 bits of the serial, so a larger value is refused instead of
            // being cut.
            if (k.Serial < 0 || k.Serial > 0xFFFF) throw new ArgumentException("Số giấy phép phải từ 0 đến 65535.");
            byte[] payload = Payload(k), sig;
            // priv96 is the body returned by NewKeyPair. The 8-byte CNG header is rebuilt here.
            using (CngKey ck = CngKey.Import(Blob(0x32534345, priv96), CngKeyBlobFormat.EccPrivateBlob))
            using (ECDsaCng e = new ECDsaCng(ck)) { e.HashAlgorithm = CngAlgorithm.Sha256; sig = e.SignData(Message(payload, machine10)); }
            // A P-256 signature is 64 bytes (r and s, 32 each).
            byte[] act = payload.Concat(sig).ToArray();     // 6 + 64 = 70 byte
            return Group(ToB32(act), 8);                    // 112 ký tự
        }

        // ---------------- Kiểm giấy phép ----------------
        // Chuẩn hóa như Clean. Trả về null nếu giấy phép không hợp lệ.
        public static Key Verify(string text, byte[] machine10)
        {
            try
            {
                // 112 chars after Clean is exactly 70 bytes.
                if (Clean(text).Length != 112) return null;
                byte[] act = FromB32(text, 70);
                if (act == null || act[0] != 1) return null;     // ver phải là 1
                byte[] payload = act.Take(6).ToArray();
                byte[] sig = act.Skip(6).ToArray();
                bool ok;
                using (CngKey ck = CngKey.Import(Blob(0x31534345, Convert.FromBase64String(Pub)), CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng e = new ECDsaCng(ck)) { e.HashAlgorithm = CngAlgorithm.Sha256; ok = e.VerifyData(Message(payload, machine10), sig); }
                if (!ok) return null;
                // Expiry is decoded but not compared with today. Callers must do that.
                int days = payload[1] | (payload[2] << 8);
                return new Key
                {
                    Ver = payload[0],
                    Expiry = days == 0 ? (DateTime?)null : Epoch.AddDays(days),
                    Serial = payload[3] | (payload[4] << 8),
                    Pack = payload[5]
                };
            }
            catch { return null; }
        }

        // Tiêu đề BLOB của CNG: magic + độ dài khóa (32) + body
        static byte[] Blob(int magic, byte[] body)
        {
            byte[] o = new byte[8 + body.Length];
            // The magic must match the blob format passed to Import. 32 is the P-256 key length in
            // bytes.
            BitConverter.GetBytes(magic).CopyTo(o, 0); BitConverter.GetBytes(32).CopyTo(o, 4);
            body.CopyTo(o, 8); return o;
        }

        // Tạo một cặp khóa P-256 mới.
        public static byte[] NewKeyPair()
        {
            CngKeyCreationParameters p = new CngKeyCreationParameters
            { ExportPolicy = CngExportPolicies.AllowPlaintextExport, KeyUsage = CngKeyUsages.Signing };
            using (CngKey k = CngKey.Create(CngAlgorithm.ECDsaP256, null, p))
                return k.Export(CngKeyBlobFormat.EccPrivateBlob).Skip(8).ToArray();   // 96 byte
        }
    }
}
