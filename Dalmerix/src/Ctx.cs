using System.Collections.Generic;
namespace TorvoLia {
 // Project: du lieu thanh vien da keo + hang muc dang giai.
 // KHONG con defaults trung: form = Defs.X (1 bang duy nhat), chua keo -> Defs.X.
 // Ctx.Beam: true khi dang giai CUA DAM (kieu C) -> khoa doc tham so ngay "kLapD"/"LmaxD"/...
 public static class Ctx {
  public static Project Prj = Project.Blank();
  public static bool Beam;
  public static bool Body;                // dang giai BE DAM THAN (kieu C): ket qua double
  static readonly HashSet<string> BeamKeys = new HashSet<string>{ "c", "kLap", "Lmax", "sDet", "sLay", "truGiao", "thep1", "thep2" };
  /// <summary>
  /// Only keys in BeamKeys get the "D" suffix, and only in beam mode. For example, "kLap" reads
  /// "kLapD" while "H" stays "H".
  /// </summary>
  static string K(string k) { return (Beam && BeamKeys.Contains(k)) ? k + "D" : k; }
  /// <summary>
  /// A value stored in the project wins. Otherwise the Defs default is used.
  /// </summary>
  public static double G(string k) { k = K(k); double v; return Prj.N.TryGetValue(k, out v) ? v : Defs.ProjectN[k]; }
  public static string GS(string k) { k = K(k); string v; return Prj.S.TryGetValue(k, out v) ? v : Defs.ProjectS[k]; }
  /// <summary>
  /// The previous Beam is restored on Dispose, so nested scopes unwind correctly when disposed in
  /// reverse order, as with using.
  /// </summary>
  sealed class ModeScope : System.IDisposable { readonly bool old; public ModeScope(bool on) { old = Beam; Beam = on; } public void Dispose() { Beam = old; } }
  public static System.IDisposable Mode(bool beam = true) { return new ModeScope(beam); }
  // ngu canh dang giai BE DAM THAN (ket qua double + dong theo + khong coban khi khong co dam)
  sealed class BodyScope : System.IDisposable {
   readonly bool old; readonly System.IDisposable m;
   /// <summary>
   /// Body forces Beam on. With on=false, the current Beam is kept rather than cleared.
   /// </summary>
   public BodyScope(bool on) { old = Body; Body = on; m = Mode(on || Beam); }
   public void Dispose() { m.Dispose(); Body = old; } }
  public static System.IDisposable BodyMode(bool on = true) { return new BodyScope(on); }
 }
}
