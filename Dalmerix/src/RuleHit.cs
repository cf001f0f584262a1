namespace TorvoLia {
    /// <summary>Một phát hiện lỗi: mã luật + thông báo + tầng + mức độ.</summary>
    public class RuleHit {
        public string Code;
        public string Msg;
        public int Floor;        // 0-based
        public bool Hard;        // vi phạm cứng?
        public override string ToString() {
            // Floor is zero-based, so Floor 0 prints as T1; hard hits get [!].
            return (Hard ? "[!] " : "[ ] ") + "T" + (Floor + 1) + " " + Code + ": " + Msg;
        }
    }
}
