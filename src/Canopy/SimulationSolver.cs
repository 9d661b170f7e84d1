/*
 * Runs a physics relaxation of the canopy model and places the results in a Rhino document. Solve
 * has a builder turn the model and tuning parameters into goals and particles, then steps the
 * solver until it settles or hits the iteration cap. Along the way it sends progress, status text
 * and interim SolveReports, and at the end it returns a report holding the solved meshes.
 * BakeResult then replaces the objects from its previous bake with new meshes and curves on one
 * layer. It records the new object ids in the document's string table so that the next bake can
 * delete them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using App.Caching;
using App.Resources;
using App.Surfaces;
using KangarooSolver;
using Rhino;
using Rhino.DocObjects;

namespace Canopy;

public class SimulationSolver
{
    private readonly App.Caching.CanopyModel canopyModel;
    private readonly TuningParameters parameters;
    private const string SimulationObjectsKey = "Calleria_SimulationObjects";

    public SimulationSolver(App.Caching.CanopyModel model, TuningParameters tuningParameters)
    {
        canopyModel = model ?? throw new ArgumentNullException(StringTable2.GetString212());
        parameters = tuningParameters ?? throw new ArgumentNullException(StringTable2.GetString213());
    }

    /// <summary>
    /// プロシージャルモデル計算を実行
    /// </summary>
    public SolveReport Solve(IProgress<int> progress = null, IProgress<SolveReport> partialResult = null, CancellationToken cancellationToken = default, IProgress<string> status = null)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();

        // 初期化状況を通知
        status?.Report(StringTable2.GetString214());

        BrepMeshBuilder builder = new BrepMeshBuilder();
        builder.BuildGoals(canopyModel, parameters, status);

        status?.Report($"{StringTable2.GetString215()}{builder.GetGoals().Count}{StringTable2.GetString216()}");

        // Kangarooソルバー初期化
        PhysicalSystem system = new PhysicalSystem();
        // Particle indices are assigned after the goals are built, because the goals must exist
        // before they can be bound to the system's particles.
        builder.AssignParticleIndices(system, parameters.LearningRate());

        // ソルバー開始
        status?.Report(StringTable2.GetString217());

        int iteration = 0;
        // This value is the number of steps between reports, so it must be positive for the modulo
        // test below.
        int reportInterval = parameters.DecimalPlaces();
        double tolerance = parameters.Tolerance();

        // A do-while loop always runs at least one step, even when the model already meets the
        // tolerance. Only the first step passes true.
        do
        {
            system.Step(builder.GetGoals(), iteration == 0, tolerance);
            iteration++;

            // 指定間隔で中間結果を報告
            if (iteration % reportInterval == 0)
            {
                // Cancellation is checked only at report intervals, so a stop request can take up
                // to one interval of steps to take effect.
                cancellationToken.ThrowIfCancellationRequested();

                // UI進捗報告
                progress?.Report(Math.Min(iteration * 100 / parameters.MaxIterations(), 99));

                // リアルタイム結果報告
                partialResult?.Report(CreateIntermediateReport(system, builder, stopwatch, iteration));
            }
        }
        while (system.GetvSum() > tolerance && iteration < parameters.MaxIterations());

        stopwatch.Stop();

        // 最終進捗報告
        progress?.Report(100);

        SolveReport report = new SolveReport();
        // Convergence is judged with the same test that ends the loop. A run stopped by the cap
        // therefore reports false.
        report.SetConverged(system.GetvSum() <= tolerance);
        report.SetIterationCount(iteration);
        report.SetMaxResidual(system.GetvSum());
        report.SetElapsed(stopwatch.Elapsed);
        report.SetPoints(new List<Rhino.Geometry.Point3d>());
        report.SetPath((Rhino.Geometry.Curve)null);
        report.SetMeshes(builder.GetMeshes(system));
        report.SetExtraMeshes(builder.GetSecondaryMeshes(system));

        return report;
    }

    /// <summary>
    /// This builds the same report as the final one, except that it is always marked not converged.
    /// It reads the meshes from the live system in the middle of the run.
    /// </summary>
    private SolveReport CreateIntermediateReport(PhysicalSystem system, BrepMeshBuilder builder, Stopwatch stopwatch, int iteration)
    {
        SolveReport report = new SolveReport();
        report.SetConverged(false);
        report.SetIterationCount(iteration);
        report.SetMaxResidual(system.GetvSum());
        report.SetElapsed(stopwatch.Elapsed);
        report.SetPoints(new List<Rhino.Geometry.Point3d>());
        report.SetPath((Rhino.Geometry.Curve)null);
        report.SetMeshes(builder.GetMeshes(system));
        report.SetExtraMeshes(builder.GetSecondaryMeshes(system));
        return report;
    }

    /// <summary>
    /// シミュレーション結果表示
    /// </summary>
    public void BakeResult(SolveReport report, RhinoDoc doc)
    {
        if (doc == null || report == null) return;

        // 既存オブジェクトクリア
        DeletePreviousObjects(doc);
        int layerIndex = GetOrCreateLayer(doc, parameters.Source());
        List<Guid> objectIds = new List<Guid>();

        // One attributes object is reused for every group. Only its ObjectColor changes, and each
        // change must come before that group's Add calls.
        ObjectAttributes attributes = new ObjectAttributes
        {
            LayerIndex = layerIndex,
            ColorSource = ObjectColorSource.ColorFromObject
        };

        // フェイスメッシュ結果表示
        if (report.GetMeshes() != null)
        {
            attributes.ObjectColor = System.Drawing.Color.Orange;
            foreach (Rhino.Geometry.Mesh mesh in report.GetMeshes())
            {
                objectIds.Add(doc.Objects.AddMesh(mesh, attributes));
            }
        }

        // パネル境界線表示
        WingBuilder wing = canopyModel.BackSource;

        if (wing != null)
        {
            // The mirror plane passes through the wing's mirror origin, and its normal is the
            // normal of the world YZ plane. Each curve is therefore reflected across X.
            var mirror = Rhino.Geometry.Transform.Mirror(
                new Rhino.Geometry.Plane(wing.GetMirrorOrigin(), Rhino.Geometry.Plane.WorldYZ.Normal));

            // パネル2D境界線
            attributes.ObjectColor = System.Drawing.Color.Yellow;
            foreach (CircleCurveDriver rib in wing.Ribs)
            {
                if (rib.Path != null)
                {
                    objectIds.Add(doc.Objects.AddCurve(rib.Path, attributes));

                    // Each curve is duplicated before the transform so that the wing's own
                    // geometry stays unchanged. The original and its mirror are both added.
                    var mirrored = rib.Path.DuplicateCurve();
                    mirrored.Transform(mirror);
                    objectIds.Add(doc.Objects.AddCurve(mirrored, attributes));
                }
            }

            // パネル3D境界線
            attributes.ObjectColor = System.Drawing.Color.Magenta;
            // A null curve collection is treated as empty, so no 3D boundaries are drawn.
            foreach (var curve in wing.GetInnerCurves() ?? System.Linq.Enumerable.Empty<Rhino.Geometry.Curve>())
            {
                if (curve != null)
                {
                    objectIds.Add(doc.Objects.AddCurve(curve, attributes));

                    var mirroredCurve = curve.DuplicateCurve();
                    mirroredCurve.Transform(mirror);
                    objectIds.Add(doc.Objects.AddCurve(mirroredCurve, attributes));
                }
            }
        }

        // パス曲線表示
        if (report.GetPath() != null)
        {
            attributes.ObjectColor = System.Drawing.Color.Cyan;
            objectIds.Add(doc.Objects.AddCurve(report.GetPath(), attributes));
        }

        // per mesh feedback
        if (report.GetExtraMeshes() != null)
        {
            attributes.ObjectColor = System.Drawing.Color.LightBlue;
            foreach (Rhino.Geometry.Mesh extraMesh in report.GetExtraMeshes())
                objectIds.Add(doc.Objects.AddMesh(extraMesh, attributes));
        }

        // 結果オブジェクトID保存
        doc.Strings.SetString(StringTable2.GetString218(), string.Join(StringTable2.GetString219(), objectIds));

        doc.Views.Redraw();
    }

    /// <summary>
    /// シミュレーションオブジェクト削除
    /// </summary>
    private static void DeletePreviousObjects(RhinoDoc doc)
    {
        string stored = doc.Strings.GetValue(StringTable2.GetString218());
        if (string.IsNullOrEmpty(stored)) return;

        string[] parts = stored.Split(';');
        // Any part that does not parse as a Guid is skipped rather than stopping the cleanup.
        foreach (string part in parts)
        {
            if (Guid.TryParse(part, out Guid id))
            {
                doc.Objects.Delete(id, true);
            }
        }

        // The stored key is removed after deletion, so a later call with no new bake finds nothing
        // to delete.
        doc.Strings.Delete(StringTable2.GetString218());
    }

    private static int GetOrCreateLayer(RhinoDoc doc, string layerName)
    {
        // The -1 argument means the lookup is not tied to a parent layer. When no layer is found,
        // a new one is created whose name is the whole given string.
        int index = doc.Layers.FindByFullPath(layerName, -1);
        if (index < 0)
        {
            Layer newLayer = new Layer { Name = layerName };
            Layer layer = newLayer;
            index = doc.Layers.Add(layer);
        }

        return index;
    }
}
