/*
 * Trims beam, column and footing solids where they run into slabs or other members, and returns
 * how many solids it changed or removed. Resolve first files each solid's world bounding box in a
 * 2000-unit XY grid, so a point query checks only the cell that holds the point. Step B1 lowers
 * extruded tops to the underside of "shop:" slabs, then B2 shortens or deletes rectangular beam
 * ends buried in other members; both edit KcSolid objects in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorvoLia {
public static class KcIfcJoin {
/// <summary>
/// Box holds world min x,y,z then max x,y,z; Pl holds outward planes and is null for extruded
/// solids.
/// </summary>
class S { public int El; public KcSolid B; public double[] Box; public List<double[]> Pl; }
/// <summary>
/// Tests a point given in the element's local frame with a 0.5 tolerance; faceted solids are
/// treated as convex, so the point must be inside every plane.
/// </summary>
static bool In(S s, double[] p) { if(s.Pl!=null) return s.Pl.All(q=>q[0]*p[0]+q[1]*p[1]+q[2]*p[2]-q[3]<=0.5); var b=s.B; if(p[2]<b.Z0-0.5||p[2]>b.Z0+b.Depth+0.5) return false; if(!InPoly(b.Poly,p)) return false; return !b.Holes.Any(h=>InPoly(h,p)); }
/// <summary>
/// Even-odd ray cast in XY.
/// </summary>
static bool InPoly(List<double[]> poly,double[] p){ bool c=false;int j=poly.Count-1; for(int i=0;i<poly.Count;j=i++) if((poly[i][1]>p[1])!=(poly[j][1]>p[1])&&p[0]<(poly[j][0]-poly[i][0])*(p[1]-poly[i][1])/(poly[j][1]-poly[i][1])+poly[i][0]) c=!c; return c;}
/// <summary>
/// Uses Newell's method for each face normal, skips near-zero normals, and flips each plane so the
/// centroid of all vertices lies on the negative, inner side.
/// </summary>
static List<double[]> Planes(List<List<double[]>> faces){var nm=new List<double[]>();var all=faces.SelectMany(f=>f).ToList();double cx=all.Average(q=>q[0]),cy=all.Average(q=>q[1]),cz=all.Average(q=>q[2]);foreach(var f in faces){double nx=0,ny=0,nz=0;for(int i=0;i<f.Count;i++){var a=f[i];var b=f[(i+1)%f.Count];nx+=(a[1]-b[1])*(a[2]+b[2]);ny+=(a[2]-b[2])*(a[0]+b[0]);nz+=(a[0]-b[0])*(a[1]+b[1]);}double l=Math.Sqrt(nx*nx+ny*ny+nz*nz);if(l<1e-9)continue;nx/=l;ny/=l;nz/=l;double d=nx*f[0][0]+ny*f[0][1]+nz*f[0][2];if(nx*cx+ny*cy+nz*cz-d>0){nx=-nx;ny=-ny;nz=-nz;d=-d;}nm.Add(new[]{nx,ny,nz,d});}return nm;}

public static int Resolve(List<KcSt> sts, List<KcElem> els) {
 Func<KcElem,double[],double[]> toW=(e,p)=>{double c=Math.Cos(e.Rot),sn=Math.Sin(e.Rot);return new[]{e.X+c*p[0]-sn*p[1],e.Y+sn*p[0]+c*p[1],sts[e.St].Elev+e.Z+p[2]};};
 Func<KcElem,double[],double[]> toL=(e,w)=>{double c=Math.Cos(e.Rot),sn=Math.Sin(e.Rot);double dx=w[0]-e.X,dy=w[1]-e.Y;return new[]{c*dx+sn*dy,-sn*dx+c*dy,w[2]-sts[e.St].Elev-e.Z};};
 var ss=new List<S>();var grid=new Dictionary<long,List<int>>();
 // The 100000 offset keeps keys positive for negative cells, e.g. cell (0,-1) gives
 // 100000*1000000+99999.
 Func<long,long,long> cell=(gx,gy)=>(gx+100000L)*1000000L+gy+100000L;
 // dựng khối rắn
 Action<int,KcSolid> add=(i,b)=>{var e=els[i];var pts=new List<double[]>();List<double[]> pl=null;
 if(b.Faces!=null){foreach(var f in b.Faces)pts.AddRange(f);pl=Planes(b.Faces);}
 else if(b.Poly!=null&&b.Poly.Count>=3){foreach(var q in b.Poly){pts.Add(new[]{q[0],q[1],b.Z0});pts.Add(new[]{q[0],q[1],b.Z0+b.Depth});}}
 if(pts.Count==0)return;
 var box=new[]{1e18,1e18,1e18,-1e18,-1e18,-1e18};
 foreach(var q in pts){var w=toW(e,q);for(int k=0;k<3;k++){box[k]=Math.Min(box[k],w[k]);box[k+3]=Math.Max(box[k+3],w[k]);}}
 int id=ss.Count;ss.Add(new S{El=i,B=b,Box=box,Pl=pl});
 // A box spanning x=1500 to 4100 lands in cells 0 to 2.
 for(long gx=(long)Math.Floor(box[0]/2000.0);gx<=(long)Math.Floor(box[3]/2000.0);gx++)for(long gy=(long)Math.Floor(box[1]/2000.0);gy<=(long)Math.Floor(box[4]/2000.0);gy++){long key=cell(gx,gy);List<int> lst;if(!grid.TryGetValue(key,out lst))grid[key]=lst=new List<int>();lst.Add(id);}
 };
 for(int i=0;i<els.Count;i++) foreach(KcSolid b in els[i].Body) add(i,b);
 Func<double[],Func<S,bool>,List<S>> at=(w,ok)=>{var r=new List<S>();List<int> ids;
 if(!grid.TryGetValue(cell((long)Math.Floor(w[0]/2000.0),(long)Math.Floor(w[1]/2000.0)),out ids))return r;
 foreach(int id in ids){var s=ss[id];var bx=s.Box;
 if(w[0]<bx[0]-0.5||w[0]>bx[3]+0.5||w[1]<bx[1]-0.5||w[1]>bx[4]+0.5||w[2]<bx[2]-0.5||w[2]>bx[5]+0.5)continue;
 if(ok(s)&&In(s,toL(els[s.El],w)))r.Add(s);}
 return r;};
 Func<KcElem,bool> isShopSlab=e=>e.Ifc=="IfcSlab"&&e.Key!=null&&e.Key.StartsWith("shop:");
 // && binds tighter than ||, so any element with Predef FOOTING_BEAM counts as a beam.
 Func<KcElem,bool> isBeam=e=>e.Ifc=="IfcBeam"&&e.Type!=null&&e.Type.StartsWith("Dầm")||e.Predef=="FOOTING_BEAM";
 Func<KcElem,bool> isHard=e=>{ if(e.Ifc=="IfcColumn"||e.Ifc=="IfcWall") return true;
else if(e.Ifc=="IfcFooting"&&e.Predef!="FOOTING_BEAM") return true; return false; };
 int n=0;
 // B1 hạ đỉnh dầm/cột/móng xuống mặt dưới sàn thi công
foreach(var s0 in ss.ToList()){ var e=els[s0.El]; var b=s0.B; if(b.Poly==null||b.Faces!=null) continue; if(!(isBeam(e)||e.Ifc=="IfcColumn"||e.Ifc=="IfcFooting")) continue;
var cx=b.Poly.Average(q=>q[0]);var cy=b.Poly.Average(q=>q[1]);
double top=b.Z0+b.Depth;
// sample 10mm vào trong
double qx0=b.Poly.Min(q=>q[0])+10,qx1=b.Poly.Max(q=>q[0])-10,qy0=b.Poly.Min(q=>q[1])+10,qy1=b.Poly.Max(q=>q[1])-10;
// Spacing is at most 250: an inset span of 380 gives 2 steps, so three sample columns 190 apart.
var pts=new List<double[]>();int nx=Math.Max(1,(int)Math.Ceiling((qx1-qx0)/250.0));int ny=Math.Max(1,(int)Math.Ceiling((qy1-qy0)/250.0));
for(int i=0;i<=nx;i++)for(int j=0;j<=ny;j++){var q=new[]{qx0+i*(qx1-qx0)/nx,qy0+j*(qy1-qy0)/ny};if(InPoly(b.Poly,q))pts.Add(q);}
if(pts.Count==0)pts.Add(new[]{cx,cy});
double bot=double.MinValue;bool ok2=true;
// Every sample must hit a shop slab or the solid is skipped; the new top is the highest of the
// per-sample lowest slab bottoms.
foreach(var pt in pts){var cand=at(toW(e,new[]{pt[0],pt[1],top-1}),s=>isShopSlab(els[s.El]));
 if(cand.Count==0){ok2=false;break;} bot=Math.Max(bot,cand.Min(s=>sts[els[s.El].St].Elev+els[s.El].Z+s.B.Z0));}
if(!ok2)continue;
double newTop=bot-sts[e.St].Elev-e.Z;
// Applied only when more than 1 is cut away and more than 1 of depth remains.
if(newTop>b.Z0+1.0 && newTop<top-1.0){b.Depth=newTop-b.Z0;n++;}
}
// B2 cắt đầu dầm nằm trong bê tông cứng, bỏ đoạn còn dưới 5mm
for(int to=0;to<els.Count;to++){ var e=els[to]; if(!isBeam(e)) continue;
// Iterates a copy so Body can lose a solid mid-loop.
foreach(KcSolid b in e.Body.ToList()){ if(b.Poly==null||b.Poly.Count!=4||b.Holes.Count>0)continue;
var xs=b.Poly.Select(q=>Math.Round(q[0],3)).Distinct().ToList();var ys=b.Poly.Select(q=>Math.Round(q[1],3)).Distinct().ToList();
if(xs.Count!=2||ys.Count!=2)continue;
double x0=xs.Min(),x1=xs.Max(),y0=ys.Min(),y1=ys.Max(),zm=b.Z0+b.Depth/2;double wd=y1-y0;
if(x1-x0<10)continue;
// điểm bị giữ: trong bê tông cứng, trong dầm sâu hơn, hoặc dầm cùng chiều cao có chỉ số nhỏ hơn
Func<double[],bool> held=w=>at(w,q=>q.El!=to).Any(q=>{var qe=els[q.El];
 if(isHard(qe))return true;
 if(!isBeam(qe)||q.B.Poly==null)return false;
 if(q.B.Depth>b.Depth+1)return true;if(q.B.Depth<b.Depth-1)return false;
 var ql=toL(qe,w);double qx0=q.B.Poly.Min(v=>v[0]),qx1=q.B.Poly.Max(v=>v[0]);
 bool ends=ql[0]<qx0+wd+1||ql[0]>qx1-wd-1;
 return !ends||q.El<to;});
Func<double,bool> eq=xx=>new[]{new[]{(y0+y1)/2,zm},new[]{y0+10,b.Z0+10},new[]{y1-10,b.Z0+10},new[]{y0+10,b.Z0+b.Depth-10},new[]{y1-10,b.Z0+b.Depth-10}}.All(yz=>held(toW(e,new[]{xx,yz[0],yz[1]})));
// ax and ay step inward by 5, testing the middle of each step, and stop at mid-length.
double ax=x0,ay=x1,half=(x1-x0)/2;
while(ax<x0+half&&eq(ax+2.5))ax+=5;
while(ay>x1-half&&eq(ay-2.5))ay-=5;
if(ax>x0+1||ay<x1-1){
 // Under 5 left deletes the solid; otherwise x0 vertices move to ax and the rest move to ay.
 if(ay-ax<5){e.Body.Remove(b);n++;}else{foreach(var q in b.Poly)q[0]=Math.Abs(q[0]-x0)<0.001?ax:ay;n++;}}
}}
// n counts lowered tops, trimmed ends and deleted solids.
return n;}
} }
