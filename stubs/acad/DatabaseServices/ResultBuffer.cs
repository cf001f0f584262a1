// Part of the plain stand-in for AutoCAD's API: typed values (DXF group code + value) and result buffers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Only eight group codes are named here, while AutoCAD's DxfCode names many more. Other codes
    /// must be passed as plain numbers, which TypedValue accepts because its constructor takes an
    /// int.
    /// </summary>
    public enum DxfCode
    {
        Start = 0, Text = 1, LayerName = 8, XTextString = 300, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001,
        ExtendedDataReal = 1040, ExtendedDataInteger16 = 1070
    }

    public struct TypedValue
    {
        readonly short code; readonly object value;
        public TypedValue(int typeCode, object value) { code = (short)typeCode; this.value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get { return code; } }
        public object Value { get { return value; } }
        public override bool Equals(object o) { return o is TypedValue && ((TypedValue)o).code == code && Equals(((TypedValue)o).value, value); }
        public override int GetHashCode() { return code ^ (value == null ? 0 : value.GetHashCode()); }
        public override string ToString() { return "(" + code + "," + Convert.ToString(value, CultureInfo.InvariantCulture) + ")"; }

        /// <summary>The value in the type AutoCAD keeps for this group code (short for 60-79/170-179/270-289/370-409/1060-1070,
        /// int for 90-99/420-459/1071, double for 40-59/140-149/460-469/1040-1042, Point3d for points, string for names,
        /// text and 1005 handles), as a value read back from a drawing has.</summary>
        internal TypedValue Normalized()
        {
            int c = code; object v = value;
            if (v == null) return this;
            try
            {
                if ((c >= 10 && c <= 18) || (c >= 110 && c <= 112) || c == 210 || (c >= 1010 && c <= 1013))
                { if (v is Point2d) v = new Point3d(((Point2d)v).X, ((Point2d)v).Y, 0); }
                else if ((c >= 38 && c <= 59) || (c >= 140 && c <= 149) || (c >= 460 && c <= 469) || (c >= 1040 && c <= 1042) || c == (int)LispDataType.Double || c == (int)LispDataType.Angle || c == (int)LispDataType.Orientation)
                    v = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                else if ((c >= 60 && c <= 79) || (c >= 170 && c <= 179) || (c >= 270 && c <= 289) || (c >= 370 && c <= 389) || (c >= 400 && c <= 409) || (c >= 1060 && c <= 1070) || c == (int)LispDataType.Int16)
                    v = Convert.ToInt16(v, CultureInfo.InvariantCulture);
                else if ((c >= 90 && c <= 99) || (c >= 420 && c <= 429) || (c >= 440 && c <= 459) || c == 1071 || c == (int)LispDataType.Int32)
                    v = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                else if (c == 1005 || c == 105 || c == 5)
                {
                    if (v is ObjectId) v = ((ObjectId)v).Handle.ToString();
                    else if (v is Handle) v = ((Handle)v).ToString();
                    else v = Convert.ToString(v, CultureInfo.InvariantCulture);
                }
                else if ((c >= 0 && c <= 9) || (c >= 100 && c <= 102) || (c >= 300 && c <= 309) || (c >= 410 && c <= 419) || (c >= 430 && c <= 439) || (c >= 470 && c <= 479) || c == 999 || (c >= 1000 && c <= 1003) || c == (int)LispDataType.Text)
                { if (!(v is string)) v = Convert.ToString(v, CultureInfo.InvariantCulture); }
            }
            catch (FormatException) { throw new ArgumentException("eInvalidResBuf: value " + value + " for group code " + c); }
            catch (InvalidCastException) { throw new ArgumentException("eInvalidResBuf: value " + value + " for group code " + c); }
            return new TypedValue(c, v);
        }
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        readonly List<TypedValue> items = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) foreach (var v in values) Add(v); }
        public void Add(TypedValue value) { items.Add(value.Normalized()); }
        public TypedValue[] AsArray() { return items.ToArray(); }
        public IEnumerator<TypedValue> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public override bool Equals(object o) { var r = o as ResultBuffer; return r != null && r.items.SequenceEqual(items); }
        public override int GetHashCode() { return items.Count; }
        public static bool operator ==(ResultBuffer a, ResultBuffer b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ResultBuffer a, ResultBuffer b) { return !(a == b); }
        public override string ToString() { return "(" + string.Join("", items.Select(i => i.ToString())) + ")"; }
    }
}
