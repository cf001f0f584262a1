/*
 * Yields the plan entities for a furnishing item of a given kind, width w and depth d, centred on
 * x=0 and extending into negative y from y=0. Three kinds return their own geometry early; every
 * other kind, known or not, gets the outer Rect plus kind-specific detail from the second switch.
 */
using System;using System.Collections.Generic;using Autodesk.AutoCAD.DatabaseServices;using Autodesk.AutoCAD.Geometry;namespace TorvoLia{public static partial class Furnish{
static IEnumerable<Entity>Items(string kind,double w,double d){double hw=w/2;
switch(kind){
// The arc radius is d-30 capped at 575 (d=500 gives 470), sweeping a quarter turn from -π/2 to 0.
case "VACHTAM":yield return Rect(-hw,-40,hw-DoorClear,-20);yield return Ln(hw-DoorClear,-30,hw-DoorClear,-Math.Min(d,605));yield return new Arc(new Point3d(hw-DoorClear,-30,0),Vector3d.ZAxis,Math.Min(575,d-30),-Math.PI/2,0);yield break;
case "VACHLUA":yield return Rect(-hw,-40,30,-20);yield return Rect(-30,-70,hw,-50);yield break;
case "TUBEPTREN":foreach(var a in Dashed(-hw,-d,hw,0))yield return a;yield break;}
// Unrecognised kinds stop after this outline.
yield return Rect(-hw,-d,hw,0);
switch(kind){
// Sizes scale with the smaller side: w=800, d=600 gives radius 168 and arms ±120.
case "TAB":yield return new Circle(new Point3d(0,-d/2,0),Vector3d.ZAxis,Math.Min(w,d)*.28);yield return Ln(-Math.Min(w,d)*.2,-d/2,Math.Min(w,d)*.2,-d/2);yield return Ln(0,-d/2-Math.Min(w,d)*.2,0,-d/2+Math.Min(w,d)*.2);break;
case "BANHOC":yield return Rect(-hw+20,-d+20,hw-20,-20);break;
case "GIUONGDON":yield return Rect(-hw+60,-460,hw-60,-80);yield return Ln(-hw,-700,hw,-700);yield return Ln(-hw,-700,hw*.6,-d+60);break;
case "TUBEP":yield return Ln(-hw,-d+20,hw,-d+20);break;
case "KETV":yield return Ln(-hw,-d+20,hw,-d+20);break;
case "BANAN":yield return Rect(-hw+30,-d+30,hw-30,-30);break;
case "GHEAN":yield return Rect(-hw+30,-70,hw-30,-10);break;
case "KHUTAM":yield return new Circle(new Point3d(0,-d/2,0),Vector3d.ZAxis,55);yield return Ln(-hw,0,0,-d/2);yield return Ln(hw,0,0,-d/2);yield return Ln(-hw,-d,0,-d/2);yield return Ln(hw,-d,0,-d/2);yield return new Circle(new Point3d(0,-Math.Min(380,d/2),0),Vector3d.ZAxis,110);break;
case "SEN":yield return Ln(-hw,-d+10,hw,-d+10);yield return new Circle(new Point3d(0,-d/2,0),Vector3d.ZAxis,55);yield return Ln(-hw,0,0,-d/2);yield return Ln(hw,0,0,-d/2);yield return Ln(-hw,-d,0,-d/2);yield return Ln(hw,-d,0,-d/2);yield return new Circle(new Point3d(0,-120,0),Vector3d.ZAxis,90);break;
case "TUAO":yield return Ln(-hw,-d+25,hw,-d+25);yield return Ln(-hw+RG,-d/2,hw-RG,-d/2);
// Steps by 150 from 150 inside the left edge while x<hw-100; hw=300 gives x=-150,0,150.
for(double x=-hw+150;x<hw-100;x+=150)yield return Ln(x-RG,-d/2-180,x+RG,-d/2+180);break;}}
}}
