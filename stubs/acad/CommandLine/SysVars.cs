// Part of the plain stand-in for AutoCAD: system variables with AutoCAD's defaults (metric drawing).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.CommandLine
{
    internal static class SysVars
    {
        internal static event SystemVariableChangedEventHandler Changed;

        /// <summary>
        /// Only these names and the live ones below exist in this stub. Get and Set report any
        /// other system variable that AutoCAD knows as unknown.
        /// </summary>
        static readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "BACKGROUNDPLOT", (short)2 }, { "COLORTHEME", (short)0 }, { "DBMOD", (short)0 }, { "INSUNITS", (short)4 },
            { "LASTPOINT", Point3d.Origin }, { "LISPSYS", (short)1 }, { "LTSCALE", 1.0 }, { "MEASUREMENT", (short)1 },
            { "MENUBAR", (short)0 }, { "SECURELOAD", (short)1 }, { "WIPEOUTFRAME", (short)1 },
        };
        // Read-only here: worked out from the stand-in's state and the active drawing.
        static readonly Dictionary<string, Func<object>> live = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase)
        {
            { "CMDACTIVE", () => (short)Host.CmdActive },
            { "CLAYER", () => { var l = Db == null ? null : Db.Clayer.GetObject(OpenMode.ForRead) as SymbolTableRecord; return l == null ? "0" : l.Name; } },
            { "CTAB", () => LayoutManager.Current.CurrentLayout },
            { "DWGTITLED", () => (short)(Doc != null && Doc.IsNamedDrawing ? 1 : 0) },
            { "DIMSCALE", () => Db == null ? 1.0 : Db.Dimscale },
            { "VIEWSIZE", () => Host.View.Height },
            { "VIEWCTR", () => new Point3d(Host.View.Center.X, Host.View.Center.Y, 0) },
            { "SCREENSIZE", () => new Point2d(Host.ScreenWidth, Host.ScreenHeight) },
        };

        static Document Doc { get { return Host.Docs == null ? null : Host.Docs.MdiActiveDocument; } }
        static Database Db { get { return Doc == null ? null : Doc.Database; } }

        internal static object Get(string name)
        {
            Func<object> f;
            if (name != null && live.TryGetValue(name, out f)) return f();
            lock (vars) { object v; if (name != null && vars.TryGetValue(name, out v)) return v; }
            // An unknown name throws an ArgumentException that carries the status text, where
            // AutoCAD throws its own Runtime.Exception with eInvalidInput.
            throw new ArgumentException("eInvalidInput: unknown system variable " + name);
        }

        internal static void Set(string name, object value)
        {
            if (name != null && live.ContainsKey(name)) throw new ArgumentException("eNotApplicable: " + name + " is read-only");
            object old;
            lock (vars)
            {
                if (name == null || !vars.TryGetValue(name, out old)) throw new ArgumentException("eInvalidInput: unknown system variable " + name);
                // Values take the variable's own type, as AutoCAD converts them.
                vars[name] = old is IConvertible && value is IConvertible ? Convert.ChangeType(value, old.GetType(), System.Globalization.CultureInfo.InvariantCulture) : value;
            }
            var h = Changed;
            if (h != null) Host.Safe(() => h(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant())));
        }

        // For the stand-in's own bookkeeping (DBMOD, LASTPOINT): no event, as AutoCAD keeps them itself.
        internal static void Put(string name, object value) { lock (vars) vars[name] = value; }
    }
}
