/*
 * Draws pitched roofs in AutoCAD. A command reads a closed wall outline or an already drawn roof,
 * asks for roof options, builds the geometry with RoofGeo.Build and draws a plan with tile
 * hatches, ridge, hip and valley lines, slope arrows, elevation labels and a note table. XData
 * under App links each roof's pieces: the source outline holds "SRC" plus the serialized options,
 * and every generated entity holds "VE" plus the source handle, so a redraw erases by handle and
 * draws again. LISP entry points build roofs from coordinate strings, count sources, draw roofs
 * onto elevations and sections, and return quantity takeoff lists. The last used options persist
 * through UiMem between runs.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using Autodesk.AutoCAD.ApplicationServices.Core; using Autodesk.AutoCAD.EditorInput; using Autodesk.AutoCAD.Runtime; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Colors; using Autodesk.AutoCAD.Geometry;
namespace TorvoLia {
 public class RoofCmds {
  /// <summary>
  /// App is the XData application name that Prepare registers. SrcLayer holds the source outlines
  /// created by Make. IC is used for all number formatting and parsing, so decimals always use a
  /// dot.
  /// </summary>
  public const string App="VNM_MAI"; public const string SrcLayer="DALMERIX-MAI"; static readonly CultureInfo IC=CultureInfo.InvariantCulture;
  static Autodesk.AutoCAD.ApplicationServices.Document Doc=>Application.DocumentManager.MdiActiveDocument;
  /// <summary>
  /// Parses the stored options string again on each access, so callers must save explicitly through
  /// UiMem.Set for changes to persist.
  /// </summary>
  static RoofOpt Mem{get{return RoofOpt.Parse(UiMem.Get("mai_opt"));}}
  /// <summary>
  /// Third XData string on note-table entities, which separates them from the other "VE" pieces of
  /// the same roof.
  /// </summary>
  const string NoteTag="NOTE";

  // ==================== MAI ====================
  [CommandMethod("MAI")] public void Mai(){
   // With no active document the command ends silently.
   var doc=Doc; if(doc==null)return; Editor ed=doc.Editor; Database db=doc.Database;
   try {
    // 1. chọn đường bao mặt ngoài tường (PLINE) hoặc một mái đã vẽ để sửa
    var pe=new PromptEntityOptions("\nChọn đường bao MẶT NGOÀI tường (polyline kín) hoặc mái đã vẽ: ");
    var pr=ed.GetEntity(pe); if(pr.Status!=PromptStatus.OK)return;
    ObjectId srcId=ObjectId.Null; List<RP> wall=null; RoofOpt o=null;
    using(var tr=db.TransactionManager.StartTransaction()){
     // Tag returns only the string values of the App XData. Its first string tells whether the
     // pick is a source outline ("SRC", options in the second string) or a drawn piece ("VE",
     // source handle in the second string).
     var e=tr.GetObject(pr.ObjectId,OpenMode.ForRead) as Entity; var t=Tag(e);
     if(t!=null&&t[0]=="SRC"){ srcId=e.ObjectId; o=RoofOpt.Parse(t.Length>1?t[1]:""); }
     else if(t!=null&&t[0]=="VE"&&t.Length>1){ srcId=ById(db,t[1]); if(!srcId.IsNull)o=RoofOpt.Parse(Tag(tr.GetObject(srcId,OpenMode.ForRead) as Entity)[1]); }
     // When an existing roof is resolved, the outline always comes from its source polyline, not
     // from the picked piece.
     if(!srcId.IsNull)wall=Pts(tr.GetObject(srcId,OpenMode.ForRead) as Polyline);
     else {
      // An open polyline whose first and last vertices lie less than 1 unit apart is accepted as
      // closed.
      var pl=e as Polyline; if(pl==null||(!pl.Closed && !(pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices-1))<1))){ed.WriteMessage("\nCần polyline kín (vẽ PLINE theo mặt ngoài tường) hoặc mái đã vẽ.");return;}
      // A new roof starts from the remembered options, but the plan offset is reset so the
      // previous roof's placement is not reused.
      wall=Pts(pl); o=Mem; o.Dx=0; o.Dy=0;
      // When storeys give a default height it replaces the remembered eave-foot height; otherwise
      // the remembered value stays.
      double? dz=DefaultZ(db,wall); if(dz!=null)o.ZWall=dz.Value;
     }
     tr.Commit();
    }
    // Pts returns an empty list for a null polyline, so an unresolvable source also ends here.
    if(wall==null||wall.Count<3){ed.WriteMessage("\nĐường bao chưa đủ 3 đỉnh."); return;}
    // 2. hỏi thông số
    if(!Ask(ed,o))return;
    // 3. vị trí mặt bằng
    if(srcId.IsNull){
     // Bounds are taken from the outline offset by the overhang, so the picked point is matched to
     // the lower-left corner of the eave line, not the wall.
     var b=RoofGeo.Offset(RoofGeo.Clean(wall),o.Over); var bo=Bounds(b);
     var po=new PromptPointOptions("\nĐiểm đặt MẶT BẰNG MÁI (góc trái dưới) hoặc <vẽ tại chỗ>: "); po.AllowNone=true;
     var pp=ed.GetPoint(po);
     if(pp.Status==PromptStatus.Cancel)return;
     // Example: eave bounds start at (1000, 2000) and the pick is (50000, 0), giving Dx=49000 and
     // Dy=-2000. Pressing Enter leaves both at 0 (draw in place). Editing an existing roof skips
     // this and keeps its stored offset.
     if(pp.Status==PromptStatus.OK){o.Dx=pp.Value.X-bo[0];o.Dy=pp.Value.Y-bo[1];}
    }
    // Options are saved before drawing, so the next new roof reuses them even when Build cannot
    // produce faces.
    UiMem.Set("mai_opt",o.Save());
    string msg=Make(db,srcId,wall,o);
    ed.WriteMessage("\n"+msg);
   } catch(System.Exception ex){ed.WriteMessage("\nMAI: lỗi "+ex.Message); RibbonUi.Log("MAI: "+ex);}
  }

  /// <summary>
  /// Loops over a keyword menu; each pass edits one option group of o in place. Enter or "Xong"
  /// returns true. Cancel at any nested prompt returns false, and the caller then abandons the
  /// command without saving, although fields already changed on o remain changed on that object.
  /// </summary>
  static bool Ask(Editor ed, RoofOpt o){
   while(true){
    var pk=new PromptKeywordOptions("\n"+o.Summary()+"\n[Kieu/Dang/Doc/Dua/Cao/Ketcau/Xong] <Xong>: ","Kieu Dang Doc Dua Cao Ketcau Xong"); pk.AllowNone=true;
    var r=ed.GetKeywords(pk); if(r.Status==PromptStatus.Cancel)return false;
    // An empty answer (Enter) counts as finishing.
    string k=r.Status==PromptStatus.OK?r.StringResult:"Xong"; if(k=="Xong")return true;
    if(k=="Kieu"){
     // The default shown follows Kind: 1 shows Nhat, 3 shows Mansard, and any other value shows
     // Thai.
     var pk2=new PromptKeywordOptions("\nKiểu mái [Nhat/Thai/Mansard] <"+(o.Kind==1?"Nhat":o.Kind==3?"Mansard":"Thai")+">: ","Nhat Thai Mansard"); pk2.AllowNone=true;
     var r2=ed.GetKeywords(pk2); if(r2.Status==PromptStatus.Cancel)return false;
     if(r2.Status==PromptStatus.OK)o.SetKind(r2.StringResult=="Nhat"?1:r2.StringResult=="Mansard"?3:2);
    } else if(k=="Dang"){
     var pk2=new PromptKeywordOptions("\nDạng mái (Hong = 4 mái hông, Hoi = 2 mái đầu hồi) [Hong/Hoi] <"+(o.Gable?"Hoi":"Hong")+">: ","Hong Hoi"); pk2.AllowNone=true;
     var r2=ed.GetKeywords(pk2); if(r2.Status==PromptStatus.Cancel)return false;
     if(r2.Status==PromptStatus.OK)o.Gable=r2.StringResult=="Hoi";
    } else if(k=="Doc"){ double v; if(!Num(ed,"Góc dốc mái (độ)",o.Pitch,5,75,out v))return false; o.Pitch=v;
     if(o.Kind==3){ if(!Num(ed,"Góc dốc phần dưới mái Mansard (độ)",o.Pitch2,45,85,out v))return false;o.Pitch2=v;
      if(!Num(ed,"Cao phần dưới mái Mansard (mm)",o.H2,300,5000,out v))return false; o.H2=v; } }
    else if(k=="Dua"){ double v; if(!Num(ed,"Đua mái tính từ mặt ngoài tường (mm)",o.Over,0,3000,out v))return false; o.Over=v;}
    else if(k=="Cao"){ double v; if(!Num(ed,"Cao độ chân mái tại mặt ngoài tường (mm, ±0 = sàn tầng 1)",o.ZWall,-5000,200000,out v))return false; o.ZWall=v;}
    else if(k=="Ketcau"){
     var pk2=new PromptKeywordOptions("\nKết cấu mái (Btct = BTCT dán ngói, Keo = kèo thép lợp ngói) [Btct/Keo] <"+(o.Struct==1?"Keo":"Btct")+">: ","Btct Keo"); pk2.AllowNone=true;
     var r2=ed.GetKeywords(pk2); if(r2.Status==PromptStatus.Cancel)return false;
     // Struct 1 selects the steel-truss roof; any other answer stores 0, the concrete slab.
     if(r2.Status==PromptStatus.OK)o.Struct=r2.StringResult=="Keo"?1:0;
    }
   }
  }
  /// <summary>
  /// Returns false only on Cancel. Enter keeps def, and a typed value is clamped into [lo, hi]; for
  /// example 80 with range 5–75 becomes 75.
  /// </summary>
  static bool Num(Editor ed,string msg,double def,double lo,double hi,out double v){
   // The default is shown with at most three decimals in invariant format.
   v=def; var po=new PromptDoubleOptions("\n"+msg+" <"+def.ToString("0.###",IC)+">: "); po.AllowNone=true;
   var r=ed.GetDouble(po); if(r.Status==PromptStatus.Cancel)return false;
   if(r.Status==PromptStatus.OK)v=Math.Max(lo,Math.Min(hi,r.Value)); return true;
  }
  // cốt chân mái mặc định = sàn tầng chứa tâm đường bao + chiều cao tầng
  static double? DefaultZ(Database db,List<RP> wall){
   // Any failure while reading storeys yields null, so the caller keeps the remembered height.
   try {
    var sts=Storeys.Get(Cmds.Open(db)); if(sts.Count==0)return null;
    // The storey is chosen at the centroid of the cleaned outline.
    var c=RoofGeo.Centroid(RoofGeo.Clean(wall));
    var s=Storeys.At(sts,c.X,c.Y); if(s==null)return null;
    int i=sts.IndexOf(s); double h=Storeys.Height(sts,i);
    // Storey elevation and height are scaled by 1000 into the millimetre values used by ZWall, and
    // a non-positive height falls back to 3.3. Example: Elev 3.6 and height 3.3 give 6900.
    return (s.Elev+(h>0?h:3.3))*1000;
   }catch{return null;}
  }

  /// <summary>
  /// Applies the same options to every outline by pairing each one with o.
  /// </summary>
  internal static string MakeMbtd(Database db,double[] region,List<List<RP>> outlines,RoofOpt o){
   return MakeMbtd(db,region,outlines.Select(w=>Tuple.Create(w,o)).ToList());
  }
  /// <summary>
  /// First erases every source whose options have Mbtd set and whose outline centroid lies inside
  /// region [minX, minY, maxX, maxY], together with its drawn pieces, and commits. It then draws
  /// each new roof through Make, which opens its own transaction. Sources without Mbtd are left in
  /// place.
  /// </summary>
  internal static string MakeMbtd(Database db,double[] region,List<Tuple<List<RP>,RoofOpt>> roofs){
   using(var tr=db.TransactionManager.StartTransaction()){
    foreach(var f in All(tr,db)){
     if(!f.Item3.Mbtd)continue;
     var c=RoofGeo.Centroid(RoofGeo.Clean(f.Item2));
     if(c.X<region[0]||c.X>region[2]||c.Y<region[1]||c.Y>region[3])continue;
     // Drawn pieces are found by the source handle, so they are erased before the source itself.
     var e=(Entity)tr.GetObject(f.Item1,OpenMode.ForWrite);Erase(tr,db,e.Handle.ToString());e.Erase();
    }
    tr.Commit();
   }
   var msgs=roofs.Select(w=>Make(db,ObjectId.Null,w.Item1,w.Item2)).ToList();
   // One status line per roof; a roof that could not be built contributes its failure message
   // instead.
   return string.Join("\n  ",msgs);
  }

  // === Lệnh MAI ===
  public static string Make(Database db,ObjectId src,List<RP> wall,RoofOpt o){
   // The geometry is built before any transaction opens, so a failed build returns a message
   // without touching the drawing.
   var rb=RoofGeo.Build(o.In(wall));
   if(rb.Faces.Count==0)return "Không dựng được mái: "+(rb.Note!=""?rb.Note:"đường bao không hợp lệ.");
   using(var tr=db.TransactionManager.StartTransaction()){
    // Layers, the linetype, the registered application and the text style must exist before
    // entities refer to them or get App XData.
    Prepare(tr,db);
    var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForWrite);
    Polyline pl;
    // A new roof gets its own closed source outline on SrcLayer. An edit reuses the existing
    // source and erases its old drawn pieces, so a redraw replaces the roof instead of duplicating
    // it.
    if(src.IsNull){
     pl=new Polyline();pl.Layer=SrcLayer;pl.Closed=true;
     var wc=RoofGeo.Clean(wall);
     for(int i=0;i<wc.Count;i++)pl.AddVertexAt(i,new Point2d(wc[i].X,wc[i].Y),0,0,0);
     ms.AppendEntity(pl);tr.AddNewlyCreatedDBObject(pl,true);
    } else {
     pl=(Polyline)tr.GetObject(src,OpenMode.ForWrite);
     Erase(tr,db,pl.Handle.ToString());
    }
    // The source XData is rewritten each time, so it always holds the options of the latest
    // drawing.
    Put(pl,"SRC",o.Save());
    // The source handle string is what every drawn piece stores as its link.
    Draw(tr,db,ms,rb,o,pl.Handle.ToString());
    tr.Commit();
   }
   // Areas are in mm², so dividing by 1e6 gives m²; lengths in mm divided by 1000 give m. Example:
   // a total Area3 of 125,400,000 prints as "125.4 m²".
   return "Đã vẽ "+o.Summary()+": "+rb.Faces.Count+" mặt mái, diện tích ngói "
     +(rb.Faces.Sum(f=>f.Area3)/1e6).ToString("0.0",IC)+" m², nóc "+(rb.Length("RIDGE")/1000).ToString("0.0",IC)
     +" m, sống "+(rb.Length("HIP")/1000).ToString("0.0",IC)+" m, khe "+(rb.Length("VALLEY")/1000).ToString("0.0",IC)
     +" m, cốt nóc "+Dwg.FmtElev(rb.ZTop/1000)+(rb.Note!=""?". Lưu ý: "+rb.Note:"")+". Sửa: MAI chọn mái đã vẽ.";
  }

  /// <summary>Vẽ mặt bằng mái: ngói, đường nóc/sống/khe, mũi tên dốc, cốt nóc, tiêu đề và ghi chú.</summary>
  static void Draw(Transaction tr,Database db,BlockTableRecord ms,RoofOut r,RoofOpt o,string h){
   // S is the drawing scale and P the plan offset added to every plan point.
   double S=DnCmds.Scale(db); RP P=new RP(o.Dx,o.Dy);
   // Every plan piece goes to model space, is registered with the transaction and is tagged "VE"
   // with the source handle, so the whole plan is erased as one set on redraw.
   Func<Entity,Entity> add=e=>{ms.AppendEntity(e);tr.AddNewlyCreatedDBObject(e,true);Put(e,"VE",h);return e;};
   Func<List<RP>,bool,string,Polyline> pline=(pts,closed,lay)=>{
    var p=new Polyline();p.Layer=lay;p.Closed=closed;
    for(int i=0;i<pts.Count;i++)p.AddVertexAt(i,new Point2d(pts[i].X+P.X,pts[i].Y+P.Y),0,0,0);
    add(p);return p;};

  // --- mặt bằng: ngói mỗi mặt kiểu hatch song song đường dốc ---
  foreach(var f in r.Faces){
   double grade=f.Pl.Grade;
   // Line spacing: lower Mansard faces steeper than grade 1.5 get 120, Kind 1 gets 300, and
   // everything else gets 220. Legends uses the same values.
   double sp=o.Kind==3&&grade>1.5?120:(o.Kind==1?300:220);
   var ha=new Hatch();ha.Layer="KT-HATCH";add(ha);
   // A line hatch looks the same at θ and θ+π, so the fall direction is folded into [0, π); for
   // example a fall of (0, -1) gives -π/2, which becomes π/2.
   double dip=Math.Atan2(f.Fall.Y,f.Fall.X);                    // hướng dọc dốc
   if(dip<0)dip+=Math.PI;if(dip>=Math.PI)dip-=Math.PI;
   ha.SetHatchPattern(HatchPatternType.UserDefined,"_USER");
   ha.PatternAngle=dip;ha.PatternSpace=sp;ha.SetHatchPattern(HatchPatternType.UserDefined,"_USER");
   foreach(var part in f.Parts){
    var lp=new Point2dCollection();var bu=new DoubleCollection();
    foreach(var u in part){lp.Add(new Point2d(u.X+P.X,u.Y+P.Y));bu.Add(0);}
    // Each face part becomes one closed loop: the first point is repeated, and every vertex gets a
    // zero bulge.
    lp.Add(lp[0]);bu.Add(0);
    ha.AppendLoop(HatchLoopTypes.Polyline,lp,bu);
   }
   // Evaluation errors are swallowed; the hatch entity stays in the drawing either way.
   try{ha.EvaluateHatch(true);}catch{}
  }
  // The wall outline is drawn dashed under the roof, with the linetype scale chosen by KhuatScale
  // to suit the loaded linetype.
  var wallPl=pline(r.Wall,true,"KT-KHUAT");wallPl.LinetypeScale=KhuatScale(tr,db,S);
  var eave=pline(r.Eave,true,"KT-NHIN");eave.LineWeight=LineWeight.LineWeight035;
  // Eave and gable lines are skipped here because the eave is drawn as one closed polyline just
  // above; ridges get the heavier lineweight.
  foreach(var l in r.Lines.Where(x=>x.Kind!="EAVE"&&x.Kind!="GABLE")){
   var ln=new Line(new Point3d(l.A.X+P.X,l.A.Y+P.Y,0),new Point3d(l.B.X+P.X,l.B.Y+P.Y,0));ln.Layer="KT-NHIN";
   var e=ln as Entity;if(l.Kind=="RIDGE")e.LineWeight=LineWeight.LineWeight035;
   add(e);
  }
  // al is the text height used for slope labels and the ridge elevation.
  double al=2*S;

  // --- nền che (wipeout) dưới mũi tên dốc và chữ ---
  Action<RP,RP,double,double> arrow=(c,u,hw,hh)=>{
   // Despite its name, this helper only lays a rectangular wipeout centred on c, reaching hw along
   // u and hh across it, so the arrow and its label sit on a cleared background.
   RP w=u.Left;
   var wp=new Point2dCollection();
   foreach(var q in new RP[]{c-u*hw-w*hh,c+u*hw-w*hh,c+u*hw+w*hh,c-u*hw+w*hh,c-u*hw-w*hh})
    wp.Add(new Point2d(q.X+P.X,q.Y+P.Y));
   var wo=new Wipeout();wo.SetDatabaseDefaults(db);wo.SetFrom(wp,Vector3d.ZAxis);wo.Layer="KT-KYHIEU";add(wo);
  };int slopeN=0;
  foreach(var f in r.Faces){
   // Faces under 1.5 m² of plan area, or shorter than 1500 mm along their fall, get no arrow.
   if(f.Area<1.5e6)continue;            // mảng mái nhỏ: không vẽ mũi tên dốc
   var all=f.Parts.SelectMany(q=>q).ToList();
   // span is the extent of all face points projected on the fall direction; points projecting from
   // 200 to 3000 give 2800.
   double span=all.Max(q=>q.Dot(f.Fall))-all.Min(q=>q.Dot(f.Fall));
   if(span<1500)continue;
   slopeN++;
   var mid=f.Mid;var dn=f.Fall; double len=9*S;
   // The background is shifted 0.8·S to the left so that it covers both the arrow and the label
   // placed 1.6·S to the left.
   arrow(mid+dn.Left*(0.8*S),dn,len/2+0.6*S,2.6*S);
   // The shaft runs from head to tip; the tapered polyline from tip (width 0.9·S) to tail (width
   // 0) forms the arrowhead pointing along Fall.
   RP head=mid-dn*(len/2),tail=mid+dn*(len/2),tip=tail-dn*(2.2*S);
   var ln=new Line(new Point3d(head.X+P.X,head.Y+P.Y,0),new Point3d(tip.X+P.X,tip.Y+P.Y,0));ln.Layer="KT-KYHIEU";add(ln);
   var ah=new Polyline();ah.Layer="KT-KYHIEU";
   ah.AddVertexAt(0,new Point2d(tip.X+P.X,tip.Y+P.Y),0,0.9*S,0);
   ah.AddVertexAt(1,new Point2d(tail.X+P.X,tail.Y+P.Y),0,0,0);add(ah);
   double ang=Math.Atan2(dn.Y,dn.X);
   // The label angle is folded into about (-π/2, π/2] so text never reads upside down; a fall of
   // (-1, 0) gives π, which becomes 0.
   if(ang>Math.PI/2+1e-6)ang-=Math.PI;else if(ang<-Math.PI/2+1e-6)ang+=Math.PI;
   RP tp=mid+dn.Left*(1.6*S);
   // Grade is shown as a percentage; a grade of 0.364 prints "i = 36%".
   add(Txt(tr,db,"i = "+(f.Pl.Grade*100).ToString("0",IC)+"%",tp+P,al,ang,"KT-GHICHU",1));
  }
  // cốt nóc ghi trên đường nóc dài nhất, không có nóc thì tại đỉnh sống mái
  var rb2=r.Lines.Where(l=>l.Kind=="RIDGE").OrderByDescending(l=>l.Len).FirstOrDefault();
  // Without a ridge, the label goes at the higher end of the first hip; with neither, the block
  // below is skipped.
  RP ntp=rb2!=null?(rb2.A+rb2.B)*.5:r.Lines.Where(l=>l.Kind=="HIP").Select(l=>l.ZA>l.ZB?l.A:l.B).FirstOrDefault();
  if(rb2!=null||r.Lines.Any(l=>l.Kind=="HIP")){
   string v="CỐT NÓC "+Dwg.FmtElev(r.ZTop/1000);
   // The background width is estimated from the character count: length × height × 0.3, plus a
   // 0.8·S margin.
   arrow(ntp+new RP(0,2*S),new RP(1,0),v.Length*al*0.3+0.8*S,al*0.8);
   add(Txt(tr,db,"CỐT NÓC "+Dwg.FmtElev(r.ZTop/1000),ntp+new RP(0,2*S)+P,al,0,"KT-GHICHU",1));
  }
  var b=Bounds(r.Eave);
  // Title text is centred under the eave bounds, 8·S below them.
  double tx=(b[0]+b[2])/2+P.X,ty=b[1]+P.Y-8*S;
  // Roofs marked Below get no title and no note table, only the short caption lines further down.
  if(!o.Below){
   add(Txt(tr,db,"MẶT BẰNG MÁI",new RP(tx,ty),4*S,0,"KT-GHICHU",1));
   add(Txt(tr,db,"TL 1:"+S.ToString("0",IC),new RP(tx,ty-5.5*S),2.5*S,0,"KT-GHICHU",1));
  }

  // dòng chú thích ngắn (dùng cho mái tầng dưới)
  var info=new List<string>();
  // The kind name is uppercased under the vi-VN culture.
  string kup=RoofGeo.KindName(o.Kind).ToUpper(CultureInfo.GetCultureInfo("vi-VN"));
  string pitch;
  // Mansard shows lower and upper pitch. Kind 4 shows a single pitch. Other kinds add hip or gable
  // wording, plus a projecting-gable note when any GableE flag is set on a hip roof. The
  // percentage is tan(pitch)·100, so 30° gives 58%.
  if(o.Kind==3)pitch=", DỐC "+o.Pitch2.ToString("0",IC)+"° / "+o.Pitch.ToString("0",IC)+"°";
  else if(o.Kind==4)pitch=", DỐC "+o.Pitch.ToString("0",IC)+"° (i = "+(Math.Tan(o.Pitch*Math.PI/180)*100).ToString("0",IC)+"%)";
  else pitch=(o.Gable?" HAI MÁI ĐẦU HỒI":" BỐN MÁI")+(o.Gable||!r.GableE.Any(g=>g)?"":" + TRÁN KHỐI NHÔ")
   +", DỐC "+o.Pitch.ToString("0",IC)+"° (i = "+(Math.Tan(o.Pitch*Math.PI/180)*100).ToString("0",IC)+"%)";
  info.Add(kup+pitch+", ĐUA MÁI "+o.Over.ToString("0",IC));
  info.Add((o.Struct==1?"Kèo thép mạ kẽm + li tô, lợp ":"Mái BTCT dày 100, dán ")
   +(o.Kind==1?"ngói phẳng":(o.Kind==3?"ngói / đá phiến phần dưới, ngói phẳng phần trên":"ngói sóng"))
   +"; diện tích ngói "+(r.Faces.Sum(x=>x.Area3)/1e6).ToString("0.0",IC)+" m²");
  info.Add("Cốt chân mái "+Dwg.FmtElev(r.ZWall/1000)+", cốt diềm "+Dwg.FmtElev(r.ZEave/1000)+", cốt nóc "+Dwg.FmtElev(r.ZTop/1000));
  if(o.Below){
   // The Below caption uses only the first and third info lines, stacked 3.6·S apart.
   var below=new List<string>{"MÁI TẦNG DƯỚI: "+info[0],info[2]};
   for(int i=0;i<below.Count;i++)
    add(Txt(tr,db,below[i],new RP(tx,b[1]+P.Y-(3.5+i*3.6)*S),2*S,0,"KT-GHICHU",1));
   return;
  }

  // --- bảng ghi chú + ký hiệu ---
  var facts=NoteLines(r,o);
  var legs=Legends(tr,db,o,S,slopeN>0,wallPl.LinetypeScale);
  var nb=new NoteBlock(tr,db,S);
  double[] sz=nb.Size(facts,legs,85);
  // chỗ đặt: mặc định dưới mặt bằng; nếu lấn vào vùng tầng thì đặt sang phải hoặc sang trái
  double px=b[0]+P.X,py=ty-9*S;
  try{
   var sts=Storeys.Get(Cmds.Open(db));
   var s2=Storeys.At(sts,(b[0]+b[2])/2+P.X,(b[1]+b[3])/2+P.Y);
   // When the plan lies in a storey region and the note block would reach below that region's
   // bottom plus S, it moves beside the plan with its top at max(plan bottom, region bottom + S)
   // plus the block height. Right is tried first, then left, within the region's X limits; if
   // neither fits it stays below.
   if(s2!=null&&s2.HasRegion&&py-sz[1]<s2.Y0+S){
    double top=Math.Max(b[1]+P.Y,s2.Y0+S)+sz[1];
    if(b[2]+P.X+8*S+sz[0]<=s2.X1){ px=b[2]+P.X+8*S;py=top; }                  // sang phải, cùng hàng
    else if(b[0]+P.X-8*S-sz[0]>=s2.X0){ px=b[0]+P.X-8*S-sz[0];py=top; }       // sang trái, cùng hàng
   }
  }catch(System.Exception ex){RibbonUi.Log("MAI ghi chu vung tang: "+ex.Message);}
  foreach(var en in nb.Make(ms,facts,px,py,0,legs,85)){
   // Note entities carry the source handle plus NoteTag, so they are erased with the roof, and
   // Mark ties each one to this note block.
   Put(en,"VE",h,NoteTag);
   NoteBlock.Mark(en,nb.Id);
  }
  }

  /// <summary>
  /// Builds the note-table text. pct shows a slope as a percentage plus degrees; 30 gives "i = 58%
  /// (30 ĐỘ)".
  /// </summary>
  static List<string> NoteLines(RoofOut r,RoofOpt o){
   Func<double,string> pct=a=>"i = "+(Math.Tan(a*Math.PI/180)*100).ToString("0",IC)+"% ("+a.ToString("0.#",IC)+" ĐỘ)";
   // Kinds 3 and 4 get no hip/gable suffix; the projecting-gable suffix needs GableE present with
   // at least one true flag.
   string kind=RoofGeo.KindName(o.Kind);kind=kind+(o.Kind==3||o.Kind==4?"":(o.Gable?" hai mái đầu hồi":" bốn mái")
    +(o.Gable||r.GableE==null||!r.GableE.Any(g=>g)?"":" + trán khối nhô"));
   string tile=o.Kind==1?"ngói phẳng":(o.Kind==3?"ngói / đá phiến phần dưới, ngói phẳng phần trên":"ngói sóng");
   string area=(r.Faces.Sum(x=>x.Area3)/1e6).ToString("0.0",IC);
   var f=new List<string>{kind+": "+(o.Kind==3?"độ dốc mái phần dưới "+pct(o.Pitch2)+", phần trên "+pct(o.Pitch)
      :"độ dốc mái "+pct(o.Pitch))+", đua mái "+o.Over.ToString("0",IC)+" mm"};
   // A steel roof gets one structure line; a concrete roof gets the slab line plus a waterproofing
   // line.
   if(o.Struct==1)f.Add("Kèo thép mạ kẽm: XEM BẢN VẼ KẾT CẤU");
   else{f.Add("Sàn mái BTCT dày 100: XEM BẢN VẼ KẾT CẤU");f.Add("Chống thấm, chống nóng THEO QUY ĐỊNH");}
   f.Add((o.Struct==1?"Lợp ":"Dán ")+tile+" (diện tích ngói "+area+" m²), "+(o.Struct==1?"cầu phong, lito: khoảng cách theo kích thước ngói thực tế":"lito: khoảng cách theo kích thước ngói thực tế"));
   f.Add("Chủng loại, màu ngói DO CHỦ ĐẦU TƯ CHỈ ĐỊNH");
   f.Add("Cốt chân mái "+Dwg.FmtElev(r.ZWall/1000)+", cốt diềm "+Dwg.FmtElev(r.ZEave/1000)+", cốt nóc "+Dwg.FmtElev(r.ZTop/1000));
   f.Add("Máng, ống thoát nước mái: XEM BẢN VẼ ĐIỆN NƯỚC");
   var lines=NoteBlock.Block(f);
   lines.Add("- KIỂM TRA KÍCH THƯỚC THỰC TẾ TRƯỚC KHI THI CÔNG");
   // A fixed closing line is appended after NoteBlock.Block formats the facts, and KeepSlope then
   // processes the whole list.
   return NoteBlock.KeepSlope(lines);
  }

  // ký hiệu cho bảng ghi chú
  static List<NoteBlock.Legend> Legends(Transaction tr,Database db,RoofOpt o,double S,bool arrows,double wallLts){
   // Legend entries pair a label with a callback that creates entities for a box (a, b)–(c, e),
   // plus an optional second callback that finishes the created hatch.
   var outs=new List<NoteBlock.Legend>();
   // hat creates a hatch and a frame for the box; its second callback later fills the hatch with
   // vertical user lines spaced sp over the same rectangle.
   Func<double,string,NoteBlock.Legend> hat=(sp,txt)=>new NoteBlock.Legend(txt,
    (a,b,c,e)=>{var h=new Hatch();h.Layer="KT-HATCH";var p=new Polyline();p.Layer="KT-GHICHU";p.Closed=true;
     var ps=new[]{new Point2d(a,b),new Point2d(c,b),new Point2d(c,e),new Point2d(a,e)};
     for(int i=0;i<ps.Length;i++)p.AddVertexAt(i,ps[i],0,0,0);return new List<Entity>{h,p};},
    (ht,a,b,c,e)=>{var h=ht as Hatch;if(h==null)return;
     h.SetHatchPattern(HatchPatternType.UserDefined,"_USER");h.PatternAngle=Math.PI/2;h.PatternSpace=sp;
     h.SetHatchPattern(HatchPatternType.UserDefined,"_USER");
     var lp=new Point2dCollection();lp.Add(new Point2d(a,b));lp.Add(new Point2d(c,b));lp.Add(new Point2d(c,e));lp.Add(new Point2d(a,e));lp.Add(new Point2d(a,b));
     var bu=new DoubleCollection();bu.Add(0);bu.Add(0);bu.Add(0);bu.Add(0);bu.Add(0);
     h.AppendLoop(HatchLoopTypes.Polyline,lp,bu);try{h.EvaluateHatch(true);}catch{}});
   string lay=o.Struct==1?"lợp ngói":"BTCT dán ngói";
   // Spacings 120/220 for Mansard and 300/220 for other kinds mirror the plan hatch spacing, so
   // the legend matches the drawing.
   if(o.Kind==3){outs.Add(hat(120,"Mặt mái phần dưới ("+lay+")"));outs.Add(hat(220,"Mặt mái phần trên ("+lay+")"));}
   else outs.Add(hat(o.Kind==1?300.0:220.0,"Mặt mái "+lay+" (nét theo hướng dốc)"));
   // The wall legend line reuses the wall outline's linetype scale so its dashes look the same.
   outs.Add(new NoteBlock.Legend("Tường dưới mái",(a,b,c,e)=>new List<Entity>{
    new Line(new Point3d(a,(b+e)/2,0),new Point3d(c,(b+e)/2,0)){Layer="KT-KHUAT",LinetypeScale=wallLts}},null));
   // The arrow legend is added only when the plan drew at least one slope arrow. The arrowhead
   // takes 30% of the box width, and its start width is 36% of the box height.
   if(arrows)outs.Add(new NoteBlock.Legend("Hướng nước chảy, độ dốc ghi cạnh",(a,b,c,e)=>{
    double v=(b+e)/2,hw=0.3*(c-a),hh=0.18*(e-b);
    var ln=new Line(new Point3d(a,v,0),new Point3d(c-hw,v,0));ln.Layer="KT-KYHIEU";
    var ah=new Polyline();ah.Layer="KT-KYHIEU";
    ah.AddVertexAt(0,new Point2d(c-hw,v),0,2*hh,0);ah.AddVertexAt(1,new Point2d(c,v),0,0,0);
    return new List<Entity>{ln,ah};},null));
   return outs;
  }

  /// <summary>
  /// The hidden-line layer must already exist, which Prepare ensures. Linetypes named "KT-…" are
  /// scaled by S and any other (the ISO fallback) by 0.3·S.
  /// </summary>
  static double KhuatScale(Transaction tr,Database db,double S){
   var lt=(LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead))["KT-KHUAT"],OpenMode.ForRead);
   var ln=(LinetypeTableRecord)tr.GetObject(lt.LinetypeObjectId,OpenMode.ForRead);
   return ln.Name.StartsWith("KT-",StringComparison.OrdinalIgnoreCase)?S:0.3*S;
  }
  /// <summary>
  /// Uses the named text style when present, otherwise the current one. al 1 centres, 0 left-aligns
  /// and other values right-align; vertical is always middle.
  /// </summary>
  static DBText Txt(Transaction tr,Database db,string s,RP p,double h,double rot,string lay,int al){
   var st=(TextStyleTable)tr.GetObject(db.TextStyleTableId,OpenMode.ForRead);
   var t=new DBText{TextString=s,Height=h,Rotation=rot,Layer=lay,WidthFactor=0.8,
    TextStyleId=st.Has("DALMERIX")?st["DALMERIX"]:db.Textstyle};
   t.HorizontalMode=al==1?TextHorizontalMode.TextCenter:(al==0?TextHorizontalMode.TextLeft:TextHorizontalMode.TextRight);
   t.VerticalMode=TextVerticalMode.TextVerticalMid;t.Position=new Point3d(p.X,p.Y,0);
   // AlignmentPoint is set as well as Position because non-left justifications place text by the
   // alignment point.
   t.AlignmentPoint=new Point3d(p.X,p.Y,0);return t;
  }
  /// <summary>
  /// Returns [minX, minY, maxX, maxY] and needs at least one point, since Min and Max throw on an
  /// empty sequence.
  /// </summary>
  static double[] Bounds(List<RP> p){return new[]{p.Min(q=>q.X),p.Min(q=>q.Y),p.Max(q=>q.X),p.Max(q=>q.Y)};}

  static void Prepare(Transaction tr,Database db){
   // khung wipeout: hiện trên màn hình nhưng không in
   try{if(Convert.ToInt32(Application.GetSystemVariable("WIPEOUTFRAME"))==1)Application.SetSystemVariable("WIPEOUTFRAME",2);}catch{}
   var lt=(LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead);
   var ltt=(LinetypeTable)tr.GetObject(db.LinetypeTableId,OpenMode.ForRead);
   // nét khuất: ưu tiên nét KT-02-*, không có thì dùng nét ISO
   string khuat=new[]{"KT-02-25","KT-02-18","KT-02-13"}.FirstOrDefault(n=>ltt.Has(n));
   if(khuat==null){if(!ltt.Has("ACAD_ISO02W100")){try{db.LoadLineTypeFile("ACAD_ISO02W100","acadiso.lin");}catch{}}
    ltt=(LinetypeTable)tr.GetObject(db.LinetypeTableId,OpenMode.ForRead);
    if(ltt.Has("ACAD_ISO02W100"))khuat="ACAD_ISO02W100";}
   // Each row holds name, ACI colour, lineweight in hundredths of a millimetre, linetype name or
   // null, and plottable flag. Layers that already exist are left untouched; the source layer is
   // created non-plottable.
   foreach(var d in new[]{
     new object[]{"KT-NHIN",(short)7,25,null,true},new object[]{"KT-KHUAT",(short)8,25,khuat,true},
     new object[]{"KT-HATCH",(short)8,9,null,true},new object[]{"KT-KYHIEU",(short)7,25,null,true},
     new object[]{"KT-GHICHU",(short)2,25,null,true},new object[]{SrcLayer,(short)30,25,null,false}}){
    var n=(string)d[0];
    if(!lt.Has(n)){if(!lt.IsWriteEnabled)lt.UpgradeOpen();
     var L=new LayerTableRecord{Name=n,Color=Color.FromColorIndex(ColorMethod.ByAci,(short)d[1]),
      LineWeight=(LineWeight)(int)d[2],IsPlottable=(bool)d[4]};
     if(d[3] is string lname&&ltt.Has(lname))L.LinetypeObjectId=ltt[lname];
     lt.Add(L);tr.AddNewlyCreatedDBObject(L,true);}
   }
   var ra=(RegAppTable)tr.GetObject(db.RegAppTableId,OpenMode.ForRead);
   // The application name must be registered before XData under it can be attached.
   if(!ra.Has(App)){ra.UpgradeOpen();var r=new RegAppTableRecord{Name=App};ra.Add(r);tr.AddNewlyCreatedDBObject(r,true);}
   var tsT=(TextStyleTable)tr.GetObject(db.TextStyleTableId,OpenMode.ForRead);
   if(!tsT.Has("DALMERIX")){tsT.UpgradeOpen();var sty=new TextStyleTableRecord{Name="DALMERIX",FileName="arial.ttf",XScale=0.8};tsT.Add(sty);tr.AddNewlyCreatedDBObject(sty,true);}
  }

  /// <summary>
  /// Replaces the entity's whole App XData with the given strings; null entries become empty
  /// strings. The buffer is disposed after assignment.
  /// </summary>
  static void Put(Entity e,params string[] v){
   var rb=new ResultBuffer(new TypedValue(1001,App));
   try{foreach(var s in v)rb.Add(new TypedValue(1000,(s??"")));e.XData=rb;}finally{rb.Dispose();}
  }
  /// <summary>
  /// Returns null for a null entity or when no App XData exists; otherwise the string values in
  /// order, so index 0 is the record kind.
  /// </summary>
  internal static string[] Tag(Entity e){
   if(e==null)return null;
   using(var rb=e.GetXDataForApplication(App)){if(rb==null)return null;
    return rb.AsArray().Where(t=>t.TypeCode==1000).Select(t=>(string)t.Value).ToArray();}
  }
  static ObjectId ById(Database db,string h){
   // Handles are stored as hexadecimal text; parse failures, unknown handles and erased objects
   // all yield ObjectId.Null.
   try{var id=db.GetObjectId(false,new Handle(Convert.ToInt64(h,16)),0);return id.IsErased?ObjectId.Null:id;}catch{return ObjectId.Null;}
  }
  /// <summary>
  /// Scans all of model space and erases each "VE" piece whose second string equals the handle.
  /// Sources are tagged "SRC", so a source is never erased here.
  /// </summary>
  static void Erase(Transaction tr,Database db,string h){
   var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
   foreach(ObjectId o in ms){
    var e=tr.GetObject(o,OpenMode.ForRead) as Entity;var t=Tag(e);
    if(t!=null&&t[0]=="VE"&&t.Length>1&&t[1]==h){e.UpgradeOpen();e.Erase();}
   }
  }
  /// <summary>
  /// Copies plain 2D vertices; bulges and elevation are not read.
  /// </summary>
  static List<RP> Pts(Polyline pl){
   var lp=new List<RP>();if(pl==null)return lp;
   for(int i=0;i<pl.NumberOfVertices;i++){var p=pl.GetPoint2dAt(i);lp.Add(new RP(p.X,p.Y));}
   return lp;
  }
  /// <summary>
  /// Lists each model-space polyline tagged "SRC", with its outline and parsed options. The class
  /// check avoids opening other entity types.
  /// </summary>
  internal static List<Tuple<ObjectId,List<RP>,RoofOpt>> All(Transaction tr,Database db){
   var lp=new List<Tuple<ObjectId,List<RP>,RoofOpt>>();
   var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
   foreach(ObjectId o in ms){
    if(!o.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Polyline))))continue;
    var pl=(Polyline)tr.GetObject(o,OpenMode.ForRead);var t=Tag(pl);
    if(t!=null&&t[0]=="SRC")lp.Add(Tuple.Create(o,Pts(pl),RoofOpt.Parse(t.Length>1?t[1]:"")));
   }
   return lp;
  }

  // ==================== mái trên mặt đứng / mặt cắt ====================
  static SecSt StoreyOf(RoofOut r,List<SecSt> sts,RP rr,RP vv,double len,double dmin,double dmax){
   // A station qualifies when the eave overlaps [0, len] along rr and [dmin, dmax] in depth along
   // vv. Of those, the one whose Z1 lies closest to the roof's ZWall wins, and ties keep the
   // first. Example: ZWall 6900 with Z1 values 3300 and 6600 picks 6600.
   SecSt best=null;double bestd=double.MaxValue;
   foreach(var s in sts){
    var us=r.Eave.Select(p=>(p-s.O).Dot(rr)).ToList();var vs=r.Eave.Select(p=>(p-s.O).Dot(vv)).ToList();
    if(us.Max()<0||us.Min()>len||vs.Max()<dmin||vs.Min()>dmax)continue;
    double d=Math.Abs(s.Z1-r.ZWall); if(d<bestd){bestd=d;best=s;}
   }
   return best;
  }
  /// <summary>
  /// One station row from the LISP storey table: name, origin X and Y, lower and upper height.
  /// </summary>
  class SecSt {public string Name;public RP O;public double Z0,Z1;}

  /// (vnm-roof-sec op x y rx ry vx vy len dmax tầng): vẽ mái lên mặt đứng/mặt cắt (ELEV/CUT/BEYOND)
  /// hoặc trả về dải bao của mái theo tầng (RANGE/ERANGE).
  [LispFunction("vnm-roof-sec")]
  public object LispSec(ResultBuffer args){
   // Returns nil when the status check does not pass.
   try{if(!Lic.Status(false).Ok)return null;
    var v=args==null?new TypedValue[0]:args.AsArray();
    // Ten arguments are expected: op, offset x y, axis rx ry, view direction vx vy, length, depth
    // and the storey table.
    if(v.Length<10)return null;
    Func<int,double> num=i=>Convert.ToDouble(v[i].Value,IC);
    string op=Convert.ToString(v[0].Value,IC).ToUpperInvariant();
    RP P=new RP(num(1),num(2));
    // Both direction vectors are normalized, so dot products give true distances.
    RP rr=new RP(num(3),num(4)).Unit,vv=new RP(num(5),num(6)).Unit;
    double len=num(7),dmax=num(8);
    var sts=new List<SecSt>();
    // Rows are separated by newlines and fields by tabs. Rows with fewer than five fields are
    // skipped; a malformed number throws and the whole call returns nil.
    foreach(var line in Convert.ToString(v[9].Value,IC).Split('\n')){
     var f=line.Split('\t');
     if(f.Length<5)continue;
     sts.Add(new SecSt{Name=f[0],O=new RP(double.Parse(f[1],IC),double.Parse(f[2],IC)),
      Z0=double.Parse(f[3],IC),Z1=double.Parse(f[4],IC)});
    }
    if(sts.Count==0)return null;
    var db=Doc.Database;bool cut=op=="CUT",beyond=op=="BEYOND";
    bool elev=op=="ELEV";
    var rb=new ResultBuffer();int n=0;
    // 5016 opens and 5017 closes a LISP list; 5005 marks a string, 5001 a real and 5019 nil.
    rb.Add(new TypedValue(5016));
    using(var tr=db.TransactionManager.StartTransaction()){
     var items=All(tr,db);
     if(items.Count==0){tr.Commit();return null;}
     // Layers and styles are prepared only for the drawing operations; range queries do not write.
     if(cut||beyond||elev)Prepare(tr,db);
     var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForWrite);
     double scale=DnCmds.Scale(db);
     foreach(var it in items){
      var r=RoofGeo.Build(it.Item3.In(it.Item2));
      if(r.Faces.Count==0)continue;
      // ELEV and ERANGE accept roofs whose eave reaches up to 3000 in front of the origin in
      // depth; the other ops start at -1.
      bool wt=op=="ELEV"||op=="ERANGE",doRange=op=="RANGE"||op=="ERANGE";
      var st=StoreyOf(r,sts,rr,vv,len,wt?-3000:-1,Math.Abs(dmax));
      if(st==null)continue;
      if(doRange){
       double u0,u1;
       // ERANGE reports the eave extent along rr; RANGE reports the extent of the section
       // intervals, skipping roofs the line does not cross.
       if(wt){var us=r.Eave.Select(p=>(p-st.O).Dot(rr)).ToList();u0=us.Min();u1=us.Max();}
       else {var secs=RoofGeo.Section(r,st.O,rr);if(secs.Count==0)continue;
        u0=secs.Min(q=>q[0]);u1=secs.Max(q=>q[2]);}
       // Each entry has the form (name u0 u1 ztop).
       rb.Add(new TypedValue(5016));rb.Add(new TypedValue(5005,st.Name));
       rb.Add(new TypedValue(5001,u0));rb.Add(new TypedValue(5001,u1));
       rb.Add(new TypedValue(5001,r.ZTop));
       rb.Add(new TypedValue(5017));n++;continue;
      }
      // The depth limit applies only to CUT and BEYOND; the last argument is 2 for a cut, 1 for
      // beyond and 0 otherwise.
      DrawSec(tr,db,ms,r,it.Item3,st.O,rr,vv,len,cut||beyond?dmax:1e18,P,scale,cut?2:beyond?1:0);
      n++;
     }
     tr.Commit();
    }
    // Range operations return the list, or nil when no roof matched; drawing operations return the
    // number of roofs drawn.
    if(op=="RANGE"||op=="ERANGE"){if(n==0){rb.Dispose();return null;}rb.Add(new TypedValue(5017));return rb;}
    rb.Dispose();
    return n;
   }catch(System.Exception e){RibbonUi.Log("vnm-roof-sec: "+e);return null;}
  }

  /// Vẽ mái lên mặt đứng/mặt cắt có gốc O (trục ngang rr, hướng nhìn vv), dời theo P.
  static void DrawSec(Transaction tr,Database db,BlockTableRecord ms,RoofOut r,RoofOpt o,
    RP O,RP rr,RP vv,double len,double dmax,RP P,double S,int part){
   // part: 0 = mặt đứng, 1 = phần nhìn thấy phía sau mặt cắt, 2 = mặt cắt
   bool cut=part>0;
   // Unlike the plan, these pieces get no XData, so redrawing a roof does not erase them.
   Func<Entity,Entity> add=e=>{ms.AppendEntity(e);tr.AddNewlyCreatedDBObject(e,true);return e;};
   // M maps a (u, z) pair, u along rr and z height, to a drawing point offset by P.
   Func<double[],Point2d> M=q=>new Point2d(P.X+q[0],P.Y+q[1]);
   // thk is the vertical depth of the eave and gable edge band: 350 for Kind 1, 150 for Mansard,
   // 200 otherwise.
   double thk=o.Kind==1?350:(o.Kind==3?150:200);
   // A pure cut draws no elevation views; a cut-based view keeps depths [0, dmax], and a plain
   // elevation keeps all depths.
   var vs=part==2?new List<RoofView>():RoofGeo.Elevation(r,O,vv,cut?0:-1e18,cut?dmax:1e18);
   if(part==1)vs=vs.Where(v=>v.Gable!=null||v.Front).ToList();
   foreach(var v in vs){
    // Each view polygon is wiped before its hatch and edges, masking what lies behind it.
    foreach(var p in v.Polys)Wipe(add,db,p.Select(M).ToList());
    if(v.Face!=null){
     // cos here is grade/√(1+grade²), which scales the hatch spacing and is floored at 60.
     // Example: grade 1 gives 0.707, so spacing 330 becomes about 233.
     double cos=v.Face.Pl.Grade/Math.Sqrt(1+v.Face.Pl.Grade*v.Face.Pl.Grade);
     double sp=o.Kind==3&&v.Face.Pl.Grade>1.5?160:(o.Kind==1?280:330);
     HatchU(add,v.Polys.Select(p=>p.Select(M).ToList()).ToList(),0,Math.Max(60,sp*cos));
    }
    foreach(var e in v.Edges){var ln=new Line(new Point3d(P.X+e[0][0],P.Y+e[0][1],0),new Point3d(P.X+e[1][0],P.Y+e[1][1],0));ln.Layer="KT-NHIN";add(ln);}
    // Pediment decoration is drawn only on plain elevations when the Ped option is set.
    if(v.Gable!=null&&o.Ped&&part==0)Pediment(add,db,v.Polys[0],P,r.ZWall);
    // dải chiều dày mái tại diềm / đầu hồi của mặt này
    if(v.Face!=null)foreach(var l in r.Lines.Where(x=>(x.Kind=="EAVE"||x.Kind=="GABLE")&&x.F1==v.Face.Id)){
     // m and n are the depths of the edge ends. A cut skips edges wholly behind the origin or
     // wholly beyond dmax, and clips at depth 0. Example: m=-200, n=600 gives w=0.25, so s moves a
     // quarter of the way toward t.
     double m=(l.A-O).Dot(vv),n=(l.B-O).Dot(vv);
     if(cut&&Math.Max(m,n)<0||cut&&Math.Min(m,n)>dmax)continue;
     var s=l.A;var t=l.B;
     if(cut){if(m<0||n<0){double w=m/(m-n);var y=s+(t-s)*w; if(m<0)s=y;else t=y;}}
     double z=(s-O).Dot(rr),z2=(t-O).Dot(rr);
     // Edges spanning less than 5 along rr are seen end-on and skipped.
     if(Math.Abs(z2-z)<5)continue;
     // The band's top follows the face plane at both ends and drops by thk.
     double zt=v.Face.Pl.Z(s),zt2=v.Face.Pl.Z(t);
     var quad=new List<double[]>{new[]{z,zt},new[]{z2,zt2},new[]{z2,zt2-thk},new[]{z,zt-thk}};
     var pg=quad;
     Wipe(add,db,pg.Select(M).ToList());
     var pl=new Polyline();pl.Layer="KT-NHIN";pl.Closed=true;
     for(int i=0;i<4;i++)pl.AddVertexAt(i,M(pg[i]),0,0,0);add(pl);
    }
   }

   // Gable walls and slab sections are drawn only for a cut.
   if(part!=2)return;
   // tường thu hồi bị mặt cắt cắt qua
   double orient=RoofGeo.Area(r.Wall)>=0?1:-1;
   foreach(var gb in r.Gables){
    if(gb.Pts.Count<3)continue;
    var e1=gb.B-gb.A;double eln=e1.Len;if(eln<100)continue;
    // The section line O + u·rr is intersected with the gable base A + tt·e1. Crossings within 2%
    // of either end, or outside the section length, are skipped.
    double den=rr.Cross(e1);if(Math.Abs(den)<1e-9)continue;
    RP dd=((gb.A)-O);double u=dd.Cross(e1)/den;
    RP dw=O-gb.A;double tt=dw.Cross(rr)/e1.Cross(rr);
    if(tt<0.02||tt>0.98||u<-1||u>len+1)continue;
    // qd is the cosine between the wall's inward normal and the section axis; below 0.2 the cut
    // runs almost along the wall and is skipped.
    var en=e1.Unit;var inw=en.Left*orient;double qd=inw.Dot(rr);
    if(Math.Abs(qd)<0.2)continue;
    double u1c=tt*eln;double zmax=double.MinValue;var en2=e1.Unit;
    // Gable points are (x, y, z). The wall height at the crossing is the highest interpolated z
    // among the polygon edges that span that position along the wall.
    for(int i=0;i<gb.Pts.Count;i++){
     double[] p1=gb.Pts[i],p2=gb.Pts[(i+1)%gb.Pts.Count];
     double sa=(new RP(p1[0],p1[1])-gb.A).Dot(en2),sb=(new RP(p2[0],p2[1])-gb.A).Dot(en2);
     if((sa-u1c)*(sb-u1c)>0)continue;
     if(Math.Abs(sb-sa)<1e-6)continue;
     double t2=p1[2]+(p2[2]-p1[2])*(u1c-sa)/(sb-sa);zmax=Math.Max(zmax,t2);
    }
    // The cut wall stops 130 below that height and is skipped when no edge spans the crossing or
    // when it is under 100 tall.
    double zw=r.ZWall,zt=zmax-130;
    if(zmax==double.MinValue||zt-zw<100)continue;
    // The 220 wall thickness is stretched by the oblique cut; for example qd 0.5 gives 440, drawn
    // toward the inside.
    double len2=220/Math.Abs(qd);
    double x1=u, x2=u+Math.Sign(qd)*len2;
    var pg=Rect(P,Math.Min(x1,x2),zw,Math.Max(x1,x2),zt);
    Wipe(add,db,pg);
    HatchU(add,new List<List<Point2d>>{pg},Math.PI/4,80,"KT-HATCH");
    var pl=new Polyline();pl.Layer="KT-TUONG";pl.Closed=true;
    for(int i=0;i<4;i++)pl.AddVertexAt(i,pg[i],0,0,0);add(pl);
   }
   // mặt cắt qua bản mái
   foreach(var s in RoofGeo.Section(r,O,rr)){
    // The entry is clipped to [0, len], and pieces under 5 long are skipped.
    double cl=Math.Max(0,s[0]),cm=Math.Min(len,s[2]);if(cm-cl<5)continue;
    var rfa=r.Faces[(int)s[4]];
    // √(1+A²+B²) converts a thickness measured perpendicular to the plane into a vertical one.
    // Example: A=1, B=0 gives 1.414, so the 30 tile layer becomes about 42.
    double cosval=Math.Sqrt(1+rfa.Pl.A*rfa.Pl.A+rfa.Pl.B*rfa.Pl.B);
    Func<double,double> surf=u=>s[1]+(s[3]-s[1])*(u-s[0])/Math.Max(1e-9,s[2]-s[0]);
    double th=30*cosval;
    add(new Line(new Point3d(P.X+cl,P.Y+surf(cl),0),new Point3d(P.X+cm,P.Y+surf(cm),0)){Layer="KT-NHIN"});
    add(new Line(new Point3d(P.X+cl,P.Y+surf(cl)-th,0),new Point3d(P.X+cm,P.Y+surf(cm)-th,0)){Layer="KT-NHIN"});
    if(o.Struct==0) {
     // BTCT: bản mái dày 100, tô đặc
     double v1=th,v2=th+100*cosval;
     var es=new List<Point2d>{new Point2d(P.X+cl,P.Y+surf(cl)-v1),new Point2d(P.X+cm,P.Y+surf(cm)-v1),
      new Point2d(P.X+cm,P.Y+surf(cm)-v2),new Point2d(P.X+cl,P.Y+surf(cl)-v2)};
     HatchSolid(add,es,"KT-HATCH");
     var ep=new Polyline();ep.Layer="KT-TUONG";ep.Closed=true;
     for(int i=0;i<4;i++)ep.AddVertexAt(i,es[i],0,0,0);add(ep);
    } else {
     // thép: tiết diện li tô và xà gồ tô đặc, hai đường cầu phong/kèo bên dưới
     double lenm=Math.Sqrt((cm-cl)*(cm-cl)+(surf(cm)-surf(cl))*(surf(cm)-surf(cl)));
     double ux=(cm-cl)/Math.Max(1,lenm);
     for(double along=150;along<lenm;along+=330){
      double px=cl+ux*along;double zz=surf(px)-th;
      HatchSolid(add,Rect(P,px-15,zz-30,px+15,zz),"KT-HATCH");
     }
     for(double along=300;along<lenm;along+=900){
      double px=cl+ux*along;double lin=surf(px)-th-30;
      var lit=Rect(P,px-25,lin-100,px+25,lin); HatchSolid(add,lit,"KT-HATCH");
     }
     // The two lower lines sit at the tile layer plus 30 plus 100·cosval, and 80·cosval below
     // that.
     double bo=th+30+100*cosval;
     add(new Line(new Point3d(P.X+cl,P.Y+surf(cl)-bo,0),new Point3d(P.X+cm,P.Y+surf(cm)-bo,0)){Layer="KT-NHIN"});
     add(new Line(new Point3d(P.X+cl,P.Y+surf(cl)-bo-80*cosval,0),new Point3d(P.X+cm,P.Y+surf(cm)-bo-80*cosval,0)){Layer="KT-NHIN"});
    }
    // đầu bản mái tại cốt diềm
    foreach(var ed in new[]{cl,cm}){
     // Only ends at eave height (within 5), and not clipped by the section bounds, get an end
     // block.
     double u=ed,zd=surf(u);
     if(Math.Abs(zd-r.ZEave)>5)continue;
     if(u==cl&&s[0]<0)continue;if(u==cm&&s[2]>len)continue;
     // The 100-wide end block goes on the outer side of the slab: at the left end it extends left
     // of cl when the surface rises toward the right, and at the right end it extends past cm when
     // the surface rises to the left.
     bool back=(u==cl&&s[1]<=s[3])||(u==cm&&s[3]>s[1]);
     double x0=back?u-100:u; var pgE=Rect(P,x0,zd-thk,x0+100,zd);
     HatchSolid(add,pgE,"KT-HATCH");var ep=new Polyline();ep.Layer="KT-TUONG";ep.Closed=true;
     for(int i=0;i<4;i++)ep.AddVertexAt(i,pgE[i],0,0,0);add(ep);
    }
   }
  }

  /// Trang trí trán tường đầu hồi trên mặt đứng: gờ theo hai mái dốc, gờ chân, tam giác và ô tròn.
  static void Pediment(Func<Entity,Entity> add,Database db,List<double[]> poly,RP P,double zw){
   // Needs at least two polygon points at the wall foot (within 1). The base spans the extreme u
   // of those points, and the apex is the highest point; bases under 1500 or rises under 500 are
   // skipped.
   var on=poly.Where(pp=>Math.Abs(pp[1]-zw)<1).ToList();if(on.Count<2)return;
   double l=on.Min(q=>q[0]),r=on.Max(q=>q[0]);
   var up=poly.OrderByDescending(q=>q[1]).First();double uc=up[0],zp=up[1];
   if(r-l<1500||zp-zw<500)return;
   Func<double,double,Point2d> Q=(u,z)=>new Point2d(P.X+u,P.Y+z);
   Action<List<Point2d>> wipe=p=>{
    Wipe(add,db,p);
    var pl=new Polyline();pl.Layer="KT-CHITIET";pl.Closed=true;
    for(int i=0;i<p.Count;i++)pl.AddVertexAt(i,p[i],0,0,0);add(pl);};
   // gờ chạy theo hai mái dốc, bề rộng đo vuông góc vào trong trán
   double hu=uc,hz=zw+(zp-zw)/3;
   foreach(var ue in new[]{l,r}){
    // (ru, rz) is the unit direction from a base end to the apex; (nu, nz) is its normal, flipped
    // to face the reference point.
    double ru=uc-ue,rz=zp-zw,rl=Math.Sqrt(ru*ru+rz*rz);ru/=rl;rz/=rl;
    double nu=rz,nz=-ru;if(nu*(hu-ue)+nz*(hz-zw)<0){nu=-nu;nz=-nz;}
    Func<double,double[]> onBase=k=>{double a=ue+nu*k,b=zw+nz*k;double c=(zw-b)/rz;return new[]{a+ru*c,zw};};
    Func<double,double[]> onAxis=k=>{double a=ue+nu*k,b=zw+nz*k;double c=(uc-a)/ru;return new[]{uc,b+rz*c};};
    double[] m=onBase(200),n=onAxis(200),o=onBase(90),p=onAxis(90);
    wipe(new List<Point2d>{Q(ue,zw),Q(uc,zp),Q(n[0],n[1]),Q(m[0],m[1])});
    var ln=new Line(new Point3d(P.X+o[0],P.Y+o[1],0),new Point3d(P.X+p[0],P.Y+p[1],0));ln.Layer="KT-CHITIET";add(ln);
   }
   // gờ chân trán
   wipe(new List<Point2d>{Q(l-150,zw-220),Q(r+150,zw-220),Q(r+150,zw),Q(l-150,zw)});
   wipe(new List<Point2d>{Q(l-60,zw-320),Q(r+60,zw-320),Q(r+60,zw-220),Q(l-60,zw-220)});
   { var ln=new Line(new Point3d(P.X+l-150,P.Y+zw-80,0),new Point3d(P.X+r+150,P.Y+zw-80,0));ln.Layer="KT-CHITIET";add(ln); }
   // tam giác lõm bên trong trán
   double dz=zp-zw,sl=dz/((r-l)/2),th=380,z0=zw+th,z1=zp-th*Math.Sqrt(1+sl*sl);
   // The inner triangle is inset 380 from the foot and measured perpendicular to the rakes
   // (380·√(1+sl²) vertically) and is drawn only when taller than 300. Example: half-base 3000 and
   // rise 2000 give sl 0.667, height 1163 and half-width 1745.
   if(z1-z0>300){double wu=(z1-z0)/sl;
    var w=new Polyline();w.Layer="KT-CHITIET";w.Closed=true;w.AddVertexAt(0,Q(uc-wu,z0),0,0,0);w.AddVertexAt(1,Q(uc+wu,z0),0,0,0);w.AddVertexAt(2,Q(uc,z1),0,0,0);add(w);
    // ô tròn trang trí
    double rr2=Math.Min(380,(z1-z0)*0.32);
    // The ring radius is min(380, 0.32·height), drawn only from 120, centred at 36% of the height
    // with a second circle 60 inside; height 1163 gives 372.
    if(rr2>=120){
     double zc=z0+(z1-z0)*0.36;
     add(new Circle(new Point3d(P.X+uc,P.Y+zc,0),Vector3d.ZAxis,rr2){Layer="KT-CHITIET"});
     add(new Circle(new Point3d(P.X+uc,P.Y+zc,0),Vector3d.ZAxis,rr2-60){Layer="KT-CHITIET"});
    }
   }
  }

  // ==================== tiện ích vẽ & khối lượng ====================
  static List<Point2d> Rect(RP P,double u0,double z0,double u1,double z1){
   // Corners run lower-left, lower-right, upper-right, upper-left, offset by P.
   return new List<Point2d>{new Point2d(P.X+u0,P.Y+z0),new Point2d(P.X+u1,P.Y+z0),new Point2d(P.X+u1,P.Y+z1),new Point2d(P.X+u0,P.Y+z1)};
  }
  // nền che (wipeout) theo đa giác
  static void Wipe(Func<Entity,Entity> add,Database db,List<Point2d> pts){
   // Fewer than three points cannot form an area; the frame is closed by repeating the first
   // point.
   if(pts.Count<3)return;
   var lp=new Point2dCollection();foreach(var p in pts)lp.Add(p);lp.Add(pts[0]);
   var wo=new Wipeout();wo.SetDatabaseDefaults(db);wo.SetFrom(lp,Vector3d.ZAxis);wo.Layer="KT-NHIN";
   add(wo);
  }
  /// <summary>
  /// Loops with fewer than three points are skipped, and hatch evaluation errors are ignored.
  /// </summary>
  static void HatchU(Func<Entity,Entity> add,List<List<Point2d>> loops,double ang,double space,string lay="KT-HATCH"){
   var h=new Hatch();h.Layer=lay;add(h);
   h.SetHatchPattern(HatchPatternType.UserDefined,"_USER");h.PatternAngle=ang;h.PatternSpace=space;
   h.SetHatchPattern(HatchPatternType.UserDefined,"_USER");
   foreach(var l in loops){if(l.Count<3)continue;
    var lp=new Point2dCollection();var b=new DoubleCollection();
    foreach(var p in l){lp.Add(p);b.Add(0);}lp.Add(l[0]);b.Add(0);
    h.AppendLoop(HatchLoopTypes.Polyline,lp,b);}
   try{h.EvaluateHatch(true);}catch{}
  }
  static void HatchSolid(Func<Entity,Entity> add,List<Point2d> l,string lay){
   var h=new Hatch();h.Layer=lay;add(h);
   // SOLID fill over one closed loop built the same way as in HatchU.
   h.SetHatchPattern(HatchPatternType.PreDefined,"SOLID");
   var lp=new Point2dCollection();var b=new DoubleCollection();
   foreach(var p in l){lp.Add(p);b.Add(0);}lp.Add(l[0]);b.Add(0);
   h.AppendLoop(HatchLoopTypes.Polyline,lp,b);try{h.EvaluateHatch(true);}catch{}
  }

  /// <summary>
  /// Builds the takeoff as a nested LISP list. Rows are grouped into sections keyed by order number
  /// and title, and each row has a description plus five numeric or nil columns.
  /// </summary>
  static ResultBuffer Qty(Database db,double[] box){
   var rb=new ResultBuffer();
   var secs=new SortedDictionary<string,Tuple<int,string,string,List<object[]>>>(StringComparer.Ordinal);
   Action<int,string,string,object[]> add=(ord,title,unit,line)=>{
    // The two-digit padded order keeps the ordinal sort numeric, so "09|…" comes before "14|…";
    // rows with the same order and title share one section.
    string k=ord.ToString("00")+"|"+title;Tuple<int,string,string,List<object[]>> se;
    if(!secs.TryGetValue(k,out se))secs[k]=se=Tuple.Create(ord,title,unit,new List<object[]>());
    se.Item4.Add(line);};
   // Quantities are rounded to three decimals.
   Func<double,object> m=v=>Math.Round(v,3);
   using(var tr=db.TransactionManager.StartTransaction()){
    var items=All(tr,db);
    // khung bao các đối tượng đã vẽ của mỗi mái, theo handle đường bao nguồn
    var drn=new Dictionary<string,double[]>();
    var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
    foreach(ObjectId id in ms){
     var e=tr.GetObject(id,OpenMode.ForRead) as Entity;var t=Tag(e);
     if(t==null||t[0]!="VE"||t.Length<2)continue;
     Extents3d x; try{x=e.GeometricExtents;}catch{continue;}
     double[] bb;
     if(!drn.TryGetValue(t[1],out bb))drn[t[1]]=new[]{x.MinPoint.X,x.MinPoint.Y,x.MaxPoint.X,x.MaxPoint.Y};
     else {bb[0]=Math.Min(bb[0],x.MinPoint.X);bb[1]=Math.Min(bb[1],x.MinPoint.Y);bb[2]=Math.Max(bb[2],x.MaxPoint.X);bb[3]=Math.Max(bb[3],x.MaxPoint.Y);}
    }
    // A null box matches everything. Otherwise the centre of the given bounds must lie inside the
    // box, and null bounds never match.
    Func<double[],bool> inbox=b=>box==null||(b!=null&&(b[0]+b[2])/2>=box[0]&&(b[0]+b[2])/2<=box[2]&&(b[1]+b[3])/2>=box[1]&&(b[1]+b[3])/2<=box[3]);
    int roofN=0;
    // Roofs are ordered top to bottom by average Y, then left to right, so the "Mái n" numbering
    // follows plan reading order.
    foreach(var f in items.OrderBy(s=>-s.Item2.Average(p=>p.Y)).ThenBy(s=>s.Item2.Average(p=>p.X))){
     var h=f.Item1.Handle.ToString();double[] drb;drn.TryGetValue(h,out drb);
     if(!inbox(Bounds(f.Item2))&&!inbox(drb))continue;
     var o=f.Item3;var r=RoofGeo.Build(o.In(f.Item2));
     // The name prefix is added when the drawing holds more than one source, counted over all
     // sources, not only those inside the box.
     if(r.Faces.Count==0)continue;roofN++;string nm=items.Count>1?"Mái "+roofN+" - ":"";
     int fi=0;double tot=0;
     foreach(var fc in r.Faces){
      // sq is the plan area in m², and the factor 1/cos(atan(grade)) turns it into sloped area.
      // Example: grade 0.577 (30°) gives 1.1547.
      fi++;double sq=fc.Area/1e6;double ang=Math.Atan(fc.Pl.Grade)*180/Math.PI;
      // tot sums Area3, which feeds the truss, slab volume and formwork rows.
      tot+=fc.Area3/1e6;
      add(14,o.Struct==1?"Lợp ngói mái trên hệ kèo thép":"Dán ngói mái BTCT","m²",
       new object[]{nm+"mặt mái "+fi+" (dốc "+ang.ToString("0.#",IC)+"°, diện tích mặt bằng × 1/cos)",m(sq),null,null,Math.Round(1/Math.Cos(Math.Atan(fc.Pl.Grade)),4),null});
     }
     string kn=RoofGeo.KindName(o.Kind);
     if(o.Struct==1){
      add(17,"Hệ kèo thép mái (kèo, xà gồ, cầu phong, li tô)","m²",new object[]{nm+kn+": diện tích mái nghiêng",m(tot),null,null,null,null});
     } else {
      // The slab row carries its 0.1 m thickness in the fourth column.
      add(15,"Bê tông cốt thép bản mái dốc dày 100","m³",new object[]{nm+kn+": diện tích mái nghiêng × dày",m(tot),null,0.1,null,null});
      add(16,"Ván khuôn bản mái dốc","m²",new object[]{nm+kn+": diện tích mái nghiêng",m(tot),null,null,null,null});
     }
     // Lengths are converted to metres, and each row is added only above 0.01 m.
     double rd=r.Length("RIDGE")/1000,hp=r.Length("HIP")/1000,vl=r.Length("VALLEY")/1000,eav=r.Length("EAVE")/1000,gb=r.Length("GABLE")/1000;
     if(rd>0.01)add(18,"Ngói úp nóc, úp sống mái","m",new object[]{nm+"nóc mái",m(rd),null,null,null,null});
     if(hp>0.01)add(18,"Ngói úp nóc, úp sống mái","m",new object[]{nm+"sống mái (theo độ dốc)",m(hp),null,null,null,null});
     if(vl>0.01)add(19,"Máng tôn khe mái","m",new object[]{nm+"khe mái (theo độ dốc)",m(vl),null,null,null,null});
     if(eav>0.01)add(20,"Diềm mái, diềm đầu hồi","m",new object[]{nm+"diềm chân mái",m(eav),null,null,null,null});
     if(gb>0.01)add(20,"Diềm mái, diềm đầu hồi","m",new object[]{nm+"diềm đầu hồi (theo độ dốc)",m(gb),null,null,null,null});
     int gi=0;
     foreach(var gw in r.Gables){
      gi++;
      // diện tích tường tam giác: công thức shoelace trên mặt phẳng tường (dọc tường × cao độ)
      double sa=0;var pt=gw.Pts;var gn=(gw.B-gw.A).Unit;
      for(int i=0;i<pt.Count;i++){double[] a=pt[i],bb=pt[(i+1)%pt.Count];
       double ua=(a[0]-gw.A.X)*gn.X+(a[1]-gw.A.Y)*gn.Y,ub=(bb[0]-gw.A.X)*gn.X+(bb[1]-gw.A.Y)*gn.Y;
       sa+=ua*bb[2]-ub*a[2];}
      double tuong=Math.Abs(sa)/2/1e6;
      if(tuong>0.01)add(21,"Xây tường thu hồi đầu hồi (dày 220)","m³",new object[]{nm+"đầu hồi "+gi,m(tuong),null,0.22,null,null});
     }
    }
    tr.Commit();}
   // Each section is written as (order title unit (description v1 … v5) …) inside one outer list.
   rb.Add(new TypedValue(5016));
   foreach(var se in secs){
    rb.Add(new TypedValue(5016));
    rb.Add(new TypedValue(5003,(short)se.Value.Item1));
    rb.Add(new TypedValue(5005,se.Value.Item2));
    rb.Add(new TypedValue(5005,se.Value.Item3));
    foreach(var ln in se.Value.Item4){
     rb.Add(new TypedValue(5016));
     rb.Add(new TypedValue(5005,(string)ln[0]));
     // Empty columns become LISP nil, and other values become reals.
     for(int i=1;i<6;i++)rb.Add(ln[i]==null?new TypedValue(5019):new TypedValue(5001,Convert.ToDouble(ln[i],IC)));
     rb.Add(new TypedValue(5017));
    }
    rb.Add(new TypedValue(5017));}
   rb.Add(new TypedValue(5017));
   return rb;
  }

  /// <summary>
  /// MAKE takes a wall string and an options string and returns Make's message; COUNT returns the
  /// number of sources; QTY returns the takeoff list. Other ops return nil, and errors return "!! "
  /// plus the message.
  /// </summary>
  [LispFunction("vnm-roof")]
  public object Lisp(ResultBuffer args){
   try {
    if(!Lic.Status(false).Ok)return "Dalmerix chưa có bản quyền.";
    var v=args==null?new TypedValue[0]:args.AsArray();
    Database db=Doc.Database;
    string op=v.Length>0?Convert.ToString(v[0].Value,IC).ToUpperInvariant():"";
    if(op=="MAKE"&&v.Length>=3){
     // The wall string holds space-separated "x,y" pairs, for example "0,0 8000,0 8000,6000
     // 0,6000".
     var wall=Convert.ToString(v[1].Value,IC).Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries)
      .Select(s=>s.Split(',')).Select(q=>new RP(double.Parse(q[0],IC),double.Parse(q[1],IC))).ToList();
     return Make(db,ObjectId.Null,wall,RoofOpt.Parse(Convert.ToString(v[2].Value,IC)));
    }
    if(op=="COUNT"){using(var tr=db.TransactionManager.StartTransaction()){int n=All(tr,db).Count;tr.Commit();return n;}}
    if(op=="QTY"){
     // Numeric arguments after the op are collected; the first four form [minX, minY, maxX, maxY],
     // and fewer than four mean the whole drawing.
     var a=v.Skip(1).Where(t=>t.Value is double||t.Value is int||t.Value is short)
      .Select(t=>Convert.ToDouble(t.Value,IC)).ToList();
     return Qty(db,a.Count>=4?a.Take(4).ToArray():null);
    }
    return null;
   } catch(System.Exception e){RibbonUi.Log("vnm-roof: "+e);return "!! "+e.Message;}
  }
 }
}
