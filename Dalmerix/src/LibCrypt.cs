/*
 * Encrypts whole files into a self-checking container and produces short encrypted stamps carrying
 * a licence flag, serial, machine bytes and a day count. Three 32-byte keys are derived from Seed
 * on first use and cached in static fields: one for AES-CBC, one for the HMAC-SHA256 tag, one for
 * stamps. A container is the Magic prefix, a random 16-byte IV, the ciphertext and a 32-byte tag
 * over everything before it. Decrypt checks the prefix and the tag before decrypting. Stamp and
 * Unstamp use a single AES block with no padding and no tag.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorvoLia
{
    // MÃ HOÁ THƯ VIỆN (AES-256-CBC + HMAC-SHA256, encrypt-then-MAC).
    // Khóa dẫn xuất từ seed cố định; file .dwg được mã hoá thành .dlib.
    public static class LibCrypt
    {
        public const string Ext = ".dlib";
        static readonly byte[] Magic = { (byte)'D', (byte)'T', (byte)'L', (byte)'B', 1 };   // v1
        static readonly byte[] Seed =                                                       // placeholder — thay bằng seed thật
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        static byte[] encKey, macKey, fpKey;
        /// <summary>
        /// Each tag gives a different HMAC-SHA256 output under Seed, so the three keys differ and
        /// each is 32 bytes, the length AES-256 needs.
        /// </summary>
        static byte[] Derive(string tag)
        {
            using (var h = new HMACSHA256(Seed))
                return h.ComputeHash(Encoding.ASCII.GetBytes("Dalmerix-ThuVien|" + tag));
        }
        static byte[] EncKey { get { return encKey ?? (encKey = Derive("enc")); } }
        static byte[] MacKey { get { return macKey ?? (macKey = Derive("mac")); } }
        static byte[] FpKey { get { return fpKey ?? (fpKey = Derive("fp")); } }
        static Aes NewAes(byte[] key, byte[] iv, PaddingMode pad)
        {
            var a = Aes.Create(); a.KeySize = 256; a.Mode = CipherMode.CBC; a.Padding = pad;
            a.Key = key; a.IV = iv; return a;
        }
        static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            using (var g = RandomNumberGenerator.Create()) g.GetBytes(b);
            return b;
        }
        /// <summary>
        /// Output length is 5 + 16 + padded ciphertext + 32. PKCS7 always adds 1 to 16 bytes, so
        /// 100 plain bytes give 112 ciphertext bytes and 165 in all, and an empty input still gives
        /// one 16-byte block.
        /// </summary>
        public static byte[] Encrypt(byte[] plain)
        {
            var iv = RandomBytes(16);
            byte[] ct;
            using (var aes = NewAes(EncKey, iv, PaddingMode.PKCS7))
            using (var e = aes.CreateEncryptor()) ct = e.TransformFinalBlock(plain, 0, plain.Length);
            var body = new byte[Magic.Length + 16 + ct.Length];
            Buffer.BlockCopy(Magic, 0, body, 0, Magic.Length);
            Buffer.BlockCopy(iv, 0, body, Magic.Length, 16);
            Buffer.BlockCopy(ct, 0, body, Magic.Length + 16, ct.Length);
            byte[] tag;
            using (var h = new HMACSHA256(MacKey)) tag = h.ComputeHash(body);   // MAC ENCRYPT-THEN-MAC
            var outb = new byte[body.Length + tag.Length];
            Buffer.BlockCopy(body, 0, outb, 0, body.Length);
            Buffer.BlockCopy(tag, 0, outb, body.Length, tag.Length);
            return outb;
        }
        public static byte[] Decrypt(byte[] data)
        {
            int hdr = Magic.Length + 16;
            // The minimum of 69 bytes is the 21-byte header, one cipher block and the tag;
            // anything shorter cannot come from Encrypt.
            if (data == null || data.Length < hdr + 16 + 32) throw new InvalidDataException("File thư viện hỏng (quá ngắn).");
            for (int i = 0; i < Magic.Length; i++)
                if (data[i] != Magic[i]) throw new InvalidDataException("Không phải file thư viện Dalmerix.");
            byte[] tag;
            using (var h = new HMACSHA256(MacKey)) tag = h.ComputeHash(data, 0, data.Length - 32);
            // The tag covers magic, IV and ciphertext; differences are OR-ed over all 32 bytes, so
            // the loop always runs to the end instead of stopping at the first mismatch.
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= tag[i] ^ data[data.Length - 32 + i];
            if (diff != 0) throw new InvalidDataException("File thư viện bị sửa hoặc hỏng.");
            var iv = new byte[16];
            Buffer.BlockCopy(data, Magic.Length, iv, 0, 16);
            using (var aes = NewAes(EncKey, iv, PaddingMode.PKCS7))
            using (var d = aes.CreateDecryptor())
                return d.TransformFinalBlock(data, hdr, data.Length - hdr - 32);
        }
        // Mã hoá file đơn (.dwg) ⇒ file .dlib · tự kiểm giải-mã-lại byte-by-byte.
        public static long EncryptFile(string dwg, string dlib)
        {
            var ct = Encrypt(File.ReadAllBytes(dwg));
            File.WriteAllBytes(dlib, ct);
            // The source is read again and compared with a decryption of the written file; on a
            // mismatch the .dlib is already on disk when the IOException is thrown. The return
            // value is the container size in bytes.
            if (!Same(File.ReadAllBytes(dwg), Decrypt(File.ReadAllBytes(dlib))))
                throw new IOException("Kiểm tra giải mã lại không khớp: " + dlib);
            return ct.Length;
        }
        static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        // ---- DẤU (Stamp): 16 byte mã hoá AES, IV ngẫu nhiên, Base64 với tiền tố "P" ----
        static readonly DateTime Epoch = new DateTime(2024, 1, 1);
        public sealed class Mark
        {
            public bool Licensed;
            public int Serial;
            public byte[] Machine;      // 10 byte máy
            public DateTime Day;
        }
        /// <summary>
        /// In the 16-byte block, byte 0 is a fixed marker and byte 1 the licence flag. Bytes 2–3
        /// hold the low 16 bits of serial, big-endian, so 70000 is stored as 4464. Bytes 4–13 hold
        /// up to ten machine bytes, zero-filled if fewer are given. Bytes 14–15 hold whole days
        /// after Epoch, clamped to 0..65535. The result is P plus Base64 of IV and ciphertext, 45
        /// characters long.
        /// </summary>
        public static string Stamp(bool licensed, int serial, byte[] machine10, DateTime day)
        {
            var pt = new byte[16];
            pt[0] = 215; pt[1] = (byte)(licensed ? 1 : 0);
            pt[2] = (byte)(serial >> 8); pt[3] = (byte)serial;
            if (machine10 != null) Buffer.BlockCopy(machine10, 0, pt, 4, Math.Min(10, machine10.Length));
            int days = Math.Max(0, Math.Min(65535, (int)(day.Date - Epoch).TotalDays));
            pt[14] = (byte)(days >> 8); pt[15] = (byte)days;
            var iv = RandomBytes(16);
            byte[] ct;
            using (var aes = NewAes(FpKey, iv, PaddingMode.None))
            using (var e = aes.CreateEncryptor()) ct = e.TransformFinalBlock(pt, 0, 16);
            var blob = new byte[32];
            Buffer.BlockCopy(iv, 0, blob, 0, 16);
            Buffer.BlockCopy(ct, 0, blob, 16, 16);
            return "P" + Convert.ToBase64String(blob);
        }
        public static Mark Unstamp(string s)                // NULL khi hỏng HOẶC payload lạ
        {
            try
            {
                if (string.IsNullOrEmpty(s) || s[0] != 'P') return null;
                var blob = Convert.FromBase64String(s.Substring(1));
                if (blob.Length != 32) return null;
                var iv = new byte[16]; Buffer.BlockCopy(blob, 0, iv, 0, 16);
                byte[] pt;
                using (var aes = NewAes(FpKey, iv, PaddingMode.None))
                using (var d = aes.CreateDecryptor()) pt = d.TransformFinalBlock(blob, 16, 16);
                // After the length and Base64 checks, the marker byte and a flag of 0 or 1 are the
                // only checks on the decrypted block; Serial and Day are rebuilt big-endian
                // exactly as Stamp wrote them.
                if (pt[0] != 215 || pt[1] > 1) return null;
                var mc = new byte[10]; Buffer.BlockCopy(pt, 4, mc, 0, 10);
                return new Mark
                {
                    Licensed = pt[1] == 1,
                    Serial = (pt[2] << 8) | pt[3],
                    Machine = mc,
                    Day = Epoch.AddDays((pt[14] << 8) | pt[15])
                };
            }
            catch { return null; }
        }
    }
}
