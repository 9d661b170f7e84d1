// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.FileIO.File3dm. Not the binary .3dm format: a plain
// UTF-8 text file of this stand-in's own, one record a line, fields split by tabs (text escaped \t \n \r \\), numbers invariant "R":
//   units <UnitSystem> <abs tol> <angle tol rad> | layer <id> <parent id> <argb> <visible> <locked> <name> | current <layer index>
//   string <key> <value> | object <id> <layer index> <mode> <colour source> <argb> <wire density> <name> | userstring <key> <value>
// and after each object line its geometry line:
//   curve <degree;x,y,z,w ...;knots ...>      every curve through its NURBS form (so it reads back as a NurbsCurve of the same shape);
//   line <...> | polyline <...>               the same field for a LineCurve or PolylineCurve, read back as one (knots = parameters)
//   point <x,y,z> | dot <x,y,z> <font height> <text> | text <origin,xaxis,yaxis> <height> <text>
//   mesh <x,y,z ...> <a,b,c,d ...>             vertices and faces (d = c for triangles)
//   brep face:<reversed> <surface> [<loop> ...] face:... each face: its surface through its NURBS form
//                                              <degU,degV,countU,countV;x,y,z,w ...;knotsU;knotsV>, then for a trimmed face
//                                              each trim loop as one 3D curve (outer first); edges and vertices follow from the faces
// Geometry of other kinds is left out, with a note on standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class File3dmSettings
    {
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
    }

    public class File3dmObject
    {
        internal File3dmObject(GeometryBase g, ObjectAttributes a) { Geometry = g; Attributes = a; }
        public Guid Id => Attributes.ObjectId;
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        readonly List<File3dmObject> _items = new List<File3dmObject>();
        /// <summary>Adds a copy of the geometry, as Rhino does.</summary>
        internal Guid AddShared(GeometryBase geometry, ObjectAttributes attributes)
        {
            var a = attributes?.Duplicate() ?? new ObjectAttributes();
            if (a.ObjectId == Guid.Empty || FindId(a.ObjectId) != null) a.ObjectId = Guid.NewGuid();
            _items.Add(new File3dmObject(geometry, a));
            return a.ObjectId;
        }
        public File3dmObject FindId(Guid id) { return _items.FirstOrDefault(o => o.Id == id); }
        public IEnumerator<File3dmObject> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class File3dm : IDisposable
    {
        const string Header = "CalleriaStandIn3dm 1";
        public File3dm() { }
        public File3dmSettings Settings { get; } = new File3dmSettings();
        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();
        public LayerTable AllLayers { get; } = new LayerTable(null, false);
        public StringTable Strings { get; } = new StringTable(null);
        internal int CurrentLayerIndex { get; set; }
        public void Dispose() { }

        /// <summary>The document's layers, strings, settings and objects (objects share their geometry with the document).</summary>
        public static File3dm FromDocument(RhinoDoc doc)
        {
            var f = new File3dm();
            f.Settings.ModelUnitSystem = doc.ModelUnitSystem; f.Settings.ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance; f.Settings.ModelAngleToleranceRadians = doc.ModelAngleToleranceRadians;
            foreach (var l in doc.Layers) f.AllLayers.AddWithId(l);
            f.CurrentLayerIndex = doc.Layers.CurrentLayerIndex;
            for (int i = 0; i < doc.Strings.Count; i++) f.Strings.SetString(doc.Strings.GetKey(i), doc.Strings.GetValue(i));
            foreach (var o in doc.Objects) f.Objects.AddShared(o.SharedGeometry, o.Attributes);
            return f;
        }

        /// <summary>Replaces the document's layers, strings, settings and objects by the file's.</summary>
        internal void CopyTo(RhinoDoc doc)
        {
            doc.ModelUnitSystem = Settings.ModelUnitSystem; doc.ModelAbsoluteTolerance = Settings.ModelAbsoluteTolerance; doc.ModelAngleToleranceRadians = Settings.ModelAngleToleranceRadians;
            if (AllLayers.Count > 0)
            {
                doc.Layers.Clear();
                foreach (var l in AllLayers) doc.Layers.AddWithId(l);
                doc.Layers.CurrentLayerIndex = doc.Layers[CurrentLayerIndex] != null ? CurrentLayerIndex : 0;
            }
            for (int i = 0; i < Strings.Count; i++) doc.Strings.SetString(Strings.GetKey(i), Strings.GetValue(i));
            foreach (var o in Objects) doc.Objects.Add(o.Geometry, o.Attributes);
            doc.Modified = false;
        }

        // ---- writing ----
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string N(double v) { return v.ToString("R", Inv); }
        static string P(Point3d p) { return N(p.X) + "," + N(p.Y) + "," + N(p.Z); }
        static string V(Vector3d v) { return N(v.X) + "," + N(v.Y) + "," + N(v.Z); }
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        static string Unesc(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char c = s[++i]; b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return b.ToString();
        }
        static string Line(params object[] fields) { return string.Join("\t", fields.Select(f => f as string ?? Convert.ToString(f, Inv))); }

        static string NurbsCurveField(Curve c)
        {
            var nc = c.ToNurbsCurve();
            if (nc == null) return null;
            var cps = string.Join(" ", Enumerable.Range(0, nc.Points.Count).Select(i => P(nc.Points[i].Location) + "," + N(nc.Points[i].Weight)));
            return nc.Degree.ToString(Inv) + ";" + cps + ";" + string.Join(" ", Enumerable.Range(0, nc.Knots.Count).Select(i => N(nc.Knots[i])));
        }
        static string NurbsSurfaceField(NurbsSurface ns)
        {
            var cps = new List<string>();
            for (int u = 0; u < ns.Points.CountU; u++)
                for (int v = 0; v < ns.Points.CountV; v++) { var cp = ns.Points.GetControlPoint(u, v); cps.Add(P(cp.Location) + "," + N(cp.Weight)); }
            return string.Join(",", ns.Degree(0), ns.Degree(1), ns.Points.CountU, ns.Points.CountV) + ";" + string.Join(" ", cps) + ";"
                + string.Join(" ", Enumerable.Range(0, ns.KnotsU.Count).Select(i => N(ns.KnotsU[i]))) + ";"
                + string.Join(" ", Enumerable.Range(0, ns.KnotsV.Count).Select(i => N(ns.KnotsV[i])));
        }
        static string GeometryLine(GeometryBase g)
        {
            switch (g)
            {
                case Curve c: var cf = NurbsCurveField(c); return cf == null ? null : (c is LineCurve ? "line\t" : c is PolylineCurve ? "polyline\t" : "curve\t") + cf;
                case Rhino.Geometry.Point p: return Line("point", P(p.Location));
                case TextDot d: return Line("dot", P(d.Point), d.FontHeight, Esc(d.Text));
                case TextEntity t: return Line("text", P(t.Plane.Origin) + "," + V(t.Plane.XAxis) + "," + V(t.Plane.YAxis), N(t.TextHeight), Esc(t.PlainText));
                case Mesh m:
                    return Line("mesh", string.Join(" ", Enumerable.Range(0, m.Vertices.Count).Select(i => P((Point3d)m.Vertices[i]))),
                        string.Join(" ", Enumerable.Range(0, m.Faces.Count).Select(i => m.Faces[i].A + "," + m.Faces[i].B + "," + m.Faces[i].C + "," + m.Faces[i].D)));
                case Brep b:
                    var fields = new List<string> { "brep" };
                    foreach (var face in b.Faces)
                    {
                        var ns = face.UnderlyingSurface().ToNurbsSurface();
                        if (ns == null) continue;
                        fields.Add("face:" + (face.OrientationIsReversed ? 1 : 0)); fields.Add(NurbsSurfaceField(ns));
                        if (!face.IsSurface) fields.AddRange(face.Loops.Select(l => l.To3dCurve()).Where(l => l != null).Select(NurbsCurveField));
                    }
                    return fields.Count == 1 ? null : string.Join("\t", fields);
                case Surface s: var sn = s.ToNurbsSurface(); return sn == null ? null : "brep\tface:0\t" + NurbsSurfaceField(sn);
                default: return null;
            }
        }

        public bool Write(string path, int version = 0)
        {
            var w = new List<string> { Header, Line("units", Settings.ModelUnitSystem, N(Settings.ModelAbsoluteTolerance), N(Settings.ModelAngleToleranceRadians)) };
            foreach (var l in AllLayers) w.Add(Line("layer", l.Id, l.ParentLayerId, l.Color.ToArgb(), l.IsVisible ? 1 : 0, l.IsLocked ? 1 : 0, Esc(l.Name)));
            w.Add(Line("current", CurrentLayerIndex));
            for (int i = 0; i < Strings.Count; i++) w.Add(Line("string", Esc(Strings.GetKey(i)), Esc(Strings.GetValue(i))));
            foreach (var o in Objects)
            {
                string g = GeometryLine(o.Geometry);
                if (g == null) { Console.WriteLine("File3dm: " + o.Geometry?.GetType().Name + " " + o.Id + " is not written (kind not kept by the stand-in's format)"); continue; }
                var a = o.Attributes;
                w.Add(Line("object", a.ObjectId, a.LayerIndex, (int)a.Mode, (int)a.ColorSource, a.ObjectColor.ToArgb(), a.WireDensity, Esc(a.Name)));
                var us = a.GetUserStrings();
                foreach (string k in us.AllKeys) w.Add(Line("userstring", Esc(k), Esc(us[k])));
                w.Add(g);
            }
            File.WriteAllLines(path, w, new UTF8Encoding(false));
            return true;
        }

        // ---- reading ----
        static double[] Nums(string field) { return field.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, Inv)).ToArray(); }
        static Point3d Pt(double[] v, int i) { return new Point3d(v[i], v[i + 1], v[i + 2]); }
        static NurbsCurve ReadCurve(string field)
        {
            var parts = field.Split(';');
            int degree = int.Parse(parts[0], Inv);
            double[] cp = Nums(parts[1]), kn = Nums(parts[2]);
            int count = cp.Length / 4;
            bool rational = Enumerable.Range(0, count).Any(i => cp[4 * i + 3] != 1.0);
            var nc = new NurbsCurve(3, rational, degree + 1, count);
            for (int i = 0; i < count; i++) nc.Points.SetPoint(i, Pt(cp, 4 * i), cp[4 * i + 3]);
            for (int i = 0; i < kn.Length; i++) nc.Knots[i] = kn[i];
            return nc;
        }
        static NurbsSurface ReadSurface(string field)
        {
            var parts = field.Split(';');
            var h = parts[0].Split(',').Select(x => int.Parse(x, Inv)).ToArray();
            double[] cp = Nums(parts[1]), ku = Nums(parts[2]), kv = Nums(parts[3]);
            bool rational = Enumerable.Range(0, cp.Length / 4).Any(i => cp[4 * i + 3] != 1.0);
            var ns = NurbsSurface.Create(3, rational, h[0] + 1, h[1] + 1, h[2], h[3]);
            for (int u = 0, k = 0; u < h[2]; u++)
                for (int v = 0; v < h[3]; v++, k += 4) ns.Points.SetPoint(u, v, Pt(cp, k), cp[k + 3]);
            for (int i = 0; i < ku.Length; i++) ns.KnotsU[i] = ku[i];
            for (int i = 0; i < kv.Length; i++) ns.KnotsV[i] = kv[i];
            return ns;
        }
        static GeometryBase ReadGeometry(string[] f)
        {
            switch (f[0])
            {
                case "curve": return ReadCurve(f[1]);
                case "line": var lc = ReadCurve(f[1]); return new LineCurve(new Line(lc.PointAtStart, lc.PointAtEnd), lc.Knots[0], lc.Knots[1]);
                case "polyline": var pc = ReadCurve(f[1]); return new PolylineCurve(Enumerable.Range(0, pc.Points.Count).Select(i => pc.Points[i].Location), Enumerable.Range(0, pc.Knots.Count).Select(i => pc.Knots[i]));
                case "point": return new Rhino.Geometry.Point(Pt(Nums(f[1]), 0));
                case "dot": return new TextDot(Unesc(f[3]), Pt(Nums(f[1]), 0)) { FontHeight = int.Parse(f[2], Inv) };
                case "text":
                    var pl = Nums(f[1]);
                    return new TextEntity { Plane = new Plane(Pt(pl, 0), new Vector3d(pl[3], pl[4], pl[5]), new Vector3d(pl[6], pl[7], pl[8])), TextHeight = double.Parse(f[2], Inv), PlainText = Unesc(f[3]) };
                case "mesh":
                    var m = new Mesh();
                    var vs = Nums(f[1]);
                    for (int i = 0; i + 2 < vs.Length; i += 3) m.Vertices.Add(vs[i], vs[i + 1], vs[i + 2]);
                    var fs = f.Length > 2 ? Nums(f[2]) : new double[0];
                    for (int i = 0; i + 3 < fs.Length; i += 4) m.Faces.AddFace((int)fs[i], (int)fs[i + 1], (int)fs[i + 2], (int)fs[i + 3]);
                    m.Normals.ComputeNormals();
                    return m;
                case "brep":
                    var brep = new Brep();
                    for (int i = 1; i + 1 < f.Length; i++)
                    {
                        bool reversed = f[i] == "face:1";
                        var srf = ReadSurface(f[++i]);
                        var loops = new List<List<Curve>>();
                        while (i + 1 < f.Length && !f[i + 1].StartsWith("face:")) loops.Add(new List<Curve> { ReadCurve(f[++i]) });
                        brep.AddFace(srf, loops.Count == 0 ? null : loops, reversed);
                    }
                    return brep;
                default: return null;
            }
        }

        /// <summary>Reads a file written by <see cref="Write"/>; null when it is not one.</summary>
        public static File3dm Read(string path)
        {
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || lines[0] != Header) return null;
            var file = new File3dm();
            ObjectAttributes pending = null;
            foreach (var line in lines.Skip(1))
            {
                if (line.Length == 0) continue;
                var f = line.Split('\t');
                switch (f[0])
                {
                    case "units":
                        file.Settings.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), f[1]);
                        file.Settings.ModelAbsoluteTolerance = double.Parse(f[2], Inv); file.Settings.ModelAngleToleranceRadians = double.Parse(f[3], Inv);
                        break;
                    case "layer":
                        file.AllLayers.AddWithId(new Layer { Id = Guid.Parse(f[1]), ParentLayerId = Guid.Parse(f[2]), Color = Color.FromArgb(int.Parse(f[3], Inv)), IsVisible = f[4] == "1", IsLocked = f[5] == "1", Name = Unesc(f[6]) });
                        break;
                    case "current": file.CurrentLayerIndex = int.Parse(f[1], Inv); break;
                    case "string": file.Strings.SetString(Unesc(f[1]), Unesc(f[2])); break;
                    case "object":
                        pending = new ObjectAttributes { ObjectId = Guid.Parse(f[1]), LayerIndex = int.Parse(f[2], Inv), Mode = (ObjectMode)int.Parse(f[3], Inv), ColorSource = (ObjectColorSource)int.Parse(f[4], Inv), ObjectColor = Color.FromArgb(int.Parse(f[5], Inv)), WireDensity = int.Parse(f[6], Inv), Name = f[7].Length == 0 ? null : Unesc(f[7]) };
                        break;
                    case "userstring": pending?.SetUserString(Unesc(f[1]), Unesc(f[2])); break;
                    default:
                        var g = ReadGeometry(f);
                        if (g != null && pending != null) file.Objects.AddShared(g, pending);
                        pending = null;
                        break;
                }
            }
            return file;
        }
    }
}
