/*
 * Two plain field records: PgFurnItem holds descriptive fields with width and depth bounds, and
 * PgFurn, derived from MbMore, holds the same descriptive fields plus Cell, U, V, Rot, Group and
 * Wall. PgFurn can copy itself or build a new PgFurnItem from its descriptive fields.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia {
public class PgFurnItem
{
    public string Type;
    public string Name;
    public string Label;
    public string File;
    public string Block;
    public string State;
    public string Props;
    public double W;
    public double D;
    public bool Tpl;
    public double MinW;
    public double MaxW;
    public double MinD;
    public double MaxD;
}

public class PgFurn : MbMore
{
    public string Type;
    public string Name;
    public string Label;
    public string Cell;
    public string File;
    public string Block;
    public string State;
    public string Props;
    public double W;
    public double D;
    public bool Tpl;
    public double U;
    public double V;
    public int Rot;
    public int Group;
    /// <summary>
    /// Starts at -1, unlike the other numeric fields, which default to 0.
    /// </summary>
    public int Wall = -1;

    /// <summary>
    /// MemberwiseClone makes a shallow copy that includes inherited fields.
    /// </summary>
    public PgFurn Clone() { return (PgFurn)MemberwiseClone(); }

    /// <summary>
    /// Copies only the ten shared descriptive fields, so MinW, MaxW, MinD and MaxD stay at 0, and
    /// Cell, U, V, Rot, Group and Wall are left out.
    /// </summary>
    public PgFurnItem Item()
    {
        return new PgFurnItem
        {
            Type = Type, Name = Name, Label = Label, File = File, Block = Block,
            State = State, Props = Props, W = W, D = D, Tpl = Tpl
        };
    }
}
}
