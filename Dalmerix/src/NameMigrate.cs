using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using A = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ADB = Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia {
// Đổi tên tài nguyên cũ "VNM*"→"DALMERIX*" trong BẢN VẼ ĐANG MỞ (an toàn: nếu tên MỚI đã tồn tại thì GỘP vào cái mới
// (DIM trỏ sang, purge bỏ rỗng) thay vì ghi đè), để kiểu DIM tra cứu TCVN ăn.
public static class NameMigrate {
	/// <summary>
	/// Keyed by the database's native pointer and shared by Later and Ensure, so each open drawing
	/// is migrated at most once per session.
	/// </summary>
	static readonly HashSet<IntPtr> done = new HashSet<IntPtr>();
	public static void Hook() {
		// Đổi tên ở thời điểm vào bản vẽ có lỗi "Command in progress" (ghi DB ngoài thao tác/DocumentLock) → chạy
		// LẦN ĐẦU VÀO bản vẽ: bắt DocumentActivated + Later() chạy NGAY (bản vẽ mở trước) + ở Idle.
		var dm = A.DocumentManager;
		dm.DocumentActivated += (s, e) => Later();
		Later();
	}
	static void Later() {
		EventHandler h = null;
		// Declared first so the handler can unsubscribe itself.
		h = (s, e) => {
			var d = A.DocumentManager.MdiActiveDocument;
			if (d == null) { A.Idle -= h; return; }
			// Stays subscribed while a command is running and retries on a later Idle.
			if (!string.IsNullOrEmpty(d.CommandInProgress)) return;          // đang trong lệnh khác → đợi Idle sau
			A.Idle -= h;
			try {
				// The drawing is marked as handled before Run, so a run that throws is not retried
				// for that drawing in this session.
				if (done.Contains(d.Database.UnmanagedObject)) return;       // bản vẽ này đã xử lý
				done.Add(d.Database.UnmanagedObject);
				int n;
				using (d.LockDocument()) n = Run(d.Database);                // khóa bản vẽ → ghi DB an toàn
				if (n > 0) d.Editor.WriteMessage("\nDalmerix: đã đổi {0} tên cũ \"VNM…\" trong bản vẽ sang \"DALMERIX…\" (kiểu DIM, kiểu chữ, block, layer).\n", n);
			} catch (System.Exception ex) { RibbonUi.Log("NameMigrate: " + ex.Message); }
		};
		A.Idle += h;
	}
	public static void Ensure(Autodesk.AutoCAD.DatabaseServices.Database db) {     // chạy 1 lần/bản vẽ (dự phòng)
		if (db == null || done.Contains(db.UnmanagedObject)) return; done.Add(db.UnmanagedObject);
		try { Run(db); } catch (System.Exception ex) { RibbonUi.Log("NameMigrate.Ensure: " + ex.Message); }
	}
	public static int Run(ADB.Database db) {
		int n = 0; var moved = new List<string>();
		using (var tr = db.TransactionManager.StartTransaction()) {
			var dst = (ADB.DimStyleTable)tr.GetObject(db.DimStyleTableId, ADB.OpenMode.ForRead);
			// gom ánh xạ trước (tránh sửa trong lúc duyệt): VNM_1-N → DALMERIX_1-N; VNM_TCVN (khung legacy) → DALMERIX_1-<dimscale>
			var pairs = new List<Tuple<ADB.ObjectId, string>>();
			foreach (ADB.ObjectId id in dst) {
				var rec = (ADB.DimStyleTableRecord)tr.GetObject(id, ADB.OpenMode.ForRead);
				var m = Regex.Match(rec.Name, @"^VNM_1-(\d+)$", RegexOptions.IgnoreCase);
				if (m.Success) pairs.Add(Tuple.Create(id, "DALMERIX_1-" + m.Groups[1].Value));
				else if (string.Equals(rec.Name, "VNM_TCVN", StringComparison.OrdinalIgnoreCase))
					pairs.Add(Tuple.Create(id, "DALMERIX_1-" + Math.Round(rec.Dimscale > 0 ? rec.Dimscale : 100.0).ToString(CultureInfo.InvariantCulture)));
			}
			// ưu tiên style KHUNG (VNM_1-...) — nếu có cả style ICON (VNM_TCVN cũ) thì style icon được GỘP
			// VÀO style khung, để DIM trong các khung cũ (trỏ VNM_TCVN) đổi sang khung.
			foreach (var p in pairs.OrderBy(x => ((ADB.DimStyleTableRecord)tr.GetObject(x.Item1, ADB.OpenMode.ForRead)).Name.StartsWith("VNM_1-", StringComparison.OrdinalIgnoreCase) ? 0 : 1)) {
				var rec = (ADB.DimStyleTableRecord)tr.GetObject(p.Item1, ADB.OpenMode.ForRead);
				string oldName = rec.Name;
				// Checked per pair, so a name created by an earlier rename in this loop counts as
				// existing and triggers a merge.
				dst = (ADB.DimStyleTable)tr.GetObject(db.DimStyleTableId, ADB.OpenMode.ForRead);
				if (!dst.Has(p.Item2)) {                                                       // không đụng → đổi tên TẠI CHỖ
					rec.UpgradeOpen(); rec.Name = p.Item2; n++; moved.Add(oldName + "→" + p.Item2);
					continue;
				}
				// Tên MỚI ĐÃ TỒN TẠI: GỘP — trỏ mọi DIM về cái MỚI rồi xóa cái CŨ.
				var target = dst[p.Item2];
				int fixd = 0;
				foreach (ADB.ObjectId bid in (ADB.BlockTable)tr.GetObject(db.BlockTableId, ADB.OpenMode.ForRead))
					foreach (ADB.ObjectId eid in (ADB.BlockTableRecord)tr.GetObject(bid, ADB.OpenMode.ForRead)) {
						if (!eid.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(ADB.Dimension)))) continue;
						var dim = (ADB.Dimension)tr.GetObject(eid, ADB.OpenMode.ForRead);
						if (dim.DimensionStyle != p.Item1) continue;
						// A dimension that cannot be opened for write keeps the old style and is
						// not counted.
						try { dim.UpgradeOpen(); dim.DimensionStyle = target; fixd++; } catch { }
					}
				// Also copies the target's settings into the current dimension variables so they
				// match the new current style.
				if (db.Dimstyle == p.Item1) { db.Dimstyle = target; db.SetDimstyleData((ADB.DimStyleTableRecord)tr.GetObject(target, ADB.OpenMode.ForRead)); }
				var pg = new ADB.ObjectIdCollection { p.Item1 }; db.Purge(pg);                 // bỏ style cũ lơ lửng (nếu purge được)
				// Purge leaves in the collection only IDs nothing references, so the old style is
				// erased only when no dimension or setting still uses it.
				if (pg.Count > 0) { try { rec.UpgradeOpen(); rec.Erase(); } catch { } }        // purge không dọn → XÓA HẲN (DIM đã trỏ bản mới) — không để sót 2 bản trước sau
				n++; moved.Add(oldName + "→" + p.Item2 + " (gộp, " + fixd + " DIM)");
			}
			var tst = (ADB.TextStyleTable)tr.GetObject(db.TextStyleTableId, ADB.OpenMode.ForRead);
			// Text style and layer are renamed only when the new name is free; otherwise both
			// names remain.
			if (tst.Has("VNM") && !tst.Has("DALMERIX")) {
				var rec = (ADB.TextStyleTableRecord)tr.GetObject(tst["VNM"], ADB.OpenMode.ForWrite); rec.Name = "DALMERIX"; n++; moved.Add("chữ VNM→DALMERIX");
			}
			// BLOCK: VNM_*/VNMREF_* → DALMERIX_*/DTOOLREF_* ngay trong bản vẽ (block không thừa kế runtime)
			var bt = (ADB.BlockTable)tr.GetObject(db.BlockTableId, ADB.OpenMode.ForRead);
			var bring = new List<Tuple<ADB.ObjectId, string>>();
			foreach (ADB.ObjectId bid in bt) {
				var br = (ADB.BlockTableRecord)tr.GetObject(bid, ADB.OpenMode.ForRead);
				if (br.IsLayout || br.IsAnonymous || br.IsFromExternalReference || br.IsDependent) continue;
				string bn = br.Name, nn = null;
				// VNMREF_COT becomes DTOOLREF_COT; the prefix match ignores case.
				if (bn.StartsWith("VNMREF_", StringComparison.OrdinalIgnoreCase)) nn = "DTOOLREF_" + bn.Substring(7);
				else if (bn.StartsWith("VNM_", StringComparison.OrdinalIgnoreCase)) nn = "DALMERIX_" + bn.Substring(4);
				if (nn != null && !bt.Has(nn)) bring.Add(Tuple.Create(bid, nn));
			}
			foreach (var p in bring) { var br = (ADB.BlockTableRecord)tr.GetObject(p.Item1, ADB.OpenMode.ForWrite); br.Name = p.Item2; n++; }
			if (bring.Count > 0) moved.Add(bring.Count + " block");
			var ltb = (ADB.LayerTable)tr.GetObject(db.LayerTableId, ADB.OpenMode.ForRead);
			if (ltb.Has("VNM-ID") && !ltb.Has("DALMERIX-ID")) {
				var rec = (ADB.LayerTableRecord)tr.GetObject(ltb["VNM-ID"], ADB.OpenMode.ForWrite); rec.Name = "DALMERIX-ID"; n++; moved.Add("layer VNM-ID→DALMERIX-ID");
			}
			// Everything commits together; an exception before this discards every rename.
			tr.Commit();
		}
		if (n > 0) RibbonUi.Log("NameMigrate: " + string.Join(", ", moved));
		return n;
	}
}
}
