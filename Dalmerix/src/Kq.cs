using System.Collections.Generic;
using System.Linq;
namespace TorvoLia {
 public class Bar {
  public string Key, Name, Type, Lab; public int D, N, No, Nl, Len; public int[] Dims;
  public string Mark; // nhan thanh thep "No" (tu viet, tra soat): thanh phan hien "No (Mark)"
  public bool Avg;    // thang "2 thanh/lop" da san rong (sl hien tai < ra)
  // tach doan (ctx.Beam): do dai dung theo tung doan; 0 = doan do khong di qua
  public int[] Lens;
  /// <summary>
  /// Len is in mm. For example, Len 6000 and N 4 give 24 m × Calc.Kgm(D).
  /// </summary>
  public double KgPer { get { return Len / 1000.0 * N * Calc.Kgm(D); } }
  /// <summary>
  /// An empty or null Mark falls back to the number No.
  /// </summary>
  public string Mk { get { return string.IsNullOrEmpty(Mark) ? No.ToString() : Mark; } }
  public string[] Txt;                                   // highlight thay the
  public System.Collections.Generic.List<double[]> Kinks; // polyline thanh phan 3D (khong uon) WCS
  public bool KinkR;                                      // hien ban kinh +->- (dot nguoc)
  public string Tang;                                     // cot PHAN HE TANG khi tach: CTM/HAM/CVC/""
 }
 public class Part { public string Code, Name, Tang; public System.Nullable<double>[] Dims; public double V; public int K = 1; }
 public class NeckB { public double[] Xs, Ys; public System.Collections.Generic.List<double[]> Pts; public int N; }
 // Ket qua giai. Tra ve thay vi luu file (ma ngoai dung ngay).
 public class Res {
  public double Hc, H1, A0, B0, H2, H, Wing;
  public double F, Kg;                       // Dien tich (m2) / The tich (m3) - CHI de tinh KL
  public double Xt0, Xt1, Yt0, Yt1, WL, WR;
  public int N2L, N2R; public bool Rib;
  public NeckB Nb, Nb2;
  public System.Collections.Generic.List<double[]> Piles;
  /// <summary>
  /// Split-run bars stay in Runs and are not copied here, so code that looks up bars by key should
  /// use BarOf rather than Bars alone.
  /// </summary>
  public List<Bar> Bars = new List<Bar>();
  /// <summary>
  /// Bars is searched first, then the bars of runs with Split set. The first match wins and later
  /// duplicate keys are ignored. The result is null when neither has the key.
  /// </summary>
  public Bar BarOf(string k) { return Bars.FirstOrDefault(q => q.Key == k) ?? Runs.FirstOrDefault(q => q.Split && q.Bar != null && q.Bar.Key == k)?.Bar; }
  public List<Part> Parts = new List<Part>();
  public Dictionary<string, Bar> At = new Dictionary<string, Bar>(); // trum nghieng
  public List<BeamRun> Runs = new List<BeamRun>();
 }
}
