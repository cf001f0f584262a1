using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ACAD = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System;
using System.Collections.Generic;

namespace TorvoLia
{
	// Lệnh mở hộp thoại bản quyền. Luôn dùng được, kể cả khi hết hạn — đây là
	// cách khách nhập mã kích hoạt.
	public class LicCmds
	{
		[CommandMethod("BQ")]
		public void BQ()
		{
			// Any failure to open the dialog falls back to the command-line prompt.
			try { Lic.ShowDialog(null); }
			catch (System.Exception) { BQDong(); }   // không mở được hộp thoại → nhập từ dòng lệnh
		}

		public void BanQuyen() { BQ(); }

		// Dòng lệnh luôn trả lời được — khi hộp thoại không mở được.
		[CommandMethod("-BQ")]
		public void BQDong()
		{
			Editor ed = ACAD.DocumentManager.MdiActiveDocument.Editor;
			// Forces a fresh check so the shown state is current.
			ed.WriteMessage("\nBản quyền: " + Lic.Status(true).Text + "\nMã máy: " + LicCore.MachineCode());
			// Spaces are allowed so a key pasted in groups is kept whole.
			var r = ed.GetString(new PromptStringOptions("\nMã kích hoạt <Enter: bỏ qua>: ") { AllowSpaces = true });
			if (r.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(r.StringResult)) return;
			string msg;
			bool ok = Lic.Activate(r.StringResult, out msg);
			ed.WriteMessage("\n" + (ok ? "Kích hoạt xong: " : "Chưa kích hoạt: ") + msg);
			if (ok) Lic.ReloadKt();
		}

		// Cho KT đăng ký tên lệnh LISP cần bản quyền.
		[LispFunction("vnm-lic-cmds")]
		public object LicCmdList(ResultBuffer args)
		{
			var names = new List<string>();
			if (args != null)
				foreach (TypedValue v in args.AsArray()) { string s = v.Value as string; if (!string.IsNullOrEmpty(s)) names.Add(s); }
			Lic.AddLispCmds(names);
			return names.Count;
		}

		[LispFunction("vnm-lic")]
		public object LicOk(ResultBuffer args)
		{
			// True reaches LISP as T and null as nil.
			if (Lic.Status().Ok) return true;
			Lic.Deny("");
			return null;
		}
	}
}
