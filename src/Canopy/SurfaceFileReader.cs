/*
 * Turns a line-based geometry text file into RhinoCommon NURBS surfaces. ReadSurfaces reads the
 * file once and builds a table of numbered points from a marked block. It then collects surface
 * records and numbered weight lists, links each record to its list by id, and builds one surface
 * per record from the list's point ids. ReadControlPoints reads a differently marked block
 * separately. IsSurfaceCached only checks files on disk.
 */
using System.Linq;
using App.Resources;

namespace Canopy
{
    class SurfaceFileReader
    {
        //NURBS surface processing functions.
        public static System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> ReadSurfaces(string path, System.Collections.Generic.List<Rhino.Geometry.NurbsSurface> target, int index = -1)
        {
            // A missing file, or a file with no point that parses, returns null, whereas
            // ReadControlPoints returns an empty dictionary in the same cases.
            if (!System.IO.File.Exists(path)) { return null; }
            var lines = System.IO.File.ReadAllLines(path);
            var points = ParsePoints(lines);
            if (points.Count == 0) { return null; }
            var records = ParseSurfaceRecords(lines);
            var surfaces = new System.Collections.Generic.List<Rhino.Geometry.NurbsSurface>();
            // Surfaces are added in record order; when Create rejects a record's degrees or
            // counts, BuildSurface returns null and that null becomes a list entry.
            foreach (var record in records)
            {
                var surface = BuildSurface(record, points);
                surfaces.Add(surface);
            }
            return surfaces;
        }

        public static System.Collections.Generic.Dictionary<int, Rhino.Geometry.Point3d> ReadControlPoints(string path, int index = -1)
        {
            var result = new System.Collections.Generic.Dictionary<int, Rhino.Geometry.Point3d>();
            if (!System.IO.File.Exists(path)) { return result; }
            var lines = System.IO.File.ReadAllLines(path);
            bool inBlock = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                // The start test runs before the end test, so a line that matches both keeps the
                // block open; lines equal to the ignore string never change the flag.
                if (line.StartsWith(StringTable2.GetString373(), System.StringComparison.OrdinalIgnoreCase) && line.Contains(StringTable2.GetString374(), System.StringComparison.OrdinalIgnoreCase))
                { inBlock = true; }
                else if (line.StartsWith(StringTable2.GetString375(), System.StringComparison.OrdinalIgnoreCase) & inBlock) { inBlock = false; }
                else if (line != StringTable2.GetString376())
                {
                    if (inBlock)
                    {
                        // A point line holds id, x, y and z as its first four tokens; shorter or
                        // unparseable lines are skipped, and a repeated id overwrites the earlier
                        // point.
                        var parts = line.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4 &&
                            int.TryParse(parts[0], out int id) &&
                            double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double px) &&
                            double.TryParse(parts[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double py) &&
                            double.TryParse(parts[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pz))
                        {
                            result[id] = new Rhino.Geometry.Point3d(px, py, pz);
                        }
                    }
                }
            }
            return result;
        }

        public static bool IsSurfaceCached(string folder, string name)
        {
            // The cache file counts only when it is larger than 100 bytes; a smaller or missing
            // file falls through to the folder's status file.
            string cachePath = System.IO.Path.Combine(folder, name + StringTable2.GetString377());
            if (System.IO.File.Exists(cachePath) && new System.IO.FileInfo(cachePath).Length > 100) return true;
            string statusPath = System.IO.Path.Combine(folder, StringTable2.GetString378());
            // The status file is shared by the whole folder and is not checked against name, so
            // one marker in it makes this return true for every name.
            if (System.IO.File.Exists(statusPath)) { string content = System.IO.File.ReadAllText(statusPath); bool found = content.Contains(StringTable2.GetString379(), System.StringComparison.OrdinalIgnoreCase); return found; }
            return false;
        }

        private static System.Collections.Generic.Dictionary<int, Rhino.Geometry.Point3d> ParsePoints(string[] lines)
        {
            var points = new System.Collections.Generic.Dictionary<int, Rhino.Geometry.Point3d>();
            bool started = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line == StringTable2.GetString380())
                { started = true; }
                else
                {
                    // After the start line, unprefixed lines are skipped until the first point is
                    // stored; from then on, the first unprefixed line ends the block.
                    if (started && !line.StartsWith(StringTable2.GetString381()) && points.Count > 0) break;
                    if (started && line.StartsWith(StringTable2.GetString381()))
                    {
                        var parts = line.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                        // Tokens sit at odd positions, so eight tokens are needed: the id is the
                        // second token and x, y and z are the fourth, sixth and eighth.
                        if (parts.Length >= 8 &&
                            int.TryParse(parts[1], out int id) &&
                            double.TryParse(parts[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double px) &&
                            double.TryParse(parts[5], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double py) &&
                            double.TryParse(parts[7], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pz))
                        {
                            points[id] = new Rhino.Geometry.Point3d(px, py, pz);
                        }
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Works line by line as a state machine with an open record and an open weight list,
        /// tracked independently; lists are attached only after all lines are read, so a list may
        /// come before or after the record that names it.
        /// </summary>
        private static System.Collections.Generic.List<SurfaceFileReader.SurfaceRecord> ParseSurfaceRecords(string[] lines)
        {
            var records = new System.Collections.Generic.List<SurfaceFileReader.SurfaceRecord>();
            var weightLists = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(int, double)>>();
            SurfaceFileReader.SurfaceRecord current = null;
            System.Collections.Generic.List<(int, double)> currentWeights = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith(StringTable2.GetString382())) continue;
                if (line.StartsWith(StringTable2.GetString383()) && line.Contains(StringTable2.GetString384()))
                {
                    current = new SurfaceFileReader.SurfaceRecord();
                    var headerParts = line.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (headerParts.Length >= 2) int.TryParse(headerParts[1], out current.Id);
                    records.Add(current);
                }
                else if (line.StartsWith(StringTable2.GetString385()))
                {
                    var listParts = line.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (listParts.Length >= 2 && int.TryParse(listParts[1], out int listId))
                    {
                        currentWeights = new System.Collections.Generic.List<(int, double)>();
                        weightLists[listId] = currentWeights;
                    }
                }
                else if (currentWeights != null && line.StartsWith(StringTable2.GetString386()))
                {
                    var entryParts = line.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // Each entry supplies a point id from its second token and a weight from its
                    // fourth, and the order of the entries becomes the control-point order in
                    // BuildSurface.
                    if (entryParts.Length >= 4 && int.TryParse(entryParts[1], out int pointId) && double.TryParse(entryParts[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double weight))
                    { currentWeights.Add((pointId, weight)); }
                }
                else
                {
                    if (current != null)
                    {
                        if (line.StartsWith(StringTable2.GetString387()))
                        {
                            string ps = GetValueAfterEquals(line);
                            // The stored count is the parsed value plus one, so a value of 3 gives
                            // 4 control points in that direction; an unparseable value leaves the
                            // count unchanged.
                            if (int.TryParse(ps, out int sp)) current.ControlPointCountU = sp + 1;
                        }
                        else if (line.StartsWith(StringTable2.GetString388()))
                        {
                            string gs = GetValueAfterEquals(line);
                            if (int.TryParse(gs, out int lr)) current.ControlPointCountV = lr + 1;
                        }
                        else if (line.StartsWith(StringTable2.GetString389())) { string fs = GetValueAfterEquals(line); int.TryParse(fs, out current.DegreeU); }
                        else if (line.StartsWith(StringTable2.GetString390())) { string es = GetValueAfterEquals(line); int.TryParse(es, out current.DegreeV); }
                        else if (line.StartsWith(StringTable2.GetString391())) current.KnotsU = ParseDoubleList(line);
                        else if (line.StartsWith(StringTable2.GetString392())) current.KnotsV = ParseDoubleList(line);
                        else if (line.StartsWith(StringTable2.GetString393()) && line.Contains(StringTable2.GetString385()))
                        {
                            string[] ws = line.Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                            // The list id is this line's fourth token; without such a line,
                            // WeightListId stays 0 and the record picks up list 0 if one exists.
                            if (ws.Length >= 4 && int.TryParse(ws[3], out int add))
                            {
                                current.WeightListId = add;
                            }
                        }
                        else if ((line.StartsWith(StringTable2.GetString394()) || line.StartsWith(StringTable2.GetString383())) && !line.Contains(StringTable2.GetString384()))
                            current = null;
                    }
                    // The open list closes at the first line that is neither an entry nor a list
                    // header, once it holds an entry, so one keyword line can both update the
                    // record and close the list.
                    if (currentWeights != null && !line.StartsWith(StringTable2.GetString386()) && !line.StartsWith(StringTable2.GetString385()) && currentWeights.Count > 0)
                        currentWeights = null;
                }
            }
            foreach (var _co in records)
            { if (weightLists.TryGetValue(_co.WeightListId, out var fob)) _co.Weights = fob; }
            return records;
        }

        private static Rhino.Geometry.NurbsSurface BuildSurface(SurfaceFileReader.SurfaceRecord record, System.Collections.Generic.Dictionary<int, Rhino.Geometry.Point3d> points)
        {
            int countU = record.ControlPointCountU;
            int countV = record.ControlPointCountV;
            // Orders are degrees plus one, with dimension 3 and rational set; Create returns null
            // for combinations it rejects.
            var srf = Rhino.Geometry.NurbsSurface.Create(3, true, record.DegreeU + 1, record.DegreeV + 1, countU, countV);
            if (srf == null) return null;
            // RhinoCommon knot vectors omit the two end knots that a full vector has, so the
            // parsed list drops its first and last values and shifts down: degree 3 with 4 points
            // gives 8 parsed knots, and indexes 1 to 6 fill Rhino's 6 slots.
            for (int _kui = 1; _kui < record.KnotsU.Count - 1 && _kui - 1 < srf.KnotsU.Count; _kui++)
            { srf.KnotsU[_kui - 1] = record.KnotsU[_kui]; }
            for (int _kvi = 1; _kvi < record.KnotsV.Count - 1 && _kvi - 1 < srf.KnotsV.Count; _kvi++)
            { srf.KnotsV[_kvi - 1] = record.KnotsV[_kvi]; }
            int _cpi = 0;
            // Weight entries are used in order with u varying fastest, so for 2 by 3 points they
            // fill (0,0), (1,0), (0,1), (1,1) and so on.
            for (int v = 0; v < countV; v++)
            {
                for (int u = 0; u < countU; u++)
                {
                    if (_cpi < record.Weights.Count)
                    {
                        var _src = record.Weights[_cpi];
                        int pid = _src.Item1;
                        double dw = _src.Item2;
                        if (points.TryGetValue(pid, out var _cp3))
                        { srf.Points.SetControlPoint(u, v, new Rhino.Geometry.ControlPoint(_cp3.X, _cp3.Y, _cp3.Z, dw)); }
                    }
                    // The counter advances even when the point id is not found, which keeps later
                    // entries in their slots; such slots, and any past the end of the entries,
                    // keep Create's points.
                    _cpi++;
                }
            }
            return srf;
        }

        private static string GetValueAfterEquals(string line)
        {
            int index = line.IndexOf('=');
            if (index < 0) return StringTable2.GetString102();
            return line.Substring(index + 1).Trim();
        }

        private static System.Collections.Generic.List<double> ParseDoubleList(string line)
        {
            int index = line.IndexOf('=');
            if (index < 0) return new System.Collections.Generic.List<double>();
            // The text after the first equals sign is split on commas, trimmed and stripped of
            // empty pieces, and pieces that fail to parse become 0, so "= 0, 0, x, 1," gives 0, 0,
            // 0, 1.
            return line.Substring(index + 1).Split(',').Select(r => r.Trim()).Where(r => !string.IsNullOrEmpty(r)).Select(r => { double.TryParse(r, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double value); return value; }).ToList();
        }

        /// <summary>
        /// The knot and weight lists start empty, never null, so BuildSurface can read them even
        /// when a record lacks those lines.
        /// </summary>
        class SurfaceRecord
        {
            public int Id;
            public int ControlPointCountU, ControlPointCountV;
            public int DegreeU, DegreeV;
            public System.Collections.Generic.List<double> KnotsU = new System.Collections.Generic.List<double>();
            public System.Collections.Generic.List<double> KnotsV = new System.Collections.Generic.List<double>();
            public int WeightListId;
            public System.Collections.Generic.List<(int PointID, double Weight)> Weights = new System.Collections.Generic.List<(int PointID, double Weight)>();
        }
    }
}
