/*
 * Runs an external solver on a canopy model and turns its output back into Rhino geometry. Export
 * serializes the model with ModelWriter, writes the lines to a working directory, launches the
 * solver process and, if it succeeds, reads the result files into an ImportSettings.
 * CollectSourceSurfaces fills sourceSurfaces and primarySurfaceCount, which LoadResults and
 * ApplyDisplacements read later, so it must run before results are loaded. BakeToDocument adds
 * result geometry to a document layer and stores the new object ids under a document string key,
 * so the next bake deletes them first. ProcessLogger captures solver output and forwards matching
 * lines as progress messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Rhino.Geometry;
using Canopy;
using App.Surfaces;
using App.Caching;
using System.Text;
using Rhino;
using System.Drawing; // For Color
using Rhino.DocObjects; // For ObjectAttributes and Layer
using App.Resources;

namespace Canopy
{
    /// <summary>
    /// 3Dシミュレーションを実行するサービスクラスです。
    /// モデルの準備、テキストファイルの生成、外部実行ファイルの呼び出し、結果の取得を管理します。
    /// </summary>
    public class SimulationExporter
    {
        private readonly App.Caching.CanopyModel model;
        private readonly SimulationSettings settings;
        /// <summary>
        /// Rebuilt on every Export in a fixed order: back source faces, then their mirrored copies,
        /// then canopy faces when symmetric. LoadResults hands this list to the surface reader and
        /// ApplyDisplacements duplicates it, so this order decides how result surfaces and control
        /// point indices line up.
        /// </summary>
        private List<NurbsSurface> sourceSurfaces;
        /// <summary>
        /// Number of leading entries in sourceSurfaces that came from the back source and its
        /// mirror. For example, 4 back faces, 4 mirrored faces and 3 canopy faces give 8, so
        /// LoadResults makes 8 trimmed surfaces and 3 extra surfaces.
        /// </summary>
        private int primarySurfaceCount;
        private const string ObjectsKey = "Calleria_Kiwi3DSimulationObjects";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SimulationExporter(App.Caching.CanopyModel model, SimulationSettings settings)
        {
            // Both arguments are required, and a null throws before any field is set.
            this.model = model ?? throw new ArgumentNullException(StringTable2.GetString212());
            this.settings = settings ?? throw new ArgumentNullException(StringTable2.GetString213());
        }

        /// <summary>
        /// シミュレーション全体を実行します。
        /// </summary>
        /// <param name="progress">進捗率を報告するためのプロバイダー</param>
        /// <param name="progressMessages">進捗メッセージを報告するためのプロバイダー</param>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <returns>シミュレーション結果オブジェクト</returns>
        public ImportSettings Export(IProgress<int> progress = null, IProgress<string> progressMessages = null, CancellationToken cancellationToken = default)
        {
            // The stopwatch covers the whole export, including result loading, so Elapsed is
            // written once here and again at the end.
            var stopwatch = Stopwatch.StartNew();
            string tempDir = GetWorkingDirectory();
            string exePath = FindExecutable();
            string baseFileName = settings.ModelName();
            // Result files are found later by the same base name in the same directory, so the
            // input and output names stay paired.
            string inputFilePath = Path.Combine(tempDir, baseFileName + StringTable2.GetString400());

            progressMessages?.Report(StringTable2.GetString401()); progress?.Report(5);

            var writer = new ModelWriter();
            // The model is serialized to lines in memory before any directory or file is touched.
            var fileContentLines = writer.ExportModel(model, settings);

            // This must run before LoadResults, which reads sourceSurfaces and
            // primarySurfaceCount.
            this.CollectSourceSurfaces();

            progressMessages?.Report(StringTable2.GetString402()); progress?.Report(10);
            // CreateDirectory does nothing if the directory already exists, and an input file with
            // the same name is overwritten.
            Directory.CreateDirectory(tempDir);
            File.WriteAllLines(inputFilePath, fileContentLines);

            // Cancellation is checked here once before the solver starts, and the written input
            // file stays on disk.
            cancellationToken.ThrowIfCancellationRequested();
            progressMessages?.Report(StringTable2.GetString403()); progress?.Report(15);

            string stdout = StringTable2.GetString102();
            string stderr = StringTable2.GetString102();
            bool success = false;

            try
            {
                // A cancellation reaches the caller unchanged. Any other exception becomes a
                // failed result whose error text carries the exception message, so a failed launch
                // does not throw from Export.
                success = RunSolver(exePath, inputFilePath, tempDir, out stdout, out stderr, cancellationToken, progress, progressMessages);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { stderr = StringTable2.GetString404() + ex.Message; }

            progress?.Report(85); progressMessages?.Report(StringTable2.GetString405());
            var result = new ImportSettings();
            // The result is filled even on failure, so callers can read the solver output and
            // error text.
            result.IsEnabled(success);
            result.StandardOutput(stdout);
            result.StandardError(stderr);
            result.InputFilePath(inputFilePath);
            result.Elapsed(stopwatch.Elapsed);

            if (success)
            {
                // Result files are read only when RunSolver reported success.
                this.LoadResults(tempDir, baseFileName, result);
            }

            stopwatch.Stop();
            result.Elapsed(stopwatch.Elapsed);
            progress?.Report(100);
            return result;
        }

        private void CollectSourceSurfaces()
        {
            // Both fields are reset so that a repeated Export does not append to an earlier run.
            sourceSurfaces = new List<NurbsSurface>();
            primarySurfaceCount = 0;
            
            var wing = model.BackSource;
            if (wing?.GetSurfaces() != null)
            {
                foreach (var brep in wing.GetSurfaces())
                {
                    if (brep == null) continue;
                    foreach (var face in brep.Faces)
                    {
                        // Each face contributes its underlying, untrimmed surface as NURBS. A face
                        // whose conversion returns null is skipped, which shifts the position of
                        // every later surface.
                        var surface = face.UnderlyingSurface().ToNurbsSurface();
                        if (surface != null) sourceSurfaces.Add(surface);
                    }
                }
                // add mirrored faces
                if (wing.GetMirrorOrigin() != Point3d.Unset)
                {
                    // The mirror plane passes through the mirror origin with the world X axis as
                    // its normal, so X coordinates are reflected about the origin's X.
                    var mirror = Transform.Mirror(new Plane(wing.GetMirrorOrigin(), Plane.WorldYZ.Normal));
                    foreach (var brep in wing.GetSurfaces())
                    {
                        if (brep == null) continue;
                        // The brep is duplicated so the mirror transform does not change the
                        // model's own geometry.
                        var mirrored = brep.DuplicateBrep();
                        mirrored.Transform(mirror);
                        foreach (var face in mirrored.Faces)
                        {
                            var surface = face.UnderlyingSurface().ToNurbsSurface();
                            if (surface != null) sourceSurfaces.Add(surface);
                        }
                    }
                }
                // This is set only when a back source exists; otherwise it stays 0 and every
                // result surface counts as extra.
                primarySurfaceCount = sourceSurfaces.Count;
            }

            // Canopy faces are added only when the symmetric setting is on.
            if (settings.IsSymmetric() && model.CanopyBreps != null)
            {
                foreach (var brep in model.CanopyBreps)
                {
                    if (brep == null) continue;
                    foreach (var face in brep.Faces)
                    {
                        var surface = face.UnderlyingSurface().ToNurbsSurface();
                        if (surface != null) sourceSurfaces.Add(surface);
                    }
                }
            }
        }

        private bool RunSolver(string exePath, string inputPath, string workingDir, out string standardOutput, out string standardError, CancellationToken token, IProgress<int> progress, IProgress<string> progressMessages)
        {
            var logger = new ProcessLogger() { progress = progressMessages };
            standardOutput = StringTable2.GetString102();
            standardError = StringTable2.GetString102();

            // A missing executable gives false with an error message instead of an exception.
            // FindExecutable can return a bare file name, which File.Exists resolves against the
            // current directory.
            if (!File.Exists(exePath))
            {
                standardError = StringTable2.GetString406() + exePath;
                return false;
            }

            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = StringTable2.GetString407() + inputPath.Replace('\\', '/') + StringTable2.GetString407(),
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            var process = new Process { StartInfo = psi };
            using (process)
            {
                logger.outputBuilder = new StringBuilder();
                logger.errorBuilder = new StringBuilder();

                process.OutputDataReceived += logger.OnOutputReceived;
                process.ErrorDataReceived += logger.OnErrorReceived;

                // Asynchronous reading starts right after Start, and the logger handlers append
                // each line to the builders.
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();

                // Each pass waits at most 500 ms, so cancellation is noticed within about half a
                // second. Kill errors, such as the process having just exited, are ignored before
                // the cancellation exception is thrown.
                while (!process.HasExited)
                {
                    if (token.IsCancellationRequested)
                    {
                        try { process.Kill(); } catch { }
                        token.ThrowIfCancellationRequested();
                    }
                    process.WaitForExit(500);
                }

                // The parameterless WaitForExit also waits for the redirected asynchronous streams
                // to drain, so the builders are complete before they are read.
                process.WaitForExit(); // Ensure all output is captured
                standardOutput = logger.outputBuilder.ToString();
                standardError = logger.errorBuilder.ToString();
                // A nonzero exit code still counts as success when the reader finds a cached
                // surface result for this model name in the working directory.
                return process.ExitCode == 0 || SurfaceFileReader.IsSurfaceCached(workingDir, settings.ModelName());
            }
        }

        private void LoadResults(string tempDir, string baseFileName, ImportSettings result)
        {
            // Two possible result files share the base name. The surface file takes priority, and
            // the control point file is used only when no surfaces were loaded from it.
            string deformFile = Path.Combine(tempDir, baseFileName + StringTable2.GetString377());
            string windFile = Path.Combine(tempDir, baseFileName + StringTable2.GetString408());

            if (File.Exists(deformFile))
            {
                var nurbsSurfaces = SurfaceFileReader.ReadSurfaces(deformFile, sourceSurfaces, -1);
                if (nurbsSurfaces != null && nurbsSurfaces.Count > 0)
                {
                    result.Surfaces(nurbsSurfaces);
                    result.IsVerbose(true);

                    result.RetryCount(settings.Samples());
                    // The split follows the order of sourceSurfaces: the first primarySurfaceCount
                    // results are back and mirrored faces, and the rest are canopy faces.
                    result.TrimmedSurfaces(nurbsSurfaces.Take(primarySurfaceCount).ToList());
                    result.ExtraSurfaces(nurbsSurfaces.Skip(primarySurfaceCount).ToList());

                    // Convert to meshes for visualization
                    var mp = MeshingParameters.Default;
                    // This limits mesh edges to 20 model units, which gives denser visualization
                    // meshes on large surfaces.
                    mp.MaximumEdgeLength = 20.0;

                    result.Meshes(new List<Rhino.Geometry.Mesh>());
                    foreach (var surface in result.TrimmedSurfaces())
                    {
                        // One brep can yield several meshes, and all of them are appended.
                        // Surfaces that cannot become a brep are skipped.
                        var brep = ((Surface)surface).ToBrep();
                        if (brep == null) continue;
                        var meshes = Mesh.CreateFromBrep(brep, mp);
                        if (meshes != null && meshes.Length > 0) result.Meshes().AddRange(meshes);
                    }

                    result.DerivedMeshes(new List<Rhino.Geometry.Mesh>());
                    if (result.ExtraSurfaces() != null)
                    {
                        foreach (var surface in result.ExtraSurfaces())
                        {
                            var brep = ((Surface)surface).ToBrep();
                            if (brep == null) continue;
                            var meshes = Mesh.CreateFromBrep(brep, mp);
                            if (meshes != null && meshes.Length > 0) result.DerivedMeshes().AddRange(meshes);
                        }
                    }
                }
            }

            if (File.Exists(windFile))
            {
                var deformationMap = SurfaceFileReader.ReadControlPoints(windFile, -1);
                // Displaced surfaces are used only when the surface file gave nothing. In that
                // case TrimmedSurfaces, ExtraSurfaces and the mesh lists stay unset.
                if (deformationMap.Count > 0 && result.Surfaces() == null)
                {
                    result.Surfaces(this.ApplyDisplacements(deformationMap));
                    result.IsVerbose(true);
                }
            }
        }

        /// <summary>
        /// Control point indices start at 1 and run across all surfaces, with v as the outer loop
        /// and u as the inner loop. For two surfaces of 3 by 2 points, (i=2, j=0) on the first is
        /// index 3, (i=0, j=1) is index 4, and the second surface starts at 7. An index without an
        /// entry leaves that point unchanged. Displacements are added to the location, and the
        /// weight is kept.
        /// </summary>
        private List<NurbsSurface> ApplyDisplacements(Dictionary<int, Point3d> results)
        {
            if (sourceSurfaces == null) return null;
            var list = new List<NurbsSurface>();
            int index = 1;
            foreach (var surface in sourceSurfaces)
            {
                var duplicate = surface.Duplicate() as NurbsSurface;
                int countU = duplicate.Points.CountU, countV = duplicate.Points.CountV;
                for (int j = 0; j < countV; j++)
                {
                    for (int i = 0; i < countU; i++)
                    {
                        if (results.TryGetValue(index, out var p))
                        {
                            var cp = duplicate.Points.GetControlPoint(i, j);
                            duplicate.Points.SetControlPoint(i, j, new ControlPoint(cp.Location.X + p.X, cp.Location.Y + p.Y, cp.Location.Z + p.Z, cp.Weight));
                        }
                        index++;
                    }
                }
                list.Add(duplicate);
            }
            return list;
        }

        private string GetWorkingDirectory()
        {
            // A configured directory is used as given. Otherwise the path is the system temp path
            // plus a fixed folder plus the model name, so each model name gets its own folder.
            if (!string.IsNullOrEmpty(settings.WorkingDirectory())) return settings.WorkingDirectory();
            return Path.Combine(Path.GetTempPath(), StringTable2.GetString409(), settings.ModelName());
        }

        private string FindExecutable()
        {
            // The search order is: the configured path if that file exists, then the assembly
            // directory, then a subfolder of it, then a fixed path under My Documents. If none
            // exists, the bare file name is returned.
            if (!string.IsNullOrEmpty(settings.ExecutablePath()) && File.Exists(settings.ExecutablePath())) return settings.ExecutablePath();
            string directory = Path.GetDirectoryName(typeof(SimulationExporter).Assembly.Location);
            if (directory != null)
            {
                string candidate = Path.Combine(directory, StringTable2.GetString410());
                if (File.Exists(candidate)) return candidate;
                candidate = Path.Combine(directory, StringTable2.GetString411(), StringTable2.GetString410());
                if (File.Exists(candidate)) return candidate;
            }
            string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable2.GetString412(), StringTable2.GetString413(), StringTable2.GetString204(), StringTable2.GetString411(), StringTable2.GetString410());
            if (File.Exists(defaultPath)) return defaultPath;
            return StringTable2.GetString410();
        }

        /// <summary>
        /// シミュレーション結果をRhinoDocへ可視化します
        /// 既存の可視化は削除してから配置します
        /// </summary>
        public void BakeToDocument(ImportSettings result, RhinoDoc doc)
        {
            // A null document or result returns without removing or adding anything.
            if (doc == null || result == null) return;

            // Remove previous visualization objects
            RemovePreviousObjects(doc);

            // Prepare layer and attributes
            int layerIndex = GetOrCreateLayer(doc, settings.LayerFullPath());
            // The ids of every added object are collected and joined into a document string, which
            // RemovePreviousObjects reads on the next bake.
            var ids = new List<Guid>();
            // One attributes object is reused, and its color is changed before each group so that
            // each group gets its own color.
            var attributes = new ObjectAttributes { LayerIndex = layerIndex, ColorSource = ObjectColorSource.ColorFromObject };

            // Nurbs surfaces (deformation result)
            if (result.TrimmedSurfaces() != null)
            {
                attributes.ObjectColor = Color.FromArgb(100, 200, 100);
                foreach (var surface in result.TrimmedSurfaces())
                {
                    var brep = ((Surface)surface)?.ToBrep();
                    if (brep != null) ids.Add(doc.Objects.AddBrep(brep, attributes));
                }
            }

            // Meshes for visualization
            if (result.Meshes() != null)
            {
                attributes.ObjectColor = Color.Orange;
                foreach (var m in result.Meshes()) ids.Add(doc.Objects.AddMesh(m, attributes));
            }

            // Extra surfaces if present
            if (result.ExtraSurfaces() != null)
            {
                attributes.ObjectColor = Color.LightBlue;
                foreach (var ns in result.ExtraSurfaces())
                {
                    var brep = ((Surface)ns)?.ToBrep();
                    if (brep != null) ids.Add(doc.Objects.AddBrep(brep, attributes));
                }
            }

            // persist ids in document strings
            doc.Strings.SetString(StringTable2.GetString414(), string.Join(StringTable2.GetString219(), ids));

            doc.Views.Redraw();
        }

        /// <summary>
        /// Each stored entry that parses as a Guid is deleted, and entries that do not parse are
        /// ignored. The key is then removed, so a second call finds nothing to remove.
        /// </summary>
        private static void RemovePreviousObjects(RhinoDoc doc)
        {
            string stored = doc.Strings.GetValue(StringTable2.GetString414());
            if (string.IsNullOrEmpty(stored)) return;
            foreach (var id in stored.Split(';'))
            {
                if (Guid.TryParse(id, out var g)) doc.Objects.Delete(g, true);
            }
            doc.Strings.Delete(StringTable2.GetString414());
        }

        /// <summary>
        /// The layer is looked up by full path. If none is found, a new layer is added with the
        /// path string as its name, and its new index is returned.
        /// </summary>
        private static int GetOrCreateLayer(RhinoDoc doc, string path)
        {
            int index = doc.Layers.FindByFullPath(path, -1);
            if (index < 0)
            {
                var layer = new Layer { Name = path };
                index = doc.Layers.Add(layer);
            }
            return index;
        }

        /// <summary>
        /// The builders must be assigned before the process starts, because the handlers append to
        /// them without a null check. RunSolver does this before Start.
        /// </summary>
        private sealed class ProcessLogger
        {
            public IProgress<string> progress;
            public StringBuilder outputBuilder;
            public StringBuilder errorBuilder;

            internal void OnOutputReceived(object sender, DataReceivedEventArgs e)
            {
                // A null Data marks the end of the stream. Every other line is stored, and lines
                // containing either marker are also reported with a prefix.
                if (e.Data != null)
                {
                    outputBuilder.AppendLine(e.Data);
                    if (e.Data.Contains(StringTable2.GetString639(), StringComparison.OrdinalIgnoreCase) || e.Data.Contains(StringTable2.GetString640(), StringComparison.OrdinalIgnoreCase))
                    { progress?.Report(StringTable2.GetString641() + e.Data.Trim()); }
                }
            }

            internal void OnErrorReceived(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    errorBuilder.AppendLine(e.Data);
                    // The error stream reports lines matching any of five markers, the two output
                    // markers and three more.
                    if (e.Data.Contains(StringTable2.GetString639(), StringComparison.OrdinalIgnoreCase) || e.Data.Contains(StringTable2.GetString640(), StringComparison.OrdinalIgnoreCase) || e.Data.Contains(StringTable2.GetString642(), StringComparison.OrdinalIgnoreCase) || e.Data.Contains(StringTable2.GetString643(), StringComparison.OrdinalIgnoreCase) || e.Data.Contains(StringTable2.GetString644(), StringComparison.OrdinalIgnoreCase))
                    { progress?.Report(StringTable2.GetString641() + e.Data.Trim()); }
                }
            }
        }
    }
}
