/*
 * Decides whether this plugin's licensed commands may run by combining an activation key kept in
 * HKCU with a trial record tied to the machine. Compute gets the machine bytes from LicCore,
 * checks a stored key first, and otherwise falls back to the trial record. Trial reads that record
 * from a registry value, a CLSID default value and up to two data files, and writes it back to all
 * of them; each copy is sealed with a truncated HMAC keyed on the machine. Status caches the
 * verdict. OnLock, LispOk and Deny read that cache, and Deny prints a message and queues the
 * dialog for the next idle. Init must run first, because it fills the command set and hooks the
 * lock event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
	// =====================================================================
	// LICENSE TRIAL + KEY
	//
	// - Dùng thử 7 ngày kể từ lần khởi động đầu tiên. Hết hạn (hoặc dữ liệu
	//   dùng thử bị sửa): các lệnh bản quyền bị chặn.
	// - Kích hoạt bằng mã dài gõ ở lệnh BQ (ghi vào HKCU).
	// =====================================================================
	public static class Lic
	{
		/// <summary>
		/// Used both for the days left, counted in whole 24-hour periods since Start, and for the
		/// calendar due date, which is Start's date plus 6.
		/// </summary>
		public const int TrialDays = 7;

		// Điện thoại liên hệ — ghép vào thông báo dùng thử/khóa để khách biết gọi ai.
		public const string Phone   = "0900 000 000";
		public const string LienHe  = "Mua bản quyền: gửi mã máy ở trên qua Zalo / điện thoại " + Phone + " để nhận mã kích hoạt.";

		/// <summary>
		/// Holds the value "Ma", the activation key stored in groups of 8, and the value "D", the
		/// encoded trial record.
		/// </summary>
		const string RegKey  = @"Software\TorvoLia\BanQuyen";
		/// <summary>
		/// Placed under a TorvoLia folder in both local and common application data by DatPaths.
		/// </summary>
		const string DatName = "vnm.dat";
		// Dấu CLSID giả trên HKCU: xóa key bản quyền không còn reset dùng thử được.
		const string HidKey  = @"Software\Classes\CLSID\{8B4E2C61-5A3F-4D19-9C7E-2F6A1B0D3E57}";

		/// <summary>
		/// Prefixed to the machine bytes before hashing, so the HMAC key in Mac is unique to each
		/// machine.
		/// </summary>
		static readonly byte[] Salt = Encoding.ASCII.GetBytes("VNM-THU|");

		/// <summary>
		/// cache and cacheAt back Status; cacheAt is also refreshed after a failed Compute.
		/// </summary>
		static Info cache;
		static DateTime cacheAt;
		/// <summary>
		/// Lets Status keep serving the last good verdict for up to an hour while Compute keeps
		/// throwing.
		/// </summary>
		static DateTime goodAt;   // lần cuối tính bản quyền thành công
		/// <summary>
		/// Stays null until Init runs, and OnLock ignores non-LISP commands while it is null.
		/// </summary>
		static HashSet<string> ours;   // tên MỌI lệnh của riêng Dalmerix
		/// <summary>
		/// Carries the command name from PopLater to OnIdlePop, which runs later on the Idle event.
		/// </summary>
		static string popWhy;

		static DateTime Now { get { return DateTime.Now; } }

		// Cache dùng lại khi cùng ngày và tính chưa quá 5 phút. Qua ngày mới PHẢI tính lại.
		public static Info Status(bool fresh = false)
		{
			DateTime now = Now;
			// A result computed at 23:58 and read at 00:01 fails the date test, so day counts roll
			// over at midnight even inside the 5-minute window.
			if (!fresh && cache != null && (now - cacheAt).TotalMinutes < 5 && now.Date == cacheAt.Date)
				return cache;
			try { cache = Compute(); goodAt = now; }
			catch (System.Exception e)
			{
				RibbonUi.Log("Lic.Status: " + e);
				// With no earlier verdict, or with one older than an hour, the result becomes
				// TrialOver; its Ok is false, so commands are blocked until Compute succeeds
				// again.
				if (cache == null || (now - goodAt).TotalHours >= 1)
					cache = new Info { K = Kind.TrialOver,
						Text = "Không kiểm tra được bản quyền (" + e.Message + ") — gửi tệp %TEMP%\\TorvoLia.log cho người bán." };
			}
			// Stamping cacheAt on failure too means a failing Compute is retried at most every 5
			// minutes, unless fresh is set.
			cacheAt = now; return cache;
		}

		public static bool LispOk(string fn)
		{
			if (Status().Ok) return true;
			Deny("(" + fn + ")");
			return false;
		}

		// ========================= Tính bản quyền =======================
		static Info Compute()
		{
			DateTime now = Now;
			byte[] raw = LicCore.MachineRaw();

			// Kích hoạt trước — mã hợp lệ thắng dù dữ liệu dùng thử có hỏng.
			var trial = Trial(raw, now);
			string ma = Reg("Ma");
			// A stored key that fails Verify falls through to the trial rules, as if no key were
			// present.
			if (!string.IsNullOrEmpty(ma))
			{
				LicCore.Key k = LicCore.Verify(ma, raw);
				if (k != null)
				{
					string who = "giấy phép số " + k.Serial.ToString("D4");
					if (k.Expiry == null)
						return new Info { K = Kind.Licensed, Serial = k.Serial,
							Text = "Đã kích hoạt — vĩnh viễn (" + who + ")." };

					DateTime due = k.Expiry.Value;
					// Clock rollback blocks only keys that expire; a key with no expiry has
					// already returned above.
					if (trial.Clock) return ClockInfo(trial);
					if (now.Date <= due)
					{
						// NGÀY LỊCH, không tính giờ: ngày hết hạn vẫn được dùng. +1 vì tính cả ngày hôm nay.
						int n = (due - now.Date).Days + 1;
						return new Info { K = Kind.Licensed, Serial = k.Serial, Until = due, DaysLeft = n,
							Text = "Đã kích hoạt — dùng đến hết " + due.ToString("dd/MM/yyyy") + " (còn " + n + " ngày, " + who + ")." };
					}
					// An expired key ends the check here, so a remaining trial does not take over.
					return new Info { K = Kind.LicenseOver, Serial = k.Serial, Until = due,
						Text = "Giấy phép hết hạn ngày " + due.ToString("dd/MM/yyyy") + " (" + who + ")." };
				}
			}

			if (trial.Clock) return ClockInfo(trial);
			if (trial.Bad)
				return new Info { K = Kind.TrialOver,
					Text = "Dữ liệu dùng thử trên máy bị sửa — bản dùng thử đã dừng." };

			// Start 01/05 09:00, now 03/05 08:00: 1.96 days floors to 1, leaving 6.
			int left = TrialDays - (int)Math.Floor((now - trial.Start).TotalDays);
			DateTime dueTrial = trial.Start.Date.AddDays(TrialDays - 1);
			if (left > 0)
				return new Info { K = Kind.Trial, DaysLeft = left, Until = dueTrial,
					Text = "Dùng thử — còn " + left + " ngày (đến hết " + dueTrial.ToString("dd/MM/yyyy") + ")." };
			return new Info { K = Kind.TrialOver, Until = dueTrial,
				Text = "Đã hết " + TrialDays + " ngày dùng thử (bắt đầu " + trial.Start.ToString("dd/MM/yyyy") + ")." };
		}

		/// <summary>
		/// Last is the latest time found in any valid stored copy.
		/// </summary>
		static Info ClockInfo(TrialRec t)
		{
			return new Info { K = Kind.Clock,
				Text = "Ngày giờ máy tính đang lùi về trước lần dùng gần nhất (" +
					   t.Last.ToString("dd/MM/yyyy HH:mm") + ") — chỉnh lại ngày giờ Windows." };
		}

		// ====================== KÍCH HOẠT ======================
		public static bool Activate(string text, out string msg)
		{
			byte[] raw = LicCore.MachineRaw();

			// Báo số ký tự đọc được để biết mã có bị cắt hay không.
			int n = LicCore.Clean(text).Length;
			var key = LicCore.Verify(text, raw);
			if (key == null)
			{
				// 112 is the length after Clean, so a wrong count points to a cut-off paste rather
				// than a wrong key.
				msg = n != 112
					? "Mã kích hoạt phải có 112 ký tự (đang có " + n + ") — chép lại đủ mã."
					: "Mã kích hoạt không đúng hoặc không dành cho máy này (mã máy " + LicCore.MachineCode() + ").";
				return false;
			}
			// An expired key is rejected before anything is saved, so an older stored key stays in
			// place.
			if (key.Expiry != null && Now.Date > key.Expiry.Value)
			{
				msg = "Mã kích hoạt này đã hết hạn ngày " + key.Expiry.Value.ToString("dd/MM/yyyy") + ".";
				return false;
			}

			SetReg("Ma", LicCore.Group(LicCore.Clean(text), 8));
			// Recomputes from scratch so the cache picks up the new key; the result can still be
			// not Ok, for example on clock rollback.
			Info st = Status(true);
			msg = st.Text;
			return st.Ok;
		}

		// =========== TỆP TIN + REGISTRY (dự phòng, xóa một chỗ vẫn còn chỗ khác) ===========
		static string[] DatPaths()
		{
			// A folder whose path cannot be resolved is dropped, so the array may hold fewer than
			// two paths.
			return new[] {
				Environment.SpecialFolder.LocalApplicationData,
				Environment.SpecialFolder.CommonApplicationData }
				.Select(f => { try { return Path.Combine(Environment.GetFolderPath(f), "TorvoLia", DatName); }
					catch { return null; } })
				.Where(p => p != null).ToArray();
		}

		/// <summary>
		/// Records store whole minutes since LicCore.Epoch as an int, which gives them minute
		/// precision.
		/// </summary>
		static int Min(DateTime d)
		{
			return (int)Math.Floor((d - LicCore.Epoch).TotalMinutes);
		}

		static DateTime FromMin(int m)
		{
			return LicCore.Epoch.AddMinutes(m);
		}

		/// <summary>
		/// The key is SHA-256 of Salt plus the machine bytes, and only the first 8 bytes of the
		/// HMAC-SHA256 are kept, so a copy taken from another machine fails to verify.
		/// </summary>
		static byte[] Mac(byte[] machine, byte[] data)
		{
			byte[] key;
			using (SHA256 sha = SHA256.Create())
				key = sha.ComputeHash(Salt.Concat(machine).ToArray());
			using (var hmac = new HMACSHA256(key))
				return hmac.ComputeHash(data).Take(8).ToArray();
		}

		static string Enc(byte[] machine, int start, int last)
		{
			// 8 bytes, start then last, in BitConverter byte order; with the 8-byte tag that makes
			// 16 bytes, or 24 Base64 characters.
			byte[] body = BitConverter.GetBytes(start).Concat(BitConverter.GetBytes(last)).ToArray();
			return Convert.ToBase64String(body.Concat(Mac(machine, body)).ToArray());
		}

		/// <summary>
		/// Returns null on bad Base64, on any length other than 16, or on a tag mismatch; otherwise
		/// it returns { start, last }.
		/// </summary>
		static int[] Dec(byte[] machine, string s)
		{
			try
			{
				byte[] all = Convert.FromBase64String(s.Trim());
				if (all.Length != 16) return null;
				byte[] body = all.Take(8).ToArray();
				if (!Mac(machine, body).SequenceEqual(all.Skip(8))) return null;
				return new[] { BitConverter.ToInt32(all, 0), BitConverter.ToInt32(all, 4) };
			}
			catch { return null; }
		}

		// Đọc mốc dùng thử từ registry, dấu CLSID và các tệp; ghi lại khi thiếu hoặc đã cũ.
		static TrialRec Trial(byte[] machine, DateTime now)
		{
			// Missing or unreadable sources are added as null and later skipped, so only copies
			// that exist but fail Dec mark the record broken.
			var stored = new List<string> { Reg("D"), Hid() };
			foreach (string path in DatPaths())
			{
				try { stored.Add(File.Exists(path) ? File.ReadAllText(path) : null); }
				catch { stored.Add(null); }
			}

			var valid = new List<int[]>();
			bool broken = false;
			foreach (string s in stored)
			{
				if (string.IsNullOrWhiteSpace(s)) continue;
				int[] v = Dec(machine, s);
				if (v == null) broken = true;
				else valid.Add(v);
			}

			int cur = Min(now);
			int start, last;
			var rec = new TrialRec();
			// Every copy present failed verification: the trial is marked Bad and nothing is
			// written back, so the stop persists.
			if (valid.Count == 0 && broken)
			{
				rec.Bad = true;
				start = last = cur;
			}
			else if (valid.Count == 0)
				start = last = cur;
			else
			{
				// Merging takes the earliest start and the latest last, so deleting or restoring
				// an older copy cannot push start later or last earlier.
				start = valid.Min(r => r[0]);
				last = valid.Max(r => r[1]);
			}
			rec.Start = FromMin(start);
			rec.Last = FromMin(last);
			// A 60-minute tolerance applies: with last at 10:00, a clock reading 09:30 passes but
			// 08:50 sets Clock, and last is not advanced.
			if (cur < last - 60) rec.Clock = true;
			else if (cur > last) last = cur;

			if (!rec.Bad)
			{
				string enc = Enc(machine, start, last);
				// Rewrites when the newest stored last is more than 10 minutes old, or when any
				// copy is missing or invalid, so healthy copies are written at most about every 10
				// minutes; with no valid copies the default pair gives 0.
				bool rewrite = cur - valid.DefaultIfEmpty(new int[2]).Max(r => r[1]) > 10
					|| valid.Count < stored.Count || broken;
				if (rewrite || stored.Any(string.IsNullOrWhiteSpace))
				{
					SetReg("D", enc);
					SetHid(enc);
					foreach (string path in DatPaths())
					{
						try
						{
							Directory.CreateDirectory(Path.GetDirectoryName(path));
							File.WriteAllText(path, enc);
						}
						catch { }
					}
				}
			}
			return rec;
		}

		/// <summary>
		/// Returns null when the key is absent, when the value is not a string, or when reading
		/// throws.
		/// </summary>
		static string Reg(string name)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey))
					return key == null ? null : key.GetValue(name) as string;
			}
			catch { return null; }
		}

		static string Hid()
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(HidKey))
					return key == null ? null : key.GetValue("") as string;
			}
			catch { return null; }
		}

		/// <summary>
		/// Failures are only logged, so the other copies still carry the record.
		/// </summary>
		static void SetHid(string v)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(HidKey))
					key.SetValue("", v);
			}
			catch (System.Exception e) { RibbonUi.Log("Lic.SetHid: " + e.Message); }
		}

		static void SetReg(string name, string v)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
					key.SetValue(name, v);
			}
			catch (System.Exception e) { RibbonUi.Log("Lic.SetReg: " + e.Message); }
		}

		public static void Init()
		{
			ours = OurCommands();
			AcApp.DocumentManager.DocumentLockModeChanged += OnLock;
			Info st = Status(true);
			Write("\nDalmerix — bản quyền: " + st.Text +
				(st.K == Kind.Licensed ? "" : " Gõ BQ để xem mã máy / nhập mã kích hoạt (Zalo " + Phone + ").") + "\n");
			// Shows the popup when use is blocked, when 3 or fewer trial days are left, or when a
			// key with an expiry has 7 or fewer days left.
			if (!st.Ok || (st.K == Kind.Trial && st.DaysLeft <= 3) || (st.K == Kind.Licensed && st.Until != null && st.DaysLeft <= 7))
				PopLater("");
		}

		// Tên lệnh của riêng assembly này, đọc qua reflection.
		static HashSet<string> OurCommands()
		{
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Only classes listed in assembly-level CommandClass attributes are scanned, and Free
			// names are removed afterwards so BQ, -BQ and RIB are never blocked.
			foreach (CommandClassAttribute cls in typeof(Lic).Assembly.GetCustomAttributes(typeof(CommandClassAttribute), false))
			{
				try
				{
					foreach (var method in cls.Type.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance
						| System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
						foreach (CommandMethodAttribute cm in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
							if (!string.IsNullOrEmpty(cm.GlobalName)) names.Add(cm.GlobalName);
				}
				catch (System.Exception e) { RibbonUi.Log("Lic.OurCommands " + cls.Type + ": " + e.Message); }
			}
			foreach (string f in Free) names.Remove(f);
			return names;
		}

		static void OnLock(object s, DocumentLockModeChangedEventArgs e)
		{
			try
			{
				string g = e.GlobalCommandName;
				// Names shaped like (C:NAME) are handled as LISP commands and return here, whether
				// they are registered or not.
				string name = LispCmd(g);
				if (name != null)
				{
					bool blocked;
					lock (lispCmds) blocked = lispCmds.Contains(name);
					// Only LISP names registered through AddLispCmds are checked; e.Veto stops the
					// command before it runs.
					if (blocked && !Status(false).Ok) { e.Veto(); Deny(name); }
					return;
				}
				if (string.IsNullOrEmpty(g) || ours == null || !ours.Contains(g)) return;
				if (Status(false).Ok) return;
				e.Veto();
				Deny(g);
			}
			catch (System.Exception ex) { RibbonUi.Log("Lic.OnLock: " + ex.Message); }
		}

		/// <summary>
		/// Strips a leading C: and skips blank names and Free names, comparing in upper case.
		/// </summary>
		public static void AddLispCmds(IEnumerable<string> names)
		{
			lock (lispCmds)
				foreach (string n0 in names)
				{
					string n = (n0 ?? "").Trim();
					if (n.StartsWith("C:", StringComparison.OrdinalIgnoreCase)) n = n.Substring(2);
					if (n.Length > 0 && !Free.Contains(n.ToUpperInvariant())) lispCmds.Add(n);
				}
		}

		// "(C:XXX)" → "XXX"; mọi dạng khác → null.
		static string LispCmd(string c)
		{
			// "(C:ABC)" gives "ABC"; "(C:)" is too short, and names with spaces or other symbols
			// give null.
			if (string.IsNullOrEmpty(c) || c.Length < 5 || c[0] != '(' || c[c.Length - 1] != ')') return null;
			string ct = c.Substring(1, c.Length - 2).Trim();
			if (!ct.StartsWith("C:", StringComparison.OrdinalIgnoreCase)) return null;
			ct = ct.Substring(2);
			if (ct.Length <= 0 || !ct.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')) return null;
			return ct;
		}

		public static void ReloadKt()
		{
			try
			{
				Document doc = AcApp.DocumentManager.MdiActiveDocument;
				if (doc == null) return;
				// After activation, asks LISP to re-run its routines, but only when both symbols
				// are non-nil.
				doc.SendStringToExecute("(if (and vnmkt:run vnmkt:locked) (progn (vnmkt:run) (vnmlic:wrap-all))) ", true, false, false);
			}
			catch (System.Exception ex) { RibbonUi.Log("Lic.ReloadKt: " + ex.Message); }
		}

		public static void Deny(string cmd)
		{
			Info st = Status(false);
			Write("\nDalmerix: " + (string.IsNullOrEmpty(cmd) ? "lệnh" : "lệnh " + cmd) + " cần bản quyền — " + st.Text +
				" Gõ BQ để nhập mã kích hoạt; mua bản quyền: Zalo " + Phone + ".\n");
			PopLater(cmd);
		}

		static void PopLater(string cmd)
		{
			// Shows at most one popup every 20 seconds; calls inside that window only print the
			// text.
			if ((DateTime.Now - lastPop).TotalSeconds < 20) return;
			lastPop = DateTime.Now;
			popWhy = cmd;
			AcApp.Idle += OnIdlePop;
		}

		static void OnIdlePop(object s, EventArgs e)
		{
			Document doc = AcApp.DocumentManager.MdiActiveDocument;
			if (doc == null) return;
			// Stays subscribed until a document exists, then removes itself before any check, so
			// one queued popup shows at most once.
			AcApp.Idle -= OnIdlePop;
			try
			{
				// When bit 4 of CMDACTIVE is set, the popup is dropped, because the handler is
				// already removed.
				if ((Convert.ToInt32(AcApp.GetSystemVariable("CMDACTIVE")) & 4) != 0) return;
				ShowDialog(popWhy);
			}
			catch (System.Exception ex) { RibbonUi.Log("Lic.Pop: " + ex.Message); }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ShowDialog(string why)
		{
			// Wraps AutoCAD's main window handle so the dialog is modal over it; with no handle
			// the dialog opens without an owner.
			IntPtr owner = AcApp.MainWindow.Handle;
			using (var form = new LicForm(why))
			{
				if (owner != IntPtr.Zero) form.ShowDialog(new Owner { Handle = owner });
				else form.ShowDialog();
			}
		}

		/// <summary>
		/// Does nothing when no document is active, and errors are swallowed so callers in event
		/// handlers never throw.
		/// </summary>
		public static void Write(string s)
		{
			try
			{
				Document doc = AcApp.DocumentManager.MdiActiveDocument;
				if (doc != null) doc.Editor.WriteMessage(s);
			}
			catch { }
		}

		/// <summary>
		/// Commands always allowed, so a user can still open the licence dialog after expiry.
		/// </summary>
		static readonly string[] Free = { "BQ", "-BQ", "RIB" };
		static readonly HashSet<string> lispCmds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		static DateTime lastPop = DateTime.MinValue;

		/// <summary>
		/// Ok is true only for Trial and Licensed.
		/// </summary>
		public sealed class Info
		{
			public Kind K;
			public int DaysLeft;
			public DateTime? Until;
			public int Serial;
			public string Text;
			public bool Ok { get { return K == Kind.Trial || K == Kind.Licensed; } }
		}

		/// <summary>
		/// Bad means every stored copy failed verification; Clock means the clock is more than 60
		/// minutes behind Last.
		/// </summary>
		sealed class TrialRec
		{
			public DateTime Start;
			public DateTime Last;
			public bool Bad;
			public bool Clock;
		}

		sealed class Owner : System.Windows.Forms.IWin32Window
		{
			public IntPtr Handle { get; set; }
		}

		public enum Kind { Trial, Licensed, TrialOver, LicenseOver, Clock }
	}
}
