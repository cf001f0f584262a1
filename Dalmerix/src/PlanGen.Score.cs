/*
 * Scores generated floor plans as a penalty total, where lower is better. ScoreFloor goes through
 * each non-external cell of one floor and checks its narrow dimension and area against per-kind
 * limits and targets, and its windows. It then checks circulation share, programme shortfalls,
 * door placement, stairs and feng-shui rules, adding weighted penalties and appending readable
 * notes to f.Notes. ScoreStack adds a separate cross-floor penalty when feng-shui is on.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        // ===========================================================
        //  DÁNG SCORE — chấm 1 dàn tầng theo zone (labeled)
        // ===========================================================
        static double ScoreFloor(PgFloor f, PgOpt o, FloorSpec fs, Variant v)
        {
            // miss accumulates the penalty. depth is the lot depth left after front and rear
            // setbacks; it is used for the WC position ratio and the UT stair penalty.
            double miss=0; double depth=o.D-o.Front-o.Rear;
            foreach(var c in f.Cells) if(!c.Ext){
                double area=c.Area;
                // A KHAC cell is scored with the area of every HN cell on the floor added to its
                // own.
                if(c.Kind=="KHAC") area+=f.Cells.Where(x=>x.Kind=="HN").Sum(x=>x.Area);
                double mn=Math.Min(c.NetW,c.NetD), mx=Math.Max(c.NetW,c.NetD);
                // Living, dining and family kinds are merged with all KHAC cells, so area and
                // dimensions describe the combined space.
                if(c.Kind=="KHACH"||c.Kind=="ANBEP"||c.Kind=="SHC"||c.Kind=="AN"){
                    var grp=f.Cells.Where(x=>x.Kind=="KHAC").ToList();
                    if(grp.Any(x=>x.Kind=="HALL")) continue;
                    if(grp.Count>0){ area+=grp.Sum(x=>x.Area);
                        // hw and hd are the width and depth of the net bounding box around c and
                        // the merged cells.
                        double hw=Math.Max(c.NX1,grp.Max(x=>x.NX1))-Math.Min(c.NX0,grp.Min(x=>x.NX0));
                        double hd=Math.Max(c.NY1,grp.Max(x=>x.NY1))-Math.Min(c.NY0,grp.Min(x=>x.NY0));
                        mn=Math.Min(Math.Min(hw,hd),Math.Min(c.NetW,grp.Min(x=>x.NetW))+((hd>hw)?0:1e6)); mx=Math.Max(hw,hd);
                        // When the group is all KHAC, the narrow side becomes the smallest net
                        // width in the group or the combined depth, whichever is less.
                        if(grp.All(x=>x.Kind=="KHAC")) mn=Math.Min(Math.Min(c.NetW,grp.Min(x=>x.NetW)),hd);
                        else mn=Math.Min(Math.Min(c.NetD,grp.Min(x=>x.NetD)),hw); }
                }
                // canA is the target area in m², minA the minimum area in m², and minD the minimum
                // narrow side in mm. A zero skips that check.
                double canA=0,minD=0,minA=0;
                bool liv=f.Cells.Any(x=>x.Kind=="KHACH");
                switch(c.Kind){
                    // Without a living room, the limit is min(2800, W-2*To-1). For example, W=5000
                    // and To=110 give 4779, so the limit is 2800.
                    case "KHACH": canA=20; minA=12; minD=liv?2400:Math.Min(2800,o.W-2*o.To-1); break;
                    // Without a living room, the minimum is the usable width times 3 m, capped at
                    // 9 m². A width of 2500 mm gives 7.5, and 4780 mm is capped at 9.
                    case "ANBEP": canA=liv?10:16; minA=liv?4.5:Math.Min(9,(o.W-2*o.To)*3000/1000000.0);
                        minD=liv?1500:2400; break;
                    case "AN": canA=10; minA=6; minD=liv?1500:2400; break;
                    case "BEP": canA=8; minA=5; minD=1800; break;
                    case "PN": canA=13; minA=9; minD=2400; break;
                    case "WC": case "WCR":
                        // Under template A, a WC narrower than 1100 on a floor with a GT cell gets
                        // reduced size limits.
                        bool midgt=fs.Tpl=="A" && mn<1100 && f.Cells.Any(x=>x.Kind=="GT");
                        canA=c.Under?1.6:(midgt?2:3);
                        minA=c.Under?1.2:(midgt?1.5:1.8);
                        minD=(c.Under||midgt)?750:1100;
                        break;
                    case "KHO": case "GIAT": minD=c.Under?700:0; break;
                    case "SHC": canA=liv?10:12; minA=liv?5:6; minD=liv?1700:2400; break;
                    case "THO": canA=liv?7:10; minA=liv?4.5:6; minD=liv?1500:2400; break;
                    case "COR": if(f.Cells.Any(x=>x.Kind=="THHANG")) minD=750; else minD=900; break;
                    case "HALL": minD=900; break;
                    case "GT": minA=(fs.Tpl=="A"||fs.Tpl=="F")?0.8:1.8; minD=(fs.Tpl=="A"||fs.Tpl=="F")?700:1100; break;
                    case "XE": minD=2400; break;
                    case "GARA": minD=2600; break;
                }
                // Tolerances of 1 mm and 0.05 m² keep rounding from triggering the fixed
                // penalties.
                if(mn<minD-1){ miss+=100; f.Notes.Add(c.Name+" hẹp "+Math.Round(mn)+" mm"); }
                if(minA>0 && area<minA-0.05) { miss+=60; f.Notes.Add(c.Name+" nhỏ "+area.ToString("0.0")+" m²"); }
                // The penalty grows with the square of the relative deviation. A 16 m² bedroom
                // against 13 gives diff≈0.231, so 8*0.053*1.5≈0.64.
                if(canA>0){ double diff=(area-canA)/canA;
                    miss+=8*diff*diff*(c.Kind=="PN"?1.5:1); }
                // Elongation beyond 2:1 costs 6 per unit of ratio. A room of 3000×7000 has ratio
                // 2.33, adding 2.0.
                if(c.Kind=="PN"||c.Kind=="KHACH"||c.Kind=="THO") if(mn>0 && mx/mn>2) miss+=6*(mx/mn-2);
                // Bedrooms 2400–2699 wide pay a sliding penalty. At 2500 that is 200/30≈6.7.
                if(c.Kind=="PN" && mn>=2400 && mn<2700) miss+=(2700-mn)/30;
                if(c.Kind=="COR"){ miss+=0.4*area;
                    // Excess is width over 1600 mm times length in metres. A corridor of 2000×6000
                    // gives 0.4*6=2.4 m², adding 7.2.
                    double excessA=((mn-1600)/1000.0)*(mx/1000.0);
                    if(excessA>0.3){ miss+=3*excessA; f.Notes.Add("Hành lang rộng "+Math.Round(mn)+" mm (thừa "+excessA.ToString("0.0")+" m²)"); }
                }
                if(c.Kind=="PN"||c.Kind=="ANBEP"||c.Kind=="BEP"||c.Kind=="KHACH"||c.Kind=="THO"||c.Kind=="SHC"){
                    var grp=new List<PgCell>{c};
                    if(c.Kind!="PN"&&c.Kind!="THO") grp.AddRange(f.Cells.Where(x=>x.Kind=="KHAC"));
                    // A window counts if an opening belongs to c, if a group member opens onto
                    // f.Ext, or if any member has WinT>0.
                    bool win=f.Opens.Any(x=>x.Self==c||(grp.Contains(x.CA)&&x.CB==f.Ext))||grp.Any(x=>x.WinT>0);
                    if(!win){ miss+=c.Kind=="PN"?150:(c.Kind=="KHACH"||c.Kind=="THO"?60:(c.Kind=="SHC"?30:50)); f.Notes.Add(c.Name+" không có cửa sổ"); }
                }
                if(o.Feng && (c.Kind=="WC"||c.Kind=="WCR") && f.Cells.Any(x=>x.Kind=="GT")){ miss+=8; f.Notes.Add(c.Name+" ở mặt tiền"); }
                // rb is the WC centre's relative position along the usable depth. Max(1,depth)
                // avoids dividing by zero, and the middle band 0.40–0.60 is penalised.
                if(o.Feng && c.Kind=="WC"){ double rb=(c.Cy-o.Front)/Math.Max(1,depth);
                    if(rb>0.40 && rb<0.60) miss+=6;
                }
            }
            double pathA=f.Cells.Where(c=>c.Kind=="COR"||c.Kind=="THHANG").Sum(c=>c.Area);
            double totA=f.Cells.Where(c=>!c.Ext).Sum(c=>c.Area);
            // Circulation is allowed 18% of floor area plus 2 m². For totA=60 and pathA=15, the
            // excess is 2.2, adding 5.5 unless the programme has Tum.
            if(totA>0 && pathA>0.18*totA+2){
                if(fs.Prog==null || !fs.Prog.Tum){ miss+=2.5*(pathA-0.18*totA-2);
                    f.Notes.Add("Lối đi chiếm "+Math.Round(100*pathA/totA)+" % sàn"); }
            }
            if(fs.Prog!=null){
                int bedN=f.Cells.Count(c=>c.Kind=="PN"), livN=f.Cells.Count(c=>c.Kind=="KHACH");
                // Floors with no template pay 12 per bedroom and per living room beyond the
                // allowance. Templated floors pay 3 per extra bedroom.
                if(fs.Tpl==null){
                    double e=12*Math.Max(0,bedN-(fs.Prog.Store?1:0))
                        + 12*Math.Max(0, livN - ((fs.Prog.Laundry||fs.Prog.Tum)?1:0));
                    miss += e;
                } else miss+=3*Math.Max(0,bedN-(fs.Prog.Store?1:0));
            }
            if(fs.Prog!=null){
                var pg=fs.Prog; Func<string,bool> has=k=>f.Cells.Any(x=>x.Kind==k);
                int wcN=f.Cells.Count(c=>c.Kind=="WC"||c.Kind=="WCR");
                // Missing WCs and bedrooms carry the heaviest shortfall weights, 150 and 400 each.
                if(wcN<pg.Wcs){ miss+=150*(pg.Wcs-wcN); f.Notes.Add("thiếu "+(pg.Wcs-wcN)+" WC so với chương trình"); }
                int bedN=f.Cells.Count(c=>c.Kind=="PN");
                if(bedN<pg.Beds){ miss+=400*(pg.Beds-bedN); f.Notes.Add("thiếu "+(pg.Beds-bedN)+" phòng ngủ"); }
                if(fs.Tpl!=null){
                    if(pg.Kitchen && !has("ANBEP") && !has("BEP")){ miss+=400; f.Notes.Add("thiếu bếp"); }
                    if(pg.Worship && !has("THO")){ miss+=fs.ThoOther?150:MissTho; f.Notes.Add("thiếu phòng thờ"); }
                    if(pg.Family &&!pg.Living&&!has("SHC")){ miss+=80; f.Notes.Add("thiếu phòng sinh hoạt chung"); }
                    if(pg.Laundry && !has("GIAT")){ miss+=80; f.Notes.Add("thiếu chỗ giặt"); }
                    if(pg.Store && !has("KHO")){ miss+=30; f.Notes.Add("thiếu kho"); }
                    if(pg.Balcony && !pg.Living && !pg.Tum && !has("BAL")){ miss+=30; f.Notes.Add("thiếu ban công"); }
                    if(pg.KitchenSep && pg.Kitchen && !has("AN")) miss+=MissSep;
                    // A missing car garage is only penalised when the front setback is under 5200
                    // mm.
                    if(pg.Living && pg.Park==2 && !has("GARA")){ if(o.Front<5200){ miss+=MissGara; f.Notes.Add("thiếu gara ô tô"); } }
                    if(pg.Terrace && !has("STHUONG")){ if(!pg.Tum || !has("PHOI")){ miss+=MissTerr; f.Notes.Add("thiếu sân thượng"); }
                        else { miss+=12; f.Notes.Add("Tum không có sân thượng trước"); } }
                    // Each VS cell short of EnsOf(pg) costs MissEns.
                    int need=EnsOf(pg), have=f.Cells.Count(c=>c.Kind=="VS");
                    if(have<need) miss+= MissEns*(need-have);
                }
            }
            // WC doors opening into cooking, living or worship rooms are penalised by adjacent
            // kind.
            foreach(var op in f.Opens.Where(x=>x.CA?.Kind=="WC")){
                string k3=op.CB?.Kind; if(k3=="ANBEP"||k3=="AN"||k3=="BEP"){ miss+=10; f.Notes.Add("Cửa WC mở vào bếp"); }
                else if(k3=="KHACH"){ miss+=6; f.Notes.Add("Cửa WC mở ra phòng khách"); }
                else if(k3=="THO") {miss+=MissSep; f.Notes.Add ("Cửa WC mở vào phòng thờ");}
            }
            var lifts=f.Cells.Where(c=>c.Kind=="THHANG").ToList();
            // With two or more THHANG cells, each one without its own opening or a Union opening
            // costs 4.
            if(lifts.Count>=2) miss+=4*lifts.Count(c=>!f.Opens.Any(x=>x.Self==c || ((x.CA==c||x.CB==c) && x.Type==OpenType.Union)));
            // Width over 1800 mm is charged against LiftShaft. A NetW of 2400 adds
            // 3*0.6*LiftShaft/1000.
            foreach(var lf in lifts.Where(x=>x.NetW>1800)) miss+=3*(lf.NetW-1800)/1000*LiftShaft/1000;
            // Every door earns a 3-point credit, so the total can go below zero.
            miss -= 3*f.Opens.Count(o2=>o2.Type==OpenType.Door);
            foreach(var co in f.Cells.Where(c=>c.Kind=="COR")){
                if(!f.Opens.Any(op=>op.CA==co || op.CB==co)) miss+=50;
            }
            // Any note mentioning "phòng ngủ" in f.Notes, including notes added above, adds a flat
            // 200.
            if(f.Notes.Any(k3=>k3.Contains("phòng ngủ"))) miss+=200;
            if(o.Feng && fs.Bottom && v.Entry>0) miss+=3;
            if(v.Sk=="UQ") miss+=3;
            // A UT stair costs more with winders beyond three and on lots at least 13000 deep.
            // Stair kind 3 or a floor without a stair pays only 1.
            if(v.Sk=="UT" && o.StairKind!=3 && f.Stair!=null) miss+=6+2*Math.Max(0,f.Stair.Winders-3)+(depth>=13000?10:0);
            else if(v.Sk=="UT") miss+=1;
            if(o.Feng){
                miss+=4*f.Cells.Count(c=>c.Kind=="THO");
            }
            if(v.Sk=="I" && o.W-2*o.To>=3600) miss+=2+(o.W-2*o.To-3600)/300;

            if (o.Feng && fs.Bottom)
            {
                var entry = f.Opens.FirstOrDefault(x => x.CA?.Kind == "STHUONG" || x.CB?.Kind == "STHUONG");
                var door = f.Opens.FirstOrDefault(x => x.CA?.Kind == "KHACH" || x.CB?.Kind == "KHACH");
                // The entry and living-room openings are treated as aligned when their X values
                // differ by less than half their combined widths.
                if (entry != null && door != null && Math.Abs(entry.X - door.X) < (entry.Width + door.Width) / 2) miss += 3;
            }
            return miss;
        }
        static double ScoreStack(PgPlan pl, PgOpt o, Variant v)
        {
            // The stack penalty is always zero when feng-shui is off.
            double s=0; if(!o.Feng) return s;
            // Each upper-floor WC is compared with kitchen and worship cells on the floor directly
            // below.
            for(int i=1;i<pl.Floors.Count;i++)
                foreach(var c in pl.Floors[i].Cells.Where(c=>c.Kind=="WC"))
                    foreach(var b in pl.Floors[i-1].Cells.Where(c=>c.Kind=="ANBEP" ||c.Kind=="BEP"|| c.Kind=="THO"))
                        if(Math.Min(c.X1,b.X1)-Math.Max(c.X0,b.X0)>300 && Math.Min(c.Y1,b.Y1)-Math.Max(c.Y0,b.Y0)>300) s+=10;
            // Each WC/cell pair overlapping by more than 300 mm on both axes adds 10.
            return s;
        }
    }
}
