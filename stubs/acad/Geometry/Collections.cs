// Part of the plain stand-in for AutoCAD's API: the Geometry collections (plain lists).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>A plain list with AutoCAD's collection shape (Add returns the index, disposable).</summary>
    public abstract class GeoList<T> : IList<T>, IDisposable
    {
        readonly List<T> items = new List<T>();
        protected GeoList() { }
        protected GeoList(IEnumerable<T> src) { if (src != null) items.AddRange(src); }
        public int Add(T v) { items.Add(v); return items.Count - 1; }
        public void AddRange(IEnumerable<T> src) { items.AddRange(src); }
        public T this[int i] { get { return items[i]; } set { items[i] = value; } }
        public int Count { get { return items.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Clear() { items.Clear(); }
        public bool Contains(T v) { return items.Contains(v); }
        public int IndexOf(T v) { return items.IndexOf(v); }
        public void Insert(int i, T v) { items.Insert(i, v); }
        public bool Remove(T v) { return items.Remove(v); }
        public void RemoveAt(int i) { items.RemoveAt(i); }
        public void CopyTo(T[] a, int i) { items.CopyTo(a, i); }
        public T[] ToArray() { return items.ToArray(); }
        void ICollection<T>.Add(T v) { items.Add(v); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        /// <summary>
        /// Dispose is empty in this stub, so the list stays readable after it; AutoCAD's geometry
        /// collections release native storage when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class Point2dCollection : GeoList<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] pts) : base(pts) { }
    }

    public class DoubleCollection : GeoList<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
    }

    public class IntegerCollection : GeoList<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(values) { }
    }
}
