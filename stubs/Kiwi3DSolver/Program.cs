// Stand-in for the Kiwi3D solver (an outside finite-element program, not served here): reads the input deck that Calleria's
// ModelWriter writes and writes the result files that SurfaceFileReader reads. A plain load model, not the real analysis:
// each NURBS patch expands freely by the thermal strain ALPHA_T × (its TEMPERATURE loads) of its material, about its fixed
// control points (LOAD ... AT_CONTACT ... FIXED on an edge that is a side of the patch's domain: that row stays) or else about
// the centroid of its control points; the load is reported in the step's INCREMENTS (linear: one solve, no iterations).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

static class Program
{
    class Patch { public int Id, CtrlPts, Nu, Nv; public string[] Header; public Interval U, V; public List<(int Id, double[] P, string W)> Nodes; }
    struct Interval { public double Min, Max; }

    static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0])) { Console.Error.WriteLine("error: usage Kiwi3DSolver <input deck>"); return 2; }
        var lines = File.ReadAllLines(args[0]).Select(l => l.Trim()).ToArray();
        var patches = new List<Patch>();
        var nodes = new Dictionary<int, List<(int, double[], string)>>();   // CTRL_PTS id → its NODE lines
        var curves = new Dictionary<int, List<int>>();                      // CURVE_PTS id → its points
        var uv = new Dictionary<int, double[]>();
        var alpha = new Dictionary<int, double>(); var material = new Dictionary<int, int>(); var elset = new Dictionary<int, int>();
        var contactEdge = new Dictionary<int, int>(); var fixedEdges = new List<(int Patch, int Edge)>(); var temperature = new Dictionary<int, double>();
        string name = "CalleriaModel", folder = "."; int increments = 1, block = 0; string kind = "";
        foreach (var line in lines)
        {
            var t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0 || line.StartsWith("!")) continue;
            string value = line.Contains("=") ? line.Substring(line.IndexOf('=') + 1).Trim() : null;
            int I(int i) => int.Parse(t[i], CultureInfo.InvariantCulture);
            double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
            if (line.Contains(" : ") || t.Length == 2 && (t[0] == "CTRL_PTS" || t[0] == "CURVE_PTS") || t[0] == "UV_NODES")
            {   // a block header: "MATERIAL 1 : ISOTROPIC", "PROPERTY 2 : SOLID", "NURBS_PATCH 1 : NURBS_2D", "CTRL_PTS 1", "OUTPUT : TEXT", ...
                kind = t[0]; block = t.Length > 1 && int.TryParse(t[1], out int b) ? b : 0;
                if (kind == "NURBS_PATCH" && t[3] == "NURBS_2D") patches.Add(new Patch { Id = block, Header = new string[0] });
                if (kind == "CTRL_PTS") nodes[block] = new List<(int, double[], string)>();
                if (kind == "CURVE_PTS") curves[block] = new List<int>();
                continue;
            }
            var patch = kind == "NURBS_PATCH" && patches.Count > 0 ? patches[patches.Count - 1] : null;
            if (kind == "MATERIAL" && t[0] == "ALPHA_T") alpha[block] = D(value);
            else if (kind == "PROPERTY" && t[0] == "MATERIAL") material[block] = int.Parse(value);
            else if (kind == "PROPERTY" && t[0] == "INCREMENTS") increments = Math.Max(increments, int.Parse(value));
            else if (kind == "OUTPUT" && t[0] == "NAME") name = value;
            else if (kind == "OUTPUT" && t[0] == "FOLDER") folder = value;
            else if (patch != null && value != null)
            {
                if (t[0] == "CTRL_PTS") patch.CtrlPts = int.Parse(value);
                else if (t[0] != "TRIM_LOOPS") patch.Header = patch.Header.Concat(new[] { line }).ToArray();
                if (t[0] == "NCTRL") patch.Nu = int.Parse(value) + 1;
                if (t[0] == "MCTRL") patch.Nv = int.Parse(value) + 1;
                var knots = t[0] == "UKNOT" || t[0] == "VKNOT" ? value.Split(',').Select(D).ToArray() : null;
                if (t[0] == "UKNOT") patch.U = new Interval { Min = knots.First(), Max = knots.Last() };
                if (t[0] == "VKNOT") patch.V = new Interval { Min = knots.First(), Max = knots.Last() };
            }
            else if (kind == "CTRL_PTS" && t[0] == "NODE") nodes[block].Add((I(1), new[] { D(t[2]), D(t[3]), D(t[4]) }, t[5]));
            else if (kind == "CURVE_PTS" && t[0] == "POINT") curves[block].Add(I(1));
            else if (t[0] == "UV_NODE") uv[I(1)] = new[] { D(t[2]), D(t[3]) };
            else if (t[0] == "ELSET") elset[I(1)] = I(3);                                             // ELSET e PROPERTY p / e
            else if (t[0] == "CONTACT" && t.Length == 8) contactEdge[I(1)] = I(5);                      // CONTACT c PROPERTY s EDGE edge PATCH p
            else if (t[0] == "LOAD" && t.Contains("FIXED")) fixedEdges.Add((I(3), contactEdge[I(5)]));  // LOAD n / p AT_CONTACT c FIXED
            else if (t[0] == "TEMPERATURE") temperature[I(3)] = (temperature.TryGetValue(I(3), out double v) ? v : 0) + D(t[5]);
        }

        var moved = new Dictionary<int, (double[] P, double[] D)>();
        double largest = 0;
        foreach (var p in patches)
        {
            p.Nodes = nodes.TryGetValue(p.CtrlPts, out var n) ? n : new List<(int, double[], string)>();
            double strain = temperature.TryGetValue(p.Id, out double temp) && elset.TryGetValue(p.Id, out int prop) && material.TryGetValue(prop, out int mat) && alpha.TryGetValue(mat, out double a) ? a * temp : 0;
            // a fixed edge is one side of the patch's domain (its trim's uv points all on it): that row or column of control points
            var held = new HashSet<int>();
            foreach (var (_, edge) in fixedEdges.Where(f => f.Patch == p.Id))
            {
                var pts = curves.TryGetValue(edge, out var c) ? c.Where(uv.ContainsKey).Select(k => uv[k]).ToList() : new List<double[]>();
                bool On(int axis, double at, Interval d) => pts.Count > 0 && pts.All(q => Math.Abs(q[axis] - at) <= 1e-3 * (d.Max - d.Min));
                for (int k = 0; k < p.Nodes.Count; k++)
                {
                    int i = k % p.Nu, j = k / p.Nu;
                    if (On(0, p.U.Min, p.U) && i == 0 || On(0, p.U.Max, p.U) && i == p.Nu - 1 || On(1, p.V.Min, p.V) && j == 0 || On(1, p.V.Max, p.V) && j == p.Nv - 1) held.Add(k);
                }
            }
            var about = held.Count > 0 ? held.Select(k => p.Nodes[k].P) : p.Nodes.Select(q => q.P);
            var centre = Enumerable.Range(0, 3).Select(x => about.Average(q => q[x])).ToArray();
            for (int k = 0; k < p.Nodes.Count; k++)
            {
                var d = Enumerable.Range(0, 3).Select(x => held.Contains(k) ? 0 : strain * (p.Nodes[k].P[x] - centre[x])).ToArray();
                moved[p.Nodes[k].Id] = (p.Nodes[k].P, d);
                largest = Math.Max(largest, Math.Sqrt(d.Sum(x => x * x)));
            }
        }
        for (int s = 1; s <= increments; s++)
            Console.WriteLine($"step {s}/{increments}: load factor {(double)s / increments:0.###}, largest displacement {largest * s / increments:G6}");

        string dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), folder);
        string F(double x) => x.ToString("R", CultureInfo.InvariantCulture);
        var result = new List<string> { "# Kiwi3D stand-in: deformed control points and patches", "NODE_COORDINATES" };
        result.AddRange(moved.Select(m => $"NODE {m.Key} X {F(m.Value.P[0] + m.Value.D[0])} Y {F(m.Value.P[1] + m.Value.D[1])} Z {F(m.Value.P[2] + m.Value.D[2])}"));
        result.Add("");
        foreach (var p in patches)
        {
            result.Add($"NURBS_PATCH {p.Id} : NURBS_2D");
            result.AddRange(p.Header);
            result.Add($"CTRL_PTS = WEIGHTS {p.Id}");
            result.Add("END_PATCH");
            result.Add($"WEIGHTS {p.Id}");
            result.AddRange(p.Nodes.Select(q => $"CP {q.Id} W {q.W}"));
        }
        File.WriteAllLines(Path.Combine(dir, name + "_result.txt"), result);
        File.WriteAllLines(Path.Combine(dir, name + "_displacements.txt"), new[] { "DISPLACEMENTS NODES", "# NODE DX DY DZ" }
            .Concat(moved.Select(m => $"{m.Key} {F(m.Value.D[0])} {F(m.Value.D[1])} {F(m.Value.D[2])}")).Concat(new[] { "END_DISPLACEMENTS" }));
        File.WriteAllText(Path.Combine(dir, "status.txt"), $"FINISHED: {patches.Count} patches, {moved.Count} nodes, {increments} steps\n");
        Console.WriteLine($"FINISHED: {patches.Count} patches, {moved.Count} nodes");
        return 0;
    }
}
