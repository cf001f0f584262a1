/*
 * Builds a sloped cantilever slab (ô văng) and a pad footing plan. OvDoc.Build turns the parameter
 * dictionary into section geometry: the slab corners, plus the top and bottom main bar polylines
 * with their segment lengths. Compute (bar schedule, concrete and formwork) and Sec0 (the drawn
 * section) both call Build on the same dictionary. PadShape treats the footing as a
 * counter-clockwise polygon. Outline and Offset give the line inset by cover, Chord cuts it at
 * each bar position from Pos, and Mesh splits the bars into full-length and chamfer-shortened
 * groups. Neck2 and Col2Rect rotate and shift a second column's local shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
namespace TorvoLia
{
    // ===== Ô văng DỐC (slanted cantilever slab, edge beam or embedded wall) =====
    public static class OvDoc
    {
        /// <summary>
        /// Returns def only when the key is absent; a stored 0 is returned as 0, so optional
        /// switches such as "goc", "hr", "vong" and "d3" are tested with &gt;0.
        /// </summary>
        static double V(Dictionary<string,double> p,string k,double def=0){double x;return p.TryGetValue(k,out x)?x:def;}
        static string I(double v){return Calc.I(v);}
        static double[] pt(double x,double y){return new double[]{x,y};}
        /// <summary>
        /// Returns false only when both the slope angle and the drop height are zero or negative.
        /// </summary>
        public static bool On(Dictionary<string,double> p){return V(p,"goc",0)>0||V(p,"hr",0)>0;}
        static double[] Add(double[] a,double[] b,double k){return new[]{a[0]+k*b[0],a[1]+k*b[1]};}
        static double Dist(double[] a,double[] b){return Math.Sqrt((a[0]-b[0])*(a[0]-b[0])+(a[1]-b[1])*(a[1]-b[1]));}
        /// <summary>
        /// Th is the angle in radians, Ls the slab length along the slope, and T the thickness
        /// measured normal to it. TopDims and BotDims hold the rounded segment lengths of Top and
        /// Bot in drawing order.
        /// </summary>
        public class Geo
        {
            public double Th,Ls,T,Hr,Bd,Hd;
            public double[] U,N;
            public List<double[]> Top=new List<double[]>(),Bot=new List<double[]>();
            public double[] P0,P1,P2,P3,TopDims,BotDims;
            public double SlopeTop,SlopeBot;
        }
        // Origin at the wall face, top level; the slab's top edge starts at (0,-hr).
        // U = slab direction (+x, tilted down by th), N = normal to the slab, downward.
        public static Geo Build(Dictionary<string,double> p)
        {
            Geo g=new Geo();
            double th=V(p,"goc",0)*Math.PI/180.0;
            // Here L is the cover p["a"], not the edge length. d3 falls back to d1 so the bottom
            // bar line still has a position in a one-layer slab.
            double L=p["a"],d1=p["d1"],d3=V(p,"d3",0)>0?p["d3"]:p["d1"];
            g.Th=th;g.T=p["t1"];g.Hr=V(p,"hr",0);g.Bd=p["bd"];g.Hd=p["hd"];
            double B=p["B"],neo=p["neo"];
            // U and N are perpendicular unit vectors: (1,0) and (0,-1) at 0°, about (0.985,-0.174)
            // and (-0.174,-0.985) at 10°.
            g.U=new[]{Math.Cos(th),-Math.Sin(th)};
            g.N=new[]{-Math.Sin(th),-Math.Cos(th)};
            // Ls is the sloped length whose horizontal projection is B; B = 1000 at 10° gives Ls ≈
            // 1015.4.
            g.Ls=B/Math.Cos(th);
            g.P0=pt(0,-g.Hr);
            g.P1=Add(g.P0,g.U,g.Ls);
            g.P2=Add(g.P1,g.N,g.T);
            // P3 is the underside at the wall face, T/cos th below P0 because the normal thickness
            // is cut vertically there; P0→P1→P2→P3 is the slab outline.
            g.P3=pt(0,-g.Hr-g.T/Math.Cos(th));
            // tu and td are the distances from the top and bottom faces to the bar centres. m is
            // the leg that fits between the two bar lines, clamped at 0; T=100, cover 20, d1=d3=10
            // gives tu=td=25 and m=50.
            double tu=L+d1/2,td=L+d3/2;
            double m=Math.Max(0,g.T-tu-td);
            double[] A=Add(g.P0,g.N,tu),E=Add(g.P0,g.N,g.T-td);
            // Slides from q along U to abscissa x; it divides by cos th, so th must stay below
            // 90°.
            Func<double[],double,double[]> EdgeX=delegate(double[] q,double x){return Add(q,g.U,(x-q[0])/g.U[0]);};
            double bcut=g.Ls-L;
            // A−P0 and E−P0 lie along N, so their dot with U is zero and q1, q2 are just A, E
            // moved Ls−L along the slope, leaving cover at the tip.
            double[] q1=Add(A,g.U,bcut-Dot(Sub(A,g.P0),g.U)),q2=Add(E,g.U,bcut-Dot(Sub(E,g.P0),g.U));
            // With "ngoai" set, the anchor abscissa lies a cover plus clearances behind the wall
            // face x=0. Otherwise it lies the same distance in from the beam's far face x=−Bd.
            double vz=V(p,"ngoai",0)>0?-L-8-d1/2-(d1+10):-g.Bd+L+8+d1/2;
            if(g.Hr<=0)
            {
                // x where the top bar line reaches y=−tu, taken as 0 when flat; th=10°, tu=25
                // gives A ≈ (−4.34,−24.62) and pa ≈ −2.19.
                double pa=Math.Abs(Math.Tan(th))<1e-9?0:(A[0]+(A[1]+tu)/Math.Tan(th));
                double[] U0=pt(pa,-tu);
                // Horizontal anchor back over the support, slope, then an m-long leg turned down
                // at the tip; TopDims lists these three lengths.
                g.Top=new List<double[]>{pt(-g.Bd-neo,-tu),U0,q1,Add(q1,g.N,m)};
                g.TopDims=new[]{Math.Round(pa+g.Bd+neo),Math.Round(Dist(U0,q1)),Math.Round(m)};
                double[] z=EdgeX(E,vz);
                // The bottom bar turns up (−N) at the tip and has only three points here.
                g.Bot=new List<double[]>{z,q2,Add(q2,g.N,-m)};
                g.BotDims=new[]{Math.Round(Dist(z,q2)),Math.Round(m)};
            }
            else if(V(p,"vong",0)>0)
            {
                // Both bars get m-long legs at both ends, the top ones pointing down and the
                // bottom ones up; Compute schedules these as "Un" and "U".
                double[] ff=EdgeX(A,vz),fg=EdgeX(E,vz);
                g.Top=new List<double[]>{Add(ff,g.N,m),ff,q1,Add(q1,g.N,m)};
                g.TopDims=new[]{Math.Round(m),Math.Round(Dist(ff,q1)),Math.Round(m)};
                g.Bot=new List<double[]>{Add(fg,g.N,-m),fg,q2,Add(q2,g.N,-m)};
                g.BotDims=new[]{Math.Round(m),Math.Round(Dist(fg,q2)),Math.Round(m)};
            }
            else
            {
                // Bars end in a vertical leg of length neo rising from the anchor; the bottom
                // bar's anchor is shifted d1+10 along x, and TopDims[0] is neo unrounded.
                double[] u1a=EdgeX(A,vz),l1a=EdgeX(E,vz+d1+10);
                g.Top=new List<double[]>{pt(u1a[0],u1a[1]+neo),u1a,q1,Add(q1,g.N,m)};
                g.TopDims=new[]{neo,Math.Round(Dist(u1a,q1)),Math.Round(m)};
                g.Bot=new List<double[]>{pt(l1a[0],l1a[1]+neo),l1a,q2,Add(q2,g.N,-m)};
                g.BotDims=new[]{neo,Math.Round(Dist(l1a,q2)),Math.Round(m)};
            }
            // Both equal Ls−L, the sloped run from the wall face to the tip cover.
            g.SlopeTop=Dist(A,q1);g.SlopeBot=Dist(E,q2);
            return g;
        }
        static double[] Sub(double[] a,double[] b){return new[]{a[0]-b[0],a[1]-b[1]};}
        static double Dot(double[] a,double[] b){return a[0]*b[0]+a[1]*b[1];}
        public static Res Compute(Dictionary<string,double> p)
        {
            Res r=new Res{H=p["t1"]};
            Geo g=Build(p);
            // Here L is the edge length and A the cover, unlike in Build.
            double L=p["L"],A=p["a"],d1=p["d1"],d2=p["d2"];
            double hr=V(p,"hr",0),vong=V(p,"vong",0);
            int n5=Calc.Cnt(L-2*A,p["s1"]);
            // hook is true exactly when Build takes its "vong" branch with both-end legs.
            bool hook=hr>0&&vong>0;
            // The name says whether the foot anchors in the beam (drop present) or the slab; Mark
            // is set apart from the key.
            Bar b1=hook?Calc.Bar("1","Thép lớp trên ô văng (móc xuống hai đầu)",d1,"Un",g.TopDims,n5,"Ø"+I(d1)+"a"+I(p["s1"])):Calc.Bar("1","Thép chịu lực lớp trên ô văng dốc"+(hr>0?" (chân neo trong dầm)":" (neo vào sàn)"),d1,"Kd",g.TopDims,n5,"Ø"+I(d1)+"a"+I(p["s1"]));b1.Mark="1";r.Bars.Add(b1);
            bool lop2=V(p,"d3",0)>0;
            if(lop2)
            {
                double d3=p["d3"];
                int n6=Calc.Cnt(L-2*A,V(p,"s3",200));
                // The three shapes follow Build's branches: "U" with hooks, "Kd" with a vertical
                // anchor leg, and "L" for the no-drop bar with one end leg.
                Bar b3=hook?Calc.Bar("3","Thép lớp dưới ô văng (móc lên hai đầu)",d3,"U",g.BotDims,n6,"Ø"+I(d3)+"a"+I(V(p,"s3",200))):hr>0?Calc.Bar("3","Thép lớp dưới ô văng dốc (chân neo trong dầm)",d3,"Kd",g.BotDims,n6,"Ø"+I(d3)+"a"+I(V(p,"s3",200))):Calc.Bar("3","Thép lớp dưới ô văng dốc",d3,"L",g.BotDims,n6,"Ø"+I(d3)+"a"+I(V(p,"s3",200)));
                // The bottom layer is marked "2" though its key is "3".
                b3.Mark="2";r.Bars.Add(b3);
            }
            int ndO=(int)V(p,"nd",0);
            // An explicit "nd" overrides spacing. Otherwise the count runs over the top bar's
            // sloped segment less 20 when hooked, or over SlopeTop less cover.
            int nO=ndO>0?ndO:(hook?Calc.Cnt(g.TopDims[1]-20,p["s2"]):Calc.Cnt(g.SlopeTop-A,p["s2"]));
            // Each bar spans the edge length less cover; two layers double the quantity, and
            // spacing appears in the label only without a fixed count.
            Bar b2=Calc.Bar("2","Thép phân bố ô văng dốc ("+(lop2?"hai lớp":"một lớp")+")",d2,"I",new[]{L-2*A},nO*(lop2?2:1),"Ø"+I(d2)+(ndO>0?"":"a"+I(p["s2"])));
            b2.Mark=lop2?"3":"2";r.Bars.Add(b2);
            // concrete
            double avg=g.Ls*g.T;r.Parts.Add(new Part{Code="BTOV",Name="Bê tông ô văng dốc dày "+I(g.T)+", vươn "+I(p["B"])+", dài "+I(L),V=avg*L/1e9});
            // Concrete is Ls×T×L and formwork the soffit Ls×L plus the tip face T×L; dividing by
            // 1e9 and 1e6 turns mm³ and mm² into m³ and m² when inputs are in millimetres.
            r.Parts.Add(new Part{Code="VKOV",Name="Ván khuôn đáy, mép ô văng dốc",V=(g.Ls*L+g.T*L)/1e6});
            return Calc.Done(r);
        }
        public static Dwg Sec(Mong it,Dictionary<string,double> p,Res r)
        {
            // Overhangs under 600 are drawn with mag 4, others with mag 2; Sec0 works at
            // target/mag, then mag and target go to Enlarge.
            double target=Ctx.G("sDet");double mag=p["B"]<600?4.0:2.0;
            Dwg s=Sec0(it,p,r,target/mag);s.Enlarge(mag,target);
            return s;
        }
        static Dwg Sec0(Mong it,Dictionary<string,double> p,Res r,double S)
        {
            // Text heights, offsets and gaps below are multiples of S.
            Dwg s=new Dwg(S);Geo g=Build(p);
            double ts=V(p,"ts",140),a=p["a"];
            // When ts ≤ 0 the outline closes at the beam's back face; otherwise a 600-long slab
            // strip of thickness ts is drawn behind it.
            bool col=ts<=0; // slab built into wall — no wall body
            // Order: top of support, wall face, P0 when hr>0, P1–P3, beam bottom only if the slab
            // underside sits more than 1 above it, then the back face.
            List<double[]> outer=new List<double[]>{pt(col?-g.Bd:-g.Bd-600,0),pt(0,0)};
            if(g.Hr>0)outer.Add(g.P0);
            outer.Add(g.P1);outer.Add(g.P2);outer.Add(g.P3);
            if(g.P3[1]>-g.Hd+1)outer.Add(pt(0,-g.Hd));
            outer.Add(pt(-g.Bd,-g.Hd));
            if(col)s.P(outer,true,"BT",null);
            else
            {
                // The strip stays open at x=−Bd−600, where VBrk draws a break line from −ts to 0.
                outer.Add(pt(-g.Bd,-ts));outer.Add(pt(-g.Bd-600,-ts));
                s.P(outer,false,"BT",null);VBrk(s,-g.Bd-600,-ts,0);
            }
            s.P(g.Top,false,"THEP",null);s.P(g.Bot,false,"THEP",null);
            double s2=p["s2"],ndO=V(p,"nd",0);
            List<double[]> inTop=new List<double[]>(),inBot=new List<double[]>();
            // Distribution bars are spread along the sloped straight part of each main bar. Top
            // always has four points, giving indices 1–2; the three-point no-drop bottom bar gives
            // 0–1.
            double[][] ftop=g.Top.Count==4?new[]{g.Top[1],g.Top[2]}:new[]{g.Top[0],g.Top[1]};
            double[][] fbot=g.Bot.Count==4?new[]{g.Bot[1],g.Bot[2]}:new[]{g.Bot[0],g.Bot[1]};
            // Distribution bars sit inside the main bars by the sum of half diameters: along N
            // from the top layer, against N from the bottom.
            double offT=p["d1"]/2+p["d2"]/2,offB=(V(p,"d3",0)>0?p["d3"]:p["d1"])/2+p["d2"]/2;
            Action<double[][],double,List<double[]>> SpanBars=delegate(double[][] ln,double off,List<double[]> outp)
            {
                double fl=Dist(ln[0],ln[1]);
                double[] ux=new[]{(ln[1][0]-ln[0][0])/fl,(ln[1][1]-ln[0][1])/fl};
                // Without nd, fl=1000 and s2=200 give 5 bars, at 970, 770, 570, 370 and 170 from
                // ln[0].
                int cnt=ndO>0?(int)ndO:(int)Math.Floor((fl-20)/s2+1e-9)+1;
                // With nd the step is (fl−60)/cnt but at least 80; bars nearer than 20 to ln[0]
                // are dropped, so fewer than cnt may appear. fl=1000, nd=3 gives 970, 656.7,
                // 343.3.
                for(int k=0;k<cnt;k++)
                {
                    // distance from ln[0]; the first bar sits 30 from the far end
                    double dset=fl-30-k*(ndO>0?Math.Max(80,(fl-60)/Math.Max(1,cnt)):s2);
                    if(dset<20)break;
                    double[] fp=Add(ln[0],ux,dset);
                    outp.Add(Add(fp,g.N,off));
                }
            };
            SpanBars(ftop,offT,inTop);
            // The bottom row appears only with d3>0, matching Compute's doubled quantity.
            if(V(p,"d3",0)>0)SpanBars(fbot,-offB,inBot);
            // rebar dots at all points
            foreach(var pr in inTop.Concat(inBot))s.Bar(pr[0],pr[1],p["d2"]);
            Bar B1=r.BarOf("1"),B3=r.BarOf("3"),B2=r.BarOf("2");
            // Top tags end at height ty; ybot is 4·S below the lower of the beam bottom and the
            // slab tip.
            double ty=6*S;
            double ybot=Math.Min(-g.Hd,g.P2[1])-4*S;
            double xd=Math.Max(g.P1[0],g.P2[0]);
            // The top bar tag points 30% along its sloped segment; the bottom tag below uses 55%.
            double[] dot=Add(ftop[0],new[]{ftop[1][0]-ftop[0][0],ftop[1][1]-ftop[0][1]},0.3);
            s.Tag(dot[0],dot[1],dot[0]+3*S,ty,B1.Mk,B1.Lab+" (lớp trên)");
            if(inTop.Count>0)
            {
                Co go=Co.Group(inTop,B2.Mk,B2.Lab+(inBot.Count>0?" (lớp trên)":""));
                // The group shelf starts 4·S right of the row's rightmost dot; if GroupLine
                // returns null, no connecting line is drawn.
                double x0=inTop.Max(q=>q[0])+4*S;
                double[] anc=s.GroupLine(go,x0,ty+5*S);
                if(anc!=null)s.L(anc[0],anc[1],x0,ty+5*S,"KT",null);
                s.Shelf(x0,ty+5*S,B2.Mk,go.Lab,true);
            }
            if(B3!=null)
            {
                double[] dotb=Add(fbot[0],new[]{fbot[1][0]-fbot[0][0],fbot[1][1]-fbot[0][1]},0.55);
                s.Tag(dotb[0],dotb[1],dotb[0]+3*S,ybot,B3.Mk,B3.Lab+" (lớp dưới)");
            }
            if(inBot.Count>0)
            {
                Co go=Co.Group(inBot,B2.Mk,B2.Lab+" (lớp dưới)");
                double x0=inBot.Max(q=>q[0])+4*S;
                double[] anc=s.GroupLine(go,x0,ybot-5*S);
                if(anc!=null)s.L(anc[0],anc[1],x0,ybot-5*S,"KT",null);
                s.Shelf(x0,ybot-5*S,B2.Mk,go.Lab,true);
            }
            double ybot2=Math.Min(-g.Hd,g.P2[1])-16*S;
            // The chain gives beam width and overhang (P1[0]=B); the tip dimension gives the total
            // drop hr + B·tan th.
            s.ChainH(new[]{-g.Bd,0,g.P1[0]},Math.Min(-g.Hd,g.P2[1]),ybot2);
            s.DimV(g.P1[1],0,xd,xd+6*S);
            // The note is centred over the top face and rotated by −goc; the slope part is omitted
            // when goc is 0.
            s.T((g.P0[0]+g.P1[0])/2,(g.P0[1]+g.P1[1])/2+3*S,(V(p,"goc",0)>0?"DỐC "+I(V(p,"goc",0))+"°, ":"")+"DÀY "+I(g.T),2.2,'c','b',-V(p,"goc",0),"TEXT",false);
            if(g.Hr>0)s.DimV(-g.Hr,0,0,3*S+g.Bd*0);
            s.DimV(-g.Hd,0,-g.Bd,-g.Bd-8*S);
            s.Title(g.P1[0]/2,ybot2-22*S,"MẶT CẮT "+it.Name,"L = "+I(p["L"])+" (DÀI DỌC MÉP)");
            return s;
        }
        static void VBrk(Dwg d,double x,double y0,double y1)
        {
            // A vertical line overrunning each end by S, with a zigzag of size 1.4·S at
            // mid-height.
            double ym=(y0+y1)/2,k=1.4*d.S;
            d.P(new List<double[]>{pt(x,y0-d.S),pt(x,ym-k),pt(x+k,ym-k/2),pt(x-k,ym+k/2),pt(x,ym+k),pt(x,y1+d.S)},false,"BT",null);
        }
    }
    // ========================= Pad footing plan shape =========================
    public static class PadShape
    {
        public static double Pv(Dictionary<string,double> p,string k,double d=0){return p.TryGetValue(k,out double v)?v:d;}
        /// <summary>
        /// Both chamfer sizes must exceed 1; one alone is ignored.
        /// </summary>
        public static bool Cut(Dictionary<string,double> p){return Pv(p,"vx")>1&&Pv(p,"vy")>1;}
        public static bool Col2(Dictionary<string,double> p){return Pv(p,"c2")>0;}
        public static double TopA(Dictionary<string,double> p)
        {
            // The global cover is raised to SlabStack(hsan) when hsan is given and larger.
            double a=Ctx.G("a"),hs=Pv(p,"hsan");
            return hs>0?Math.Max(a,BeamCalc.SlabStack(hs)):a;
        }
        // Footing plan outline (centered at origin), optional inward cut, optional inward offset (for bar placement).
        public static List<double[]> Outline(Dictionary<string,double> p,double off=0)
        {
            // A and B are full plan sizes; points start bottom-left and run counter-clockwise,
            // which fixes Offset's sign.
            double A=p["A"]/2,B=p["B"]/2,vx=Pv(p,"vx"),vy=Pv(p,"vy");
            var pts=new List<double[]>{new[]{-A,-B},new[]{A,-B}};
            if(Cut(p))
            {
                // Chamfered top corners, counter-clockwise order.
                pts.Add(new[]{A,B-vy});pts.Add(new[]{A-vx,B});pts.Add(new[]{-A+vx,B});pts.Add(new[]{-A,B-vy});
            }
            else {pts.Add(new[]{A,B});pts.Add(new[]{-A,B});}
            return Math.Abs(off)<1e-9?pts:Offset(pts,off);
        }
        public static List<double[]> Offset(List<double[]> pg,double off)
        {
            int n=pg.Count;var lines=new List<double[]>();
            for(int i=0;i<n;i++)
            {
                var a=pg[i];var b=pg[(i+1)%n];
                double dx=b[0]-a[0],dy=b[1]-a[1],L=Math.Sqrt(dx*dx+dy*dy);
                // (dy,−dx)/L is outward for a counter-clockwise polygon, so off<0 shrinks it. For
                // a ±1 square with off −0.1, the bottom edge moves to y=−0.9.
                double nx=dy/L,ny=-dx/L;
                lines.Add(new[]{a[0]+nx*off,a[1]+ny*off,dx,dy});
            }
            var res=new List<double[]>();
            for(int i=0;i<n;i++)
            {
                // Vertex i is where the shifted edges before and after it cross, e.g. (−0.9,−0.9)
                // in that square.
                var l1=lines[(i+n-1)%n];var l2=lines[i];
                double cross=l1[2]*l2[3]-l1[3]*l2[2];
                // Parallel neighbours have no single crossing, so the later edge's shifted start
                // is used.
                if(Math.Abs(cross)<1e-12){res.Add(new[]{l2[0],l2[1]});continue;}
                double t=((l2[0]-l1[0])*l2[3]-(l2[1]-l1[1])*l2[2])/cross;
                res.Add(new[]{l1[0]+t*l1[2],l1[1]+t*l1[3]});
            }
            return res;
        }
        // Chord of a convex polygon at X (or Y) = const: [min,max] of other coord.
        public static double[] Chord(List<double[]> pg,double v,bool theoX)
        {
            // With theoX the polygon is cut by y=v and the x-range returned, i.e. a bar along X at
            // offset v; otherwise by x=v.
            int n=pg.Count;int o=theoX?0:1,k=theoX?1:0;
            double mn=double.MaxValue,mx=double.MinValue;
            for(int i=0;i<n;i++)
            {
                var p=pg[i];var q=pg[(i+1)%n];
                double a=p[k],b=q[k];
                // Skips edges with both ends strictly on one side of the line.
                if((a-v)*(b-v)>0)continue;
                if(Math.Abs(b-a)<1e-9&&Math.Abs(a-v)>1e-9)continue;
                // An edge lying on the line adds both ends; parallel edges off the line were
                // skipped above.
                if(Math.Abs(b-a)<1e-9){mn=Math.Min(mn,Math.Min(p[o],q[o]));mx=Math.Max(mx,Math.Max(p[o],q[o]));continue;}
                double x=p[o]+(v-a)/(b-a)*(q[o]-p[o]);mn=Math.Min(mn,x);mx=Math.Max(mx,x);
            }
            // null when the line misses the polygon, since mn and mx keep their initial extremes.
            return mx>=mn?new[]{mn,mx}:null;
        }
        public static double Area(List<double[]> pg)
        {
            // Shoelace sum; the absolute value makes the result independent of winding.
            double a=0;for(int i=0;i<pg.Count;i++){var p=pg[i];var q=pg[(i+1)%pg.Count];a+=p[0]*q[1]-q[0]*p[1];}
            return Math.Abs(a)/2;
        }
        public static double Perim(List<double[]> pg)
        {
            double s=0;for(int i=0;i<pg.Count;i++){var p=pg[i];var q=pg[(i+1)%pg.Count];s+=Math.Sqrt((q[0]-p[0])*(q[0]-p[0])+(q[1]-p[1])*(q[1]-p[1]));}
            return s;
        }
        // Bar positions across the footing width inside the cover.
        public static double[] Pos(Dictionary<string,double> p,bool theoX,double s)
        {
            double a=Ctx.G("a");
            // Bars along X are spread over B, bars along Y over A, each less cover on both sides.
            double w=(theoX?p["B"]:p["A"])-2*a;
            return Calc.Spread(w,Calc.Cnt(w,s));
        }
        // Bars of one direction over the footing outline; bars cut by the chamfer get variable lengths.
        public static void Mesh(Res r,Dictionary<string,double> p,string key,string name,double d,double s,string type,double hook,bool theoX,string lab)
        {
            // Chords are taken on the outline inset by cover, so a full bar's chord equals w.
            var o=Outline(p,-Ctx.G("a"));
            double w=(theoX?p["A"]:p["B"])-2*Ctx.G("a");
            var lens=new List<int>();
            int full=0;
            foreach(double v in Pos(p,theoX,s))
            {
                var ch=Chord(o,v,theoX);if(ch==null)continue;
                double L=ch[1]-ch[0];
                // Chords within 1 of w count as full; shorter ones are kept only above 4·d.
                if(L>=w-1){full++;continue;}
                if(L>4*d)lens.Add((int)Math.Round(L));
            }
            if(full>0)r.Bars.Add(Calc.Bar(key,name,d,type,new[]{hook,w,hook},full,lab));
            if(lens.Count>0) // chamfer-zone bars: variable lengths, averaged
            {
                int ho=(int)Math.Round(hook);
                var b=Calc.Bar(key+"v",name+", vùng vát (dài thay đổi)",d,type,new[]{hook,(double)lens.Max(),hook},lens.Count,lab);
                // Chamfer bars get key+"v" and two rounded hooks each. Lengths 1800 and 1600 with
                // hook 100 give 2000 and 1800, Len 1900, and Txt "100","1600÷1800","100".
                b.Avg=true;b.Lens=lens.Select(v=>v+2*ho).ToArray();
                b.Len=(int)Math.Round(b.Lens.Average());
                b.Txt=new[]{ho.ToString(),lens.Min()+"÷"+lens.Max(),ho.ToString()};
                r.Bars.Add(b);
            }
        }
        // Neck circumscribing the 2nd (offset) column with its own n/a (frame shifted to 2nd column).
        public static NeckB Neck2(Dictionary<string,double> p)
        {
            // Defaults are bc 250, hc 500, nX 2, nY 3, dc 20; dd is shared and ex, ey are 0.
            var np=new Dictionary<string,double>{{"bc",Pv(p,"bc2",250)},{"hc",Pv(p,"hc2",500)},{"nX",Pv(p,"nX2",2)},{"nY",Pv(p,"nY2",3)},{"dc",Pv(p,"dc2",20)},{"dd",p["dd"]},{"ex",0},{"ey",0}};
            var nb=Calc.Neck(np);
            double a=Pv(p,"rot2",0)*Math.PI/180,ca=Math.Cos(a),sa=Math.Sin(a),cx=Pv(p,"ex2",0),cy=Pv(p,"ey2",0);
            // Rotates each point counter-clockwise by rot2 degrees about the origin, then shifts
            // it to (ex2, ey2).
            nb.Pts=nb.Pts.Select(v=>new[]{cx+v[0]*ca-v[1]*sa,cy+v[0]*sa+v[1]*ca}).ToList();
            return nb;
        }
        public static List<double[]> Col2Rect(Dictionary<string,double> p,double off=0)
        {
            // off shrinks every side of the second column; the rotation and shift match Neck2.
            double hw=Pv(p,"bc2",250)/2-off,hh=Pv(p,"hc2",500)/2-off;
            double a=Pv(p,"rot2",0)*Math.PI/180,ca=Math.Cos(a),sa=Math.Sin(a),cx=Pv(p,"ex2",0),cy=Pv(p,"ey2",0);
            double[][] c={new[]{-hw,-hh},new[]{hw,-hh},new[]{hw,hh},new[]{-hw,hh}};
            return c.Select(v=>new[]{cx+v[0]*ca-v[1]*sa,cy+v[0]*sa+v[1]*ca}).ToList();
        }
    }
}
