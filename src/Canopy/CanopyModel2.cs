/*
 * Builds a canopy model in the active Rhino document from a ChannelData parameter set and the
 * leading, reference and profile curves, and fills an App.Caching.CanopyModel (Result) for
 * preview, layout and unrolling. Generate is the main path: it draws or clears a 2D sketch,
 * creates the layer tree, builds a front and a mid WingBuilder, and optionally builds sweeps when
 * the parameters are locked. It then derives tips, supports, tubes and a profile curve, builds one
 * or two middle struts and runs the layout and the plots. Export, ApplyPartialUpdate,
 * ApplySpacingDefaults, PositionScene and ClearResults all read Result, so they belong after
 * Generate. ComputeLayoutParameters works separately, measuring the leading and reference curves
 * into six stored values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using App.Caching;
using App.Resources;
using App.Surfaces;
using nativeUnrolligClassses;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Calleria.UI.Stores;
using Calleria.UI.ViewModels;

namespace Canopy
{
#pragma warning disable

    /// <summary>
    /// Holds the input curves, display flags and one parameter set, and writes every generated
    /// piece into Result. Inherited CurveHelper members such as SignedAngleBetweenXY,
    /// IntersectCurveWithRay and AddBrepsToLayer do the geometric helper work.
    /// </summary>
    public  class CanopyModel2 : CurveHelper
    {
        /// <summary>
        /// LeadingCurve, ReferenceCurve and ProfileCurve must be assigned before Generate. Generate
        /// returns early with an error text when ProfileCurve is null, and ComputeLayoutParameters
        /// dereferences the other two without checks.
        /// </summary>
        public Curve LeadingCurve;
        public Guid LeadingCurveId;
        public Curve ReferenceCurve;

        public Guid ReferenceCurveId;
        public Curve ProfileCurve;
        public Guid ProfileCurveId;
        /// <summary>
        /// Source rib geometry for both middle struts, for FindIntersectionPoint and for
        /// BuildLayout's closed flag and reference point; it must be non-null before Generate
        /// reaches those steps.
        /// </summary>
        public CurvePageCache BaseGeometry;
        /// <summary>
        /// Optional path handed to each SectionModel; the tensioned strut gets a copy shifted 1000
        /// units along +Y.
        /// </summary>
        private Curve trajectory;
        public PreviewConduit Context;
        /// <summary>
        /// The initializer value is replaced by both constructors, so the instance in use is always
        /// the caller's.
        /// </summary>
        ChannelData parameters = new ChannelData();
        private Point3d startPoint;
        private Point3d endPoint;
        /// <summary>
        /// Output container filled step by step by Generate; later steps read earlier slots, for
        /// example BuildLayout reads Tips, Supports and ProfileCurve.
        /// </summary>
        public App.Caching.CanopyModel Result;
        /// <summary>
        /// The four public draw flags start true in both constructors, while DrawMiddleStrut and
        /// the three private tensioned/flairing flags stay false until ApplyPreview copies them
        /// from a PreviewPreferences.
        /// </summary>
        public bool DrawCanopy;
        public bool DrawLeadingTube;
        public bool DrawProfiles;
        public bool DrawPoints;
        public bool DrawMiddleStrut;
        private bool drawTensionedTube;
        private bool drawTensionedStrut;
        private bool drawLeFlairing;
        ChartBuilder chart = new ChartBuilder();
        SectionPlot sectionPlot = new SectionPlot();
        public Curve GetTrajectory()
        {
            return trajectory;
        }
        public void SetTrajectory(Curve e)
        {
            trajectory = e;
        }
        public bool GetTensionedTube()
        {
            return drawTensionedTube;
        }
        private void SetTensionedTube(bool e)
        {
            drawTensionedTube = e;
        }
        public bool GetTensionedStrut()
        {
            return drawTensionedStrut;
        }
        private void SetTensionedStrut(bool e)
        {
            drawTensionedStrut = e;
        }
        public bool GetLeFlairing()
        {
            return drawLeFlairing;
        }
        private void SetLeFlairing(bool e)
        {
            drawLeFlairing = e;
        }
        public const bool LegacyLayoutEnabled = false;

        /// <summary>
        /// Keeps the conduit in Context and passes it to the Result constructor; the other
        /// constructor leaves Context null.
        /// </summary>
        public CanopyModel2(in ChannelData inputParameters, PreviewConduit previewConduit)
        {
            Context = previewConduit;
            parameters = inputParameters;
            Result = new App.Caching.CanopyModel(previewConduit);
            DrawCanopy = true;
            DrawLeadingTube = true;
            DrawProfiles = true;
            DrawPoints = true;
        }
        public CanopyModel2(in ChannelData inputParameters)
        {
            parameters = inputParameters;
            Result = new App.Caching.CanopyModel();
            DrawCanopy = true;
            DrawLeadingTube = true;
            DrawProfiles = true;
            DrawPoints = true;
        }

        /// <summary>
        /// Copies all eight display toggles in one go. The three private flags can only change
        /// here, through their setters.
        /// </summary>
        public void ApplyPreview(PreviewPreferences view)
        {
            DrawCanopy = view.DrawCanopy;
            DrawLeadingTube = view.DrawLeadingTube;
            DrawProfiles = view.DrawProfiles;
            DrawPoints = view.DrawPoints;
            SetTensionedTube(view.DrawTensionedTube);
            DrawMiddleStrut = view.DrawMiddleStrout;
            SetTensionedStrut(view.DrawTensionedMiddleStrut);
            SetLeFlairing(view.DrawLEFlairingVis);
        }
        /// <summary>
        /// Always adds a new red layer under pParentLayer without checking for an existing one. It
        /// returns the layer read back from the table at the index Add gave.
        /// </summary>
        public Layer CreateLayer(Layer pParentLayer, string name)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            Layer layer = new Layer();
            layer.ParentLayerId = pParentLayer.Id;
            layer.Name = name;
            layer.Color = Color.Red;
            int nLayer = doc.Layers.Add(layer);
            layer = doc.Layers[nLayer];
            return layer;
        }
        /// <summary>
        /// Creates the layer tree if missing. Under the root are four groups: the first has six
        /// children, the second five, the third six (one forced to orange), and the fourth two.
        /// Parents are created first because each child needs its parent's Id.
        /// </summary>
        private void EnsureLayers()
        {
            Layer layer = GetOrCreateRootLayer(StringTable2.GetString204());
            Layer pLayerWing = GetOrCreateLayer(layer, StringTable2.GetString466());
            Layer pLayerSail = GetOrCreateLayer(layer, StringTable2.GetString467());
            GetOrCreateLayer(pLayerWing, StringTable2.GetString221());
            GetOrCreateLayer(pLayerWing, StringTable2.GetString22());
            GetOrCreateLayer(pLayerWing, StringTable2.GetString468());
            GetOrCreateLayer(pLayerWing, StringTable2.GetString469());
            GetOrCreateLayer(pLayerWing, StringTable2.GetString470());
            GetOrCreateLayer(pLayerWing, StringTable2.GetString471());
            GetOrCreateLayer(pLayerSail, StringTable2.GetString472());
            GetOrCreateLayer(pLayerSail, StringTable2.GetString473());
            GetOrCreateLayer(pLayerSail, StringTable2.GetString474());
            GetOrCreateLayer(pLayerSail, StringTable2.GetString475());
            GetOrCreateLayer(pLayerSail, StringTable2.GetString476());
            // Passing null explicitly behaves like omitting the color: a new layer gets red, and
            // an existing one keeps its color.
            Layer layer6 = GetOrCreateLayer(layer, StringTable2.GetString477(), null);
            GetOrCreateLayer(layer6, StringTable2.GetString478());
            GetOrCreateLayer(layer6, StringTable2.GetString479());
            GetOrCreateLayer(layer6, StringTable2.GetString480());
            GetOrCreateLayer(layer6, StringTable2.GetString481(), Color.Orange);
            GetOrCreateLayer(layer6, StringTable2.GetString482());
            GetOrCreateLayer(layer6, StringTable2.GetString483());
            Layer layer8 = GetOrCreateLayer(layer, StringTable2.GetString484());
            GetOrCreateLayer(layer8, StringTable2.GetString485());
            GetOrCreateLayer(layer8, StringTable2.GetString486());
        }
        /// <summary>
        /// Looks the layer up by name anywhere in the table, not under pParentLayer, so an existing
        /// layer with that name is reused wherever it sits. New layers get pColor or red. An
        /// existing layer is recolored only when pColor was given and differs, so default calls
        /// never overwrite colors set by the user.
        /// </summary>
        private Layer GetOrCreateLayer(Layer pParentLayer, string name, Color? pColor = null)
        {
            Color colorVal = pColor ?? Color.Red;
            Layer layerByIndex = null;
            RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
            int index = -1;
            if (activeDoc.Layers.FindName(name, 0) != null)
            {
                index = activeDoc.Layers.FindName(name, 0).Index;
            }
            if (index == -1)
            {
                Layer layer = new Layer();
                layer.ParentLayerId = pParentLayer.Id;
                layer.Name = name;
                layer.Color = colorVal;
                index = activeDoc.Layers.Add(layer);
            }
            else
            {
                // Modify is called with quiet set to false, and only when the color actually
                // changes.
                if (pColor != null)
                {
                    Layer layer2 = activeDoc.Layers[index];
                    if (layer2.Color != colorVal)
                    {
                        layer2.Color = colorVal;
                        activeDoc.Layers.Modify(layer2, index, false);
                    }
                }
            }
            layerByIndex = activeDoc.Layers[index];

            return layerByIndex;
        }
        /// <summary>
        /// Finds a layer by full path and adds it at the top level in purple only when the lookup
        /// returns -1.
        /// </summary>
        private static Layer GetOrCreateRootLayer(string layerName)
        {
            Layer layerByIndex = new Layer();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            int index = doc.Layers.FindByFullPath(layerName, -1);
            if (index == -1)
            {
                index = doc.Layers.Add(layerName, Color.Purple);
            }
            layerByIndex = doc.Layers.FindIndex(index);
            return layerByIndex;
        }

        /// <summary>
        /// Runs the full build. Cancellation is checked only between the main stages, and a
        /// cancelled run returns the text collected so far with Result partly filled. When q is
        /// given, progress (20, 50, 80) and errors are sent through q.Invoke, so vm must be
        /// non-null in that case, because the lambdas dereference it.
        /// </summary>
        public string Generate(bool enableDebug, MainViewModel vm=null, CancellationToken token = default, Dispatcher? q = null)
        {
            string sErrorCallStack = "";

            // The sketch layer is redrawn or emptied each time, so it always reflects the current
            // visibility setting.
            if (parameters.IsVisible())
            {
                DrawSketch(parameters);
            }
            else
            {
                ClearSketch();
            }
            sErrorCallStack = StringTable2.GetString102();
            // With enableDebug set to true here, CheckTensioned returns exactly
            // parameters.IsLocked(), and flag decides every tensioned branch below.
            enableDebug = true;
            bool flag = CheckTensioned(enableDebug);
            // Layers must exist before any later step adds geometry to them by name.
            EnsureLayers();
            Result.LeftEdge2(LeadingCurve);
            Result.RightEdge2 = ReferenceCurve;
            // The second WingBuilder argument is true only when the document string under this key
            // exists and equals the expected text; a missing document or key gives false.
            string strValue = RhinoDoc.ActiveDoc?.Strings.GetValue(StringTable2.GetString134());
            bool flag2 = strValue != null && strValue == StringTable2.GetString135();
            WingBuilder pPolygonTrapez = new WingBuilder(parameters, LeadingCurve, flag2);
            if (!token.IsCancellationRequested)
            {
                pPolygonTrapez.BuildWing();
            }
            else
            {
                return sErrorCallStack;
            }
            if (q != null)
            {
                q.Invoke((Action)(() => vm._ProgressStatus = 20), null);
            }

            Result.TubeBreps = pPolygonTrapez.GetSurfaces();
            // Without a profile curve, the rest of the build cannot run. The error is appended,
            // progress is set to 100, the error is displayed, and the method returns with only the
            // tube breps stored.
            if (this.ProfileCurve == null)
            {
                sErrorCallStack += StringTable2.GetString487();
                if (q != null)
                {
                    q.Invoke((Action)(() => vm.ErrorText += sErrorCallStack), null);
                    q.Invoke((Action)(() => vm._ProgressStatus = 100), null);
                    q.Invoke((Action)(() => vm.DisplayError = true), null);
                }
                return sErrorCallStack;
            }
            Result.TipCurve2 = this.ProfileCurve.DuplicateCurve();
            // The mid builder starts from copies of the front builder's section curves and
            // recalculates from ribs, so BuildWing on the front builder must run first.
            WingBuilder pPolygonTrapezMid = new WingBuilder(parameters, LeadingCurve, flag2);
            pPolygonTrapezMid.SetFrontCurves(new List<Curve>(pPolygonTrapez.GetSectionCurves()));
            if (!token.IsCancellationRequested)
            {
                pPolygonTrapezMid.RecalculateFromRibs();
            }
            else
            {
                return sErrorCallStack;
            }
            if (q != null)
            {
                q.Invoke((Action)(() => vm._ProgressStatus = 50), null);
            }

            // Two sweep builders share Count, Peaks, Valleys, Minimum and Maximum. Only the mid
            // one also gets Depth from Zoom and Margin from Yaw.
            SweepBuilder pProfilesGen = new SweepBuilder(pPolygonTrapez, this.ReferenceCurve, parameters.Count());
            pProfilesGen.Percentages = parameters.Peaks();
            pProfilesGen.Thickness(parameters.Valleys());
            pProfilesGen.Width = parameters.Minimum();
            pProfilesGen.Height = parameters.Maximum();

            SweepBuilder pProfilesGenMid = new SweepBuilder(pPolygonTrapezMid, this.ReferenceCurve, parameters.Count());
            pProfilesGenMid.Percentages = parameters.Peaks();
            pProfilesGenMid.Thickness(parameters.Valleys());
            pProfilesGenMid.Width = parameters.Minimum();
            pProfilesGenMid.Height = parameters.Maximum();
            pProfilesGenMid.Depth = parameters.Zoom();
            pProfilesGenMid.Margin = parameters.Yaw();

            if (!token.IsCancellationRequested)
            {
                // Only in the locked case are the sweeps generated: the front one open, the mid
                // one looped. Their panels, rails and solids go into Result. TrailingPanel2
                // therefore stays unset otherwise, which ApplyPartialUpdate checks for.
                if (flag)
                {
                    Result.IsTensioned2 = true;
                    pProfilesGen.IsLooped(false);
                    pProfilesGen.Generate();
                    Result.LeadingPanel2 = pProfilesGen;
                    Result.TensionedCurves2 = new List<Curve>(pProfilesGen.Rails);
                    pProfilesGenMid.IsLooped(true);
                    pProfilesGenMid.Generate();
                    Result.TrailingPanel2 = pProfilesGenMid;
                    Result.TrailingPanelBreps2(new List<Brep>(pProfilesGenMid.Solids));
                    Result.SupportCurves2 = new List<Curve>(pProfilesGenMid.Rails);
                }
            }
            else
            {
                return sErrorCallStack;
            }
            if (q != null)
            {
                q.Invoke((Action)(() => vm._ProgressStatus = 80), null);
            }


            // Default slots come from the front WingBuilder; in the locked case the sweep's
            // anchors and rails replace Tips and MainCurves, which feed the support points, tubes,
            // profile curve and layout.
            Result.Rings = pPolygonTrapez.Circles;
            Result.Spans = pPolygonTrapez.GetRibLines();
            Result.Tips = pPolygonTrapez.GetSectionPoints();
            Result.MainCurves = pPolygonTrapez.GetSectionCurves();
            Result.RearCurves = pPolygonTrapez.GetBackCurves();
            if (flag)
            {
                Result.Tips = pProfilesGen.Anchors;
                Result.MainCurves = pProfilesGen.Rails;
            }
            Result.SecondaryCurves = pPolygonTrapez.GetInnerCurves();
          
            Result.Anchors = pPolygonTrapez.SegmentPoints;
            // Order matters here: BuildSupportPoints reads Tips and Anchors, BuildUpperTubes reads
            // Tips and Supports, and BuildProfileCurve reads both lists.
            Result.Supports = BuildSupportPoints();
            Result.UpperTubes = BuildUpperTubes();
            Result.ProfileCurve = BuildProfileCurve();
            DrawSideProfiles(pPolygonTrapez, Result.ProfileCurve, out Curve curve, out Curve curve2);
            // Copies of the WingBuilder-based side profiles are kept before the locked case
            // overwrites curve and curve2 with profiles from the sweep frames. The plain strut
            // uses the latest pair, while the tensioned strut always uses these copies.
            Curve curve3 = curve?.DuplicateCurve();
            Curve curve4 = curve2?.DuplicateCurve();
            if (flag)
            {
                DrawSideProfiles(pProfilesGen.Frames, Result.ProfileCurve, out curve, out curve2);
            }

            Result.BackSource = pPolygonTrapezMid;
            Result.FrontSource = pPolygonTrapez;
            Result.LeadingPanelBreps2(pPolygonTrapezMid.GetSurfaces());
            Result.LeadingPanelCurves2 = pPolygonTrapezMid.GetSectionCurves();
            Result.FoldCurves2 = pPolygonTrapezMid.GetInnerCurves();
            Result.StrutCurves2 = pPolygonTrapezMid.GetBackCurves();
            // The chart takes the front builder as its secondary series and the mid builder as its
            // primary series before it is built; its bounds later widen the section plot.
            chart.SetSecondarySeries(pPolygonTrapez);
            chart.SetPrimarySeries(pPolygonTrapezMid);
            chart.BuildChart();
            Result.LeftWing2 = chart;
            if (!token.IsCancellationRequested)
            {
                Result.MiddleStrut2 = BuildMiddleStrut(pPolygonTrapez, curve, curve2, pPolygonTrapezMid);
                // The tensioned strut is built when Width is non-zero or LowerLimit is set, with
                // both 0 and -1000 counting as unset, and only if the plain strut was built. For
                // example, Width 0 with LowerLimit -1000 skips it.
                bool flag3 = parameters.Width() != 0.0;
                bool flag4 = parameters.LowerLimit() != 0.0 && parameters.LowerLimit() != -1000.0;
                if ((flag3 || flag4) && Result.MiddleStrut2.IsBuilt())
                {
                    Result.TensionedMiddleStrut = BuildTensionedMiddleStrut(pPolygonTrapez, curve3, curve4, pPolygonTrapezMid, Result.MiddleStrut2);
                }
            }
            else
            {
                return sErrorCallStack;
            }

            // BuildLayout fills Result.CanopyBreps, which the section plot reads next, so this
            // call must come before SetBreps.
            BuildLayout(flag);
            sectionPlot.SetModel(pPolygonTrapez);
            sectionPlot.SetBreps(Result.CanopyBreps);
            sectionPlot.SetSectionCurve(Result.ProfileCurve);
            if (chart.Bounds().IsValid)
            {
                // The plot extent is pushed 1000 units past the chart's maximum X when the chart
                // has valid bounds.
                sectionPlot.ExpandExtent(chart.Bounds().Max.X + 1000.0);
            }
            sectionPlot.BuildPlot();
            Result.RightWing2 = sectionPlot;
            Result.ReprojectToPlane();

            // Preview collection runs last, so the current flags select from geometry that is
            // complete and already reprojected.
            Result.CollectPreviewGeometry(DrawCanopy, DrawLeadingTube, DrawProfiles, DrawPoints, GetTensionedTube(), DrawMiddleStrut, GetTensionedStrut(), GetLeFlairing());
            return sErrorCallStack;
        }
        /// <summary>
        /// Calls AddBrepsToLayer with an empty curve list on the same layer and name that
        /// DrawSketch uses, leaving that sketch empty.
        /// </summary>
        private void ClearSketch()
        {

            AddBrepsToLayer(Color.Black, StringTable2.GetString488(), StringTable2.GetString489(), new List<Curve>(), StringTable2.GetString102(), -1);

        }

        /// <summary>
        /// Draws four lines in the XY plane from the origin. The sketch's far corner sits at (0,
        /// Right); the tip point sits at (-Left/2, Right*Top/100 + Right*Bottom/200). Two rays, one
        /// from the origin at angle Radius and one from the tip at angle Depth, meet at a third
        /// point. Example: Left 600, Right 1000, Top 20, Bottom 10 puts the tip at (-300, 250, 0).
        /// </summary>
        private void DrawSketch(ChannelData prey)
        {
            double num = prey.Left() / 2.0;
            double num2 = prey.Right();
            double num3 = prey.Radius();
            double num4 = prey.Depth();
            Point3d pointOffCanopyArc = new Point3d(0.0, 0.0, 0.0);
            Point3d point3d = new Point3d(pointOffCanopyArc.X, pointOffCanopyArc.Y + num2, pointOffCanopyArc.Z);
            double num5 = num2 * prey.Top() / 100.0;
            double num6 = prey.Bottom() / 100.0 * num2;
            double num7 = num5 + num6 / 2.0;
            Point3d point3d2 = new Point3d(pointOffCanopyArc.X - num, pointOffCanopyArc.Y + num7, pointOffCanopyArc.Z);
            // With Radius 30 the first ray points along (-cos 30°, sin 30°) = (-0.866, 0.5), up
            // and to the left; with Depth 0 the second ray points straight down along -Y.
            double num8 = Math.Sin(num3 / 180.0 * Math.PI);
            double num9 = Math.Cos(num3 / 180.0 * Math.PI);
            Vector3d direction = new Vector3d(0.0 - num9, num8, 0.0);
            double num10 = Math.Sin(num4 / 180.0 * Math.PI);
            double num11 = Math.Cos(num4 / 180.0 * Math.PI);
            Vector3d direction2 = new Vector3d(num10, 0.0 - num11, 0.0);
            // The intersection point is shared by the first two lines, so the four segments join
            // into one outline: origin to intersection, intersection to tip, tip to far corner,
            // and far corner back to the origin.
            Point3d pointOnCanopyArc = LineIntersectionPoint(pointOffCanopyArc, direction, point3d2, direction2);
            LineCurve curve_TEC = new LineCurve(pointOffCanopyArc, pointOnCanopyArc);
            LineCurve curve_TC = new LineCurve(pointOnCanopyArc, point3d2);
            LineCurve curve_PTC = new LineCurve(point3d, point3d2);
            LineCurve curve_RWC = new LineCurve(pointOffCanopyArc, point3d);
            List<Curve> list = new List<Curve>();
            list.Add(curve_TEC);
            list.Add(curve_TC);
            list.Add(curve_PTC);
            list.Add(curve_RWC);
            AddBrepsToLayer(Color.Black, StringTable2.GetString488(), StringTable2.GetString489(), list, StringTable2.GetString102(), -1);
        }
        /// <summary>
        /// Utility.MarkContinuousLEStart is called whenever the parameters are locked, even when
        /// the returned flag is then cleared because enableDebug is false.
        /// </summary>
        private bool CheckTensioned(bool enableDebug)
        {
            bool result = parameters.IsLocked();
            if (result)
            {
                Utility.MarkContinuousLEStart();
            }
            if (!enableDebug)
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Re-selects preview geometry from the current Result using the current flags without
        /// rebuilding anything; useful after ApplyPreview.
        /// </summary>
        public void RefreshPreview()
        {
            Result.CollectPreviewGeometry(DrawCanopy, DrawLeadingTube, DrawProfiles, DrawPoints, GetTensionedTube(), DrawMiddleStrut, GetTensionedStrut(), GetLeFlairing());
        }
        /// <summary>
        /// Lays the profile curve and the first frame's input curve on their side: both are rotated
        /// -90° about Y and then -90° about Z around the first frame's start point, and shifted
        /// 7000 units along -X. The duplicates returned are separate from the curves added to the
        /// layer. Both outputs stay null when the list is empty, the profile is null or the first
        /// input curve is null.
        /// </summary>
        private void DrawSideProfiles(List<CircleSectionComponent> pBPY, Curve opProfileCurve, out Curve profCrvRADISIDE, out Curve profCrvDRASIDE)
        {
            string what = StringTable2.GetString157();
            string what2 = StringTable2.GetString490();
            double xValue = -7000.0;
            profCrvRADISIDE = null;
            profCrvDRASIDE = null;
            if (pBPY.Count > 0 && opProfileCurve != null && pBPY[0].InputCurve != null)
            {
                Point3d center = new Point3d(pBPY[0].StartPoint);
                new Point3d(pBPY[0].SeamPoint);


                Curve curve11 = opProfileCurve.DuplicateCurve();
                Curve curve = pBPY[0].InputCurve.DuplicateCurve();
                curve11.Rotate(-Math.PI / 2, new Vector3d(0.0, 1.0, 0.0), center);
                curve.Rotate(-Math.PI / 2, new Vector3d(0.0, 1.0, 0.0), center);
                curve11.Rotate(-Math.PI / 2, new Vector3d(0.0, 0.0, 1.0), center);
                curve.Rotate(-Math.PI / 2, new Vector3d(0.0, 0.0, 1.0), center);
                curve11.Translate(xValue, 0.0, 0.0);
                curve.Translate(xValue, 0.0, 0.0);
                profCrvRADISIDE = curve11.DuplicateCurve();
                profCrvDRASIDE = curve.DuplicateCurve();
                List<Curve> list = new List<Curve>();
                list.Add(curve11);
                list.Add(curve);
                AddBrepsToLayer(Color.White, what, what2, list, StringTable2.GetString483(), -1);

            }

        }
        /// <summary>
        /// Same transform chain as the frame-based overload, but it pivots on the first rib's
        /// center and uses its ProfileCurve; the outputs stay null under the matching empty or null
        /// conditions.
        /// </summary>
        private void DrawSideProfiles(WingBuilder pPoints, Curve opProfileCurve, out Curve profCrvRADISIDE, out Curve profCrvDRASIDE)
        {
            string what = StringTable2.GetString157();
            string what2 = StringTable2.GetString490();
            double xValue = -7000.0;
            profCrvRADISIDE = null;
            profCrvDRASIDE = null;
            if (pPoints.Ribs.Count > 0 && opProfileCurve != null && pPoints.Ribs[0].ProfileCurve != null)
            {
                Point3d center = new Point3d(pPoints.Ribs[0].GetCenter());
                new Point3d(pPoints.Ribs[0].GetSeamPoint());


                Curve curve11 = opProfileCurve.DuplicateCurve();
                Curve curve = pPoints.Ribs[0].ProfileCurve.DuplicateCurve();
                curve11.Rotate(-Math.PI / 2, new Vector3d(0.0, 1.0, 0.0), center);
                curve.Rotate(-Math.PI / 2, new Vector3d(0.0, 1.0, 0.0), center);
                curve11.Rotate(-Math.PI / 2, new Vector3d(0.0, 0.0, 1.0), center);
                curve.Rotate(-Math.PI / 2, new Vector3d(0.0, 0.0, 1.0), center);
                curve11.Translate(xValue, 0.0, 0.0);
                curve.Translate(xValue, 0.0, 0.0);
                profCrvRADISIDE = curve11.DuplicateCurve();
                profCrvDRASIDE = curve.DuplicateCurve();
                List<Curve> list = new List<Curve>();
                list.Add(curve11);
                list.Add(curve);
                AddBrepsToLayer(Color.White, what, what2, list, StringTable2.GetString483(), -1);

            }

        }

        /// <summary>
        /// Configures a SectionModel from BaseGeometry, the two side-profile curves and the front
        /// ribs, then rebuilds it. pPoints must be non-null, because its Ribs are passed to the
        /// constructor.
        /// </summary>
        private SectionModel BuildMiddleStrut(WingBuilder pPoints, Curve opProfileCurve, Curve mid_opCanoDrawAdjust, WingBuilder pPointsMid)
        {
            if (pPoints != null && pPoints.Ribs.Count > 0)
            {
                _ = pPoints.Ribs[0];
            }
            SectionModel gd=new SectionModel(BaseGeometry, parameters, opProfileCurve, mid_opCanoDrawAdjust, pPoints.Ribs);
            gd.IsMirrored = false;
            gd.Path = GetTrajectory();
            gd.Scale(parameters.Scale());
            gd.Offset(parameters.Offset());
            gd.Thickness(parameters.Tolerance());
            gd.Rows(parameters.ThirdIndex());
            gd.Columns(parameters.FourthIndex());
            gd.Layers(parameters.FifthIndex());
            gd.Rebuild();
            // Breps[0] is replaced by a copy only when the rebuild produced breps, top and bottom
            // sections, and the front builder has rib lines.
            if (gd.Breps.Count != 0 && gd.TopSections.Count != 0 && gd.BottomSections.Count != 0 && pPoints.GetRibLines().Count > 0)
            {
                gd.Breps[0] = CopyLoftBrep(gd,pPointsMid.GetSurfaces(), pPoints);
            }
            return gd;
        }

        /// <summary>
        /// Returns a new cache holding rotated duplicates of all five curve lists, all rotated
        /// about the world Z axis through the given point. Null entries are dropped, so list
        /// positions may shift. The source BaseGeometry is left unchanged, and the new cache's trim
        /// curves are set to empty.
        /// </summary>
        private CurvePageCache RotateBaseGeometry(Point3d referencePointToTranslateTo, double dRotationDegrees)
        {
            CurvePageCache rt = new CurvePageCache();
            rt.LowerPolylines = new List<PolylineCurve>();
            foreach (PolylineCurve item in BaseGeometry.LowerPolylines)
            {
                if (item != null)
                {
                    PolylineCurve polylineCurve = new PolylineCurve(item);
                    polylineCurve.Rotate(dRotationDegrees, new Vector3d(0.0, 0.0, 1.0), referencePointToTranslateTo);
                    rt.LowerPolylines.Add(polylineCurve);
                }
            }
            rt.LowerCurves = new List<Curve>();
            foreach (Curve item2 in BaseGeometry.LowerCurves)
            {
                if (item2 != null)
                {
                    Curve curve = item2.DuplicateCurve();
                    curve.Rotate(dRotationDegrees, new Vector3d(0.0, 0.0, 1.0), referencePointToTranslateTo);
                    rt.LowerCurves.Add(curve);
                }
            }
            rt.UpperPolylines = new List<PolylineCurve>();
            foreach (PolylineCurve item3 in BaseGeometry.UpperPolylines)
            {
                if (item3 != null)
                {
                    PolylineCurve polylineCurve2 = new PolylineCurve(item3);
                    polylineCurve2.Rotate(dRotationDegrees, new Vector3d(0.0, 0.0, 1.0), referencePointToTranslateTo);
                    rt.UpperPolylines.Add(polylineCurve2);
                }
            }
            rt.UpperCurves = new List<Curve>();
            foreach (Curve item4 in BaseGeometry.UpperCurves)
            {
                if (item4 != null)
                {
                    Curve curve2 = item4.DuplicateCurve();
                    curve2.Rotate(dRotationDegrees, new Vector3d(0.0, 0.0, 1.0), referencePointToTranslateTo);
                    rt.UpperCurves.Add(curve2);
                }
            }
            rt.ExtraCurves = new List<Curve>();
            foreach (Curve item5 in BaseGeometry.ExtraCurves)
            {
                if (item5 != null)
                {
                    Curve curve3 = item5.DuplicateCurve();
                    curve3.Rotate(dRotationDegrees, new Vector3d(0.0, 0.0, 1.0), referencePointToTranslateTo);
                    rt.ExtraCurves.Add(curve3);
                }
            }

            rt.SetTrimCurves(new List<Curve>());
            return rt;
        }


        /// <summary>
        /// Projects either the upper or the lower polylines and curves of pZippingData onto
        /// WorldXY. It sorts them by the X of their mid-length point and returns the first
        /// intersection found against a copy of pCurveCanopy, with Z forced to 0. When nothing
        /// intersects it returns default(Point3d), the origin.
        /// </summary>
        private Point3d FindIntersectionPoint(Curve pCurveCanopy, bool bFullrib_UPRIB, CurvePageCache pZippingData)
        {
            Point3d rt = default(Point3d);
            Curve curve = pCurveCanopy.DuplicateCurve();
            Transform transform = Transform.PlanarProjection(Plane.WorldXY);
            Point3d point3d = default(Point3d);
            bool flag = false;
            List<Curve> list = new List<Curve>();
            if (bFullrib_UPRIB)
            {
                foreach (PolylineCurve item in pZippingData.UpperPolylines)
                {
                    if (item != null)
                    {
                        Curve curve2 = item.DuplicateCurve();
                        curve2.Transform(transform);
                        list.Add(curve2);
                    }
                }
                foreach (Curve item2 in pZippingData.UpperCurves)
                {
                    if (item2 != null)
                    {
                        Curve curve3 = item2.DuplicateCurve();
                        curve3.Transform(transform);
                        list.Add(curve3);
                    }
                }
            }
            else
            {
                foreach (PolylineCurve item3 in pZippingData.LowerPolylines)
                {
                    if (item3 != null)
                    {
                        Curve curve4 = item3.DuplicateCurve();
                        curve4.Transform(transform);
                        list.Add(curve4);
                    }
                }
                foreach (Curve item4 in pZippingData.LowerCurves)
                {
                    if (item4 != null)
                    {
                        Curve curve5 = item4.DuplicateCurve();
                        curve5.Transform(transform);
                        list.Add(curve5);
                    }
                }
            }
            // Sorting makes the lowest-X piece win when several pieces cross the curve. For
            // example, pieces with midpoints at X = 40 and X = 10 are tested in the order 10, then
            // 40.
            list.Sort((Curve x, Curve y) => x.PointAtNormalizedLength(0.5).X.CompareTo(y.PointAtNormalizedLength(0.5).X));
            foreach (Curve item5 in list)
            {
                // Both the intersection and overlap tolerances are 0.5 model units; only the first
                // event's point on the piece is used.
                CurveIntersections curveIntersections = Intersection.CurveCurve(item5, curve, 0.5, 0.5);
                if (curveIntersections.Count > 0)
                {
                    point3d = curveIntersections[0].PointA;
                    flag = true;
                    break;
                }
            }
            if (!flag)
            {
                return rt;
            }
            rt = new Point3d(point3d.X, point3d.Y, 0.0);
            return rt;
        }


        /// <summary>
        /// Builds a second strut that is rotated and shifted from the first. The pivot is where the
        /// upper ribs of BaseGeometry meet the profile; the lower ribs of the rotated copy give a
        /// second point; and the tension direction comes from these two points. The copy is then
        /// moved along that direction by LowerLimit, unless LowerLimit is -1000, and becomes the
        /// input of a new SectionModel.
        /// </summary>
        private SectionModel BuildTensionedMiddleStrut(WingBuilder pPoints, Curve opProfileCurve, Curve mid_opCanvoDrawAdjust, WingBuilder pPointsMid, SectionModel pCustomObjectRib)
        {
            // Width() divided by RadiansToDegrees gives the angle passed to Rhino's Rotate and
            // Transform.Rotation below, which take radians.
            double angleDeg = parameters.Width() / RadiansToDegrees;
            Point3d pointOnCanopyArc = FindIntersectionPoint(mid_opCanvoDrawAdjust, bFullrib_UPRIB: true, BaseGeometry);
            CurvePageCache opCanoRibsZipping = RotateBaseGeometry(pointOnCanopyArc, angleDeg);
            Point3d vector3d = FindIntersectionPoint(mid_opCanvoDrawAdjust, bFullrib_UPRIB: false, opCanoRibsZipping);
            Vector3d opVectorTension = GetTensionDirection(pointOnCanopyArc, vector3d);
            SectionModel customObjectRib_Mid = new SectionModel(TranslateBaseGeometry(opCanoRibsZipping, opVectorTension, parameters.LowerLimit()), parameters, opProfileCurve, mid_opCanvoDrawAdjust, pPoints.Ribs);
            customObjectRib_Mid.IsMirrored = false;
            if (GetTrajectory() != null)
            {
                Curve curve = GetTrajectory().DuplicateCurve();
                curve.Translate(0.0, 1000.0, 0.0);
                customObjectRib_Mid.Path = curve;
            }
            customObjectRib_Mid.Height = 2000.0;
            customObjectRib_Mid.Prefix = StringTable2.GetString491();
            customObjectRib_Mid.Scale(parameters.Scale());
            customObjectRib_Mid.Offset(parameters.Offset());
            customObjectRib_Mid.Thickness(parameters.Tolerance());
            customObjectRib_Mid.Rows(parameters.ThirdIndex());
            customObjectRib_Mid.Columns(parameters.FourthIndex());
            customObjectRib_Mid.Layers(parameters.FifthIndex());
            customObjectRib_Mid.Rebuild();
            // The plain strut's loft is moved 1000 units along +Y, rotated about a point 2000
            // units above the pivot, optionally moved along the tension direction, shifted by
            // (7000, -2000, 0), and then turned +90° about Z and +90° about Y around the first
            // rib's center.
            if (pCustomObjectRib.Loft()?.GetBrep() != null)
            {
                Brep brep = pCustomObjectRib.Loft().GetBrep().DuplicateBrep();
                Point3d point3d = new Point3d(pointOnCanopyArc.X, pointOnCanopyArc.Y + 1000.0, 0.0);
                Point3d point3d2 = new Point3d(pointOnCanopyArc.X, pointOnCanopyArc.Y + 2000.0, 0.0);
                brep.Translate(point3d2 - point3d);
                brep.Rotate(angleDeg, new Vector3d(0.0, 0.0, 1.0), point3d2);
                if (parameters.LowerLimit() != -1000.0)
                {
                    brep.Translate(opVectorTension * parameters.LowerLimit());
                }
                Point3d center = new Point3d(pPoints.Ribs[0].GetCenter());
                brep.Translate(7000.0, -2000.0, 0.0);
                brep.Rotate(Math.PI / 2, new Vector3d(0.0, 0.0, 1.0), center);
                brep.Rotate(Math.PI / 2, new Vector3d(0.0, 1.0, 0.0), center);
                customObjectRib_Mid.Solid = brep;
            }
            if (customObjectRib_Mid.Breps.Count != 0 && customObjectRib_Mid.TopSections.Count != 0 && customObjectRib_Mid.BottomSections.Count != 0 && pPoints.GetRibLines().Count > 0)
            {
                customObjectRib_Mid.Breps[0] = CopyLoftBrep(customObjectRib_Mid, pPointsMid.GetSurfaces(), pPoints);
            }
            // Each anchor of the plain strut goes through the inverse side-view turns (-90° about
            // Y, then -90° about Z) and a net shift of (-7000, 2000, 0). It is then rotated about
            // the point 2000 above the pivot and optionally moved by the tension amount; the shift
            // and the turns are then undone. The result is a new list, so the plain strut's
            // anchors are left unchanged.
            if (pCustomObjectRib.Loft() != null && pCustomObjectRib.AnchorPoints.Count > 0)
            {
                Point3d center2 = new Point3d(pPoints.Ribs[0].GetCenter());
                Point3d point3d4 = new Point3d(pointOnCanopyArc.X, pointOnCanopyArc.Y + 2000.0, 0.0);
                Transform transform = Transform.Rotation(-Math.PI / 2, new Vector3d(0.0, 1.0, 0.0), center2);
                Transform transform2 = Transform.Rotation(-Math.PI / 2, new Vector3d(0.0, 0.0, 1.0), center2);
                Transform transform3 = Transform.Rotation(Math.PI / 2, new Vector3d(0.0, 0.0, 1.0), center2);
                Transform transform4 = Transform.Rotation(Math.PI / 2, new Vector3d(0.0, 1.0, 0.0), center2);
                Transform xform = Transform.Rotation(angleDeg, new Vector3d(0.0, 0.0, 1.0), point3d4);
                List<Point3d> list = new List<Point3d>();
                foreach (Point3d item in pCustomObjectRib.AnchorPoints)
                {
                    Point3d point3d5 = new Point3d(item);
                    point3d5.Transform(transform);
                    point3d5.Transform(transform2);
                    point3d5 += new Vector3d(-7000.0, 1000.0, 0.0);
                    point3d5 += new Vector3d(0.0, 1000.0, 0.0);
                    point3d5.Transform(xform);
                    if (parameters.LowerLimit() != -1000.0)
                    {
                        point3d5 += opVectorTension * parameters.LowerLimit();
                    }
                    point3d5 += new Vector3d(7000.0, -2000.0, 0.0);
                    point3d5.Transform(transform3);
                    point3d5.Transform(transform4);
                    list.Add(point3d5);
                }
                customObjectRib_Mid.AnchorPoints = list;
            }
            return customObjectRib_Mid;
        }
        /// <summary>
        /// A value of exactly -1000 returns the input cache itself, not a copy. Otherwise every
        /// non-null curve is duplicated and moved by direction times value; for example, direction
        /// (-1, 0, 0) with value 50 moves everything 50 units along -X. Trim curves are reset to
        /// empty, as in RotateBaseGeometry.
        /// </summary>
        private CurvePageCache TranslateBaseGeometry(CurvePageCache zippingRibObjectPARRaw, Vector3d opTensionDirection, double apparentTension)
        {
            if (apparentTension == -1000.0)
            {
                return zippingRibObjectPARRaw;
            }
            Transform xform = Transform.Translation(opTensionDirection * apparentTension);
            CurvePageCache rt = new CurvePageCache();
            rt.LowerPolylines = new List<PolylineCurve>();
            foreach (PolylineCurve item in zippingRibObjectPARRaw.LowerPolylines)
            {
                if (item != null)
                {
                    PolylineCurve polylineCurve = new PolylineCurve(item);
                    polylineCurve.Transform(xform);
                    rt.LowerPolylines.Add(polylineCurve);
                }
            }
            rt.LowerCurves = new List<Curve>();
            foreach (Curve item2 in zippingRibObjectPARRaw.LowerCurves)
            {
                if (item2 != null)
                {
                    Curve curve = item2.DuplicateCurve();
                    curve.Transform(xform);
                    rt.LowerCurves.Add(curve);
                }
            }
            rt.UpperPolylines = new List<PolylineCurve>();
            foreach (PolylineCurve item3 in zippingRibObjectPARRaw.UpperPolylines)
            {
                if (item3 != null)
                {
                    PolylineCurve polylineCurve2 = new PolylineCurve(item3);
                    polylineCurve2.Transform(xform);
                    rt.UpperPolylines.Add(polylineCurve2);
                }
            }
            rt.UpperCurves = new List<Curve>();
            foreach (Curve item4 in zippingRibObjectPARRaw.UpperCurves)
            {
                if (item4 != null)
                {
                    Curve curve2 = item4.DuplicateCurve();
                    curve2.Transform(xform);
                    rt.UpperCurves.Add(curve2);
                }
            }
            rt.ExtraCurves = new List<Curve>();
            foreach (Curve item5 in zippingRibObjectPARRaw.ExtraCurves)
            {
                if (item5 != null)
                {
                    Curve curve3 = item5.DuplicateCurve();
                    curve3.Transform(xform);
                    rt.ExtraCurves.Add(curve3);
                }
            }
            rt.SetTrimCurves(new List<Curve>());
            return rt;
        }
        /// <summary>
        /// Takes the XY perpendicular of the primary-to-target vector and makes its X non-positive.
        /// For example, a target along +X gives (0, -1, 0), kept as is; a target along +Y gives (1,
        /// 0, 0), flipped to (-1, 0, 0). Coincident points give a zero cross product, which Unitize
        /// cannot normalise.
        /// </summary>
        private Vector3d GetTensionDirection(Point3d primary, Point3d target)
        {
            Vector3d vector3d = Vector3d.CrossProduct(target - primary, Vector3d.ZAxis);
            vector3d.Unitize();
            if (vector3d.X > 0.0)
            {
                vector3d = -vector3d;
            }
            return vector3d;
        }

        /// <summary>
        /// Duplicates Breps[0] and carries over one boolean user-dictionary entry. The value is
        /// false when the source lacks it, because TryGetBool leaves the out value at its default.
        /// </summary>
        private Brep CopyLoftBrep(SectionModel opCustomRibObjectMainCano, List<Brep> pBreps, WingBuilder pPolygonTrapez)
        {
            Brep val = opCustomRibObjectMainCano.Breps[0].DuplicateBrep();
            bool value;
            opCustomRibObjectMainCano.Breps[0].UserDictionary.TryGetBool(StringTable2.GetString492(), out value);
            val.UserDictionary.Set(StringTable2.GetString492(), value);
            return val;
        }
        /// <summary>
        /// Feeds the layout builder with Tips, MainCurves, Supports and ProfileCurve from Result
        /// and with the middle strut's extra points, so Generate must fill those first and
        /// Result.MiddleStrut2 must be non-null. IsFlipped follows the locked flag. The built breps
        /// become Result.CanopyBreps.
        /// </summary>
        private void BuildLayout(bool bSimulatedTension = false)
        {
            LayoutBuilder HARDLINE1 = new LayoutBuilder(parameters.Indices());
            HARDLINE1.Parameters = parameters.Samples();
            HARDLINE1.FirstScale = parameters.Start();
            HARDLINE1.Divisions = parameters.SixthIndex();
            HARDLINE1.SecondScale = parameters.End();
            HARDLINE1.ThirdScale = parameters.Step();
            HARDLINE1.IsClosed = BaseGeometry.IsClosed();
            HARDLINE1.ReferencePoint = BaseGeometry.GetReferencePoint();
            HARDLINE1.BasePoints = Result.Tips;
            HARDLINE1.IsFlipped = bSimulatedTension;
            HARDLINE1.CurveSequence = Result.MainCurves;
            HARDLINE1.TargetPoints = Result.Supports;
            HARDLINE1.StartCurve = Result.ProfileCurve;
            HARDLINE1.ExtraPoints(Result.MiddleStrut2.ExtraPoints);
            if (ReferenceCurve != null)
            {
                HARDLINE1.EndCurve = ReferenceCurve.DuplicateCurve();
            }
            HARDLINE1.Build(false);
            Result.MainRig2 = HARDLINE1;
            Result.CanopyBreps = HARDLINE1.Breps;
        }
        /// <summary>
        /// Fits a copy of ProfileCurve between the first tip and the first support. It moves the
        /// start to the tip, turns the chord onto the tip-to-support direction in XY, and rolls the
        /// curve 90° about its own chord. It then rotates about X by the remaining angle and scales
        /// about the start by target length over chord length. For example, a 500-unit chord with a
        /// 1000-unit target is scaled by 2. It returns null if either list is empty or ProfileCurve
        /// is null.
        /// </summary>
        private Curve BuildProfileCurve()
        {
            List<Point3d> list = Result.Tips;
            List<Point3d> ParticipantFixedPoint = Result.Supports;
            Curve result = null;
            if (list.Count > 0 && ParticipantFixedPoint.Count > 0 && ProfileCurve != null)
            {
                result = ProfileCurve.DuplicateCurve();
                Point3d canopyPoint = new Point3d(list[0]);
                Point3d point3d = new Point3d(ParticipantFixedPoint[0]);
                Vector3d vector3d = canopyPoint - result.PointAtStart;
                // The chord vector is taken before the translation; a move does not change it, so
                // it still holds the original direction and length used for the rotation and the
                // scale factor.
                Vector3d vector3d2 = result.PointAtEnd - result.PointAtStart;
                Vector3d target = point3d - canopyPoint;
                result.Translate(vector3d);
                double angle_TARGETROT = this.SignedAngleBetweenXY(target, vector3d2);
                result.Rotate(-angle_TARGETROT, new Vector3d(0.0, 0.0, 1.0), canopyPoint);
                Vector3d axis = result.PointAtEnd - result.PointAtStart;
                result.Rotate(Math.PI / 2.0, axis, result.PointAtStart);
                double angle = this.UnsignedAngleBetween(target, new Vector3d(result.PointAtEnd - result.PointAtStart));
                result.Rotate(0.0 - angle, new Vector3d(1.0, 0.0, 0.0), result.PointAtStart);
                double val = target.Length / vector3d2.Length;
                Transform transform = Transform.Scale(result.PointAtStart, val);
                result.Transform(transform);
            }
            return result;
        }
        /// <summary>
        /// Builds one straight tube per tip, from tip i to support i; when the counts differ, the
        /// list is empty.
        /// </summary>
        private List<Curve> BuildUpperTubes()
        {
            List<Point3d> list = Result.Tips;
            List<Point3d> list2 = Result.Supports;
            List<Curve> list3 = new List<Curve>();
            if (list2.Count == list.Count)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    list3.Add(new LineCurve(list[i], list2[i]));
                }
            }
            return list3;
        }
        /// <summary>
        /// For each tip, casts a +Y ray from the tip's XY projection onto the projected reference
        /// curve, then takes Z from the matching anchor. It returns an empty list when
        /// ReferenceCurve is null or the tip and anchor counts differ.
        /// </summary>
        private List<Point3d> BuildSupportPoints()
        {
            List<Point3d> list = Result.Tips;
            List<Point3d> WHAT = Result.Anchors;
            List<Point3d> list3 = new List<Point3d>();
            if (ReferenceCurve != null)
            {
                Transform xform = Transform.PlanarProjection(Plane.WorldXY);
                Curve curve = ReferenceCurve.DuplicateCurve();
                curve.Transform(xform);
                if (list.Count == WHAT.Count)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        Vector3d circle_direction = new Vector3d(0.0, 1.0, 0.0);
                        Point3d opFixedPoint = xform* list[i];
                        Point3d point3d = this.IntersectCurveWithRay(curve, opFixedPoint, circle_direction, 1);
                        point3d.Z = WHAT[i].Z;
                        list3.Add(point3d);
                    }
                }
            }
            return list3;
        }
        /// <summary>
        /// Configures an UnrollingCommand on Result with origin, angle, page size, sampling, grid
        /// and direction taken from parameters, and unrolls the panels.
        /// </summary>
        public void Export()
        {
            UnrollingCommand fh = new UnrollingCommand(Result, -1.0);
            fh.OriginX(parameters.Slope());
            fh.OriginY(parameters.Intercept());
            fh.Angle = parameters.Start();
            fh.PageHeight = parameters.Zoom();
            fh.PageWidth = parameters.Yaw();
            fh.SampleCount(parameters.SecondIndex());
            fh.GridColumns(parameters.FirstIndex());
            fh.GridRows(parameters.SixthIndex());
            fh.Direction(parameters.FifthIndex());
            fh.UnrollPanels();
        }
        /// <summary>
        /// Updates only the unrolled curves, with a subset of Export's settings. It does nothing
        /// when TrailingPanel2 is null, which is the case whenever Generate ran without the locked
        /// branch.
        /// </summary>
        internal void ApplyPartialUpdate()
        {
            if (Result.TrailingPanel2 != null)
            {
                UnrollingCommand fh = new UnrollingCommand(Result, -1.0);
                fh.OriginX(parameters.Slope());
                fh.OriginY(parameters.Intercept());
                fh.SampleCount(parameters.SecondIndex());
                fh.GridColumns(parameters.FirstIndex());
                fh.GridRows(parameters.SixthIndex());
                fh.Direction(parameters.FifthIndex());
                fh.UpdateCurves();
            }
        }


        /// <summary>
        /// When no spacings are given but the middle strut has outline or guide curves, it shows a
        /// warning and uses a single 40 spacing. A null list becomes an empty one before it is
        /// passed on. Result.MiddleStrut2 must already exist.
        /// </summary>
        public void ApplySpacingDefaults()
        {
            List<double> list = parameters.Totals();
            if (list == null || list.Count == 0)
            {
                if (Result.MiddleStrut2.OutlineCurves.Count > 0 || Result.MiddleStrut2.GuideCurves.Count > 0)
                {
                    MessageBox.Show(StringTable2.GetString493(), StringTable2.GetString494(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    list = new List<double>
                    {
                        40.0
                    };
                }
            }
            UnrollingCommand fh = new UnrollingCommand(Result, parameters.MinimumValue());
            fh.SetSpacings(new List<double>(list ?? new List<double>()));
            fh.RefreshLayout();
        }

        /// <summary>
        /// Runs only when the layout produced canopy breps. It switches the rig to the tensioned
        /// curves, resets the reference point to the origin, and clears the target layer, logging
        /// how many objects were deleted. It then generates 300 units below the grid slot's Y and
        /// moves the output by the offset that ArrangeLayer returns.
        /// </summary>
        public void PositionScene(bool useRibInputForLEtation = false)
        {
            if (Result.CanopyBreps.Count != 0)
            {
                Result.MainRig2.CurveSequence = Result.TensionedCurves2;
                GridLayout gridLayout = new GridLayout();
                Result.MainRig2.ReferencePoint = new Point3d(0.0, 0.0, 0.0);
                int num = CurveHelper.DeleteObjectsOnLayer(StringTable2.GetString472());
                double val;
                Vector3d offset;
                if (num > 0)
                {
                    RhinoApp.WriteLine(StringTable2.GetString495() + num + StringTable2.GetString496());
                }
                val = gridLayout.GetSlotY(GridLayout.Slot.INSERT, Result) - 300.0;
                Result.MainRig2.Generate(useRibInputForLEtation, val);
                offset = gridLayout.ArrangeLayer(GridLayout.Slot.INSERT, Result, StringTable2.GetString472(), null);
                Result.MainRig2.Output?.ApplyTransform(Transform.Translation(offset));
                Result.MainRig2.Output?.Refresh();
            }
        }
        /// <summary>
        /// Builds an UnrollingCommand with the -1.0 value that Export and ApplyPartialUpdate also
        /// use, and calls its PreviewRotatedBrep.
        /// </summary>
        public void ClearResults()
        {
            UnrollingCommand fh = new UnrollingCommand(Result, -1.0);
            fh.PreviewRotatedBrep();
        }
        /// <summary>
        /// Measures the leading and reference curves and stores the span, chord length, slope
        /// percent, a fixed 25 offset percent and two end angles. LeadingCurve and ReferenceCurve
        /// must both be non-null.
        /// </summary>
        internal void ComputeLayoutParameters()
        {
            Point3d end = LeadingCurve.PointAtEnd;
            Point3d pointAtStart = LeadingCurve.PointAtStart;
            // After this swap, pointAtStart is the leading endpoint with the larger X and end is
            // the one with the smaller X; the reference end used is its larger-X endpoint.
            if (end.X > LeadingCurve.PointAtStart.X)
            {
                end = LeadingCurve.PointAtStart;
                pointAtStart = LeadingCurve.PointAtEnd;
            }
            Point3d end2 = ReferenceCurve.PointAtEnd;
            if (end2.X < ReferenceCurve.PointAtStart.X)
            {
                end2 = ReferenceCurve.PointAtStart;
            }
            double num = end2.DistanceTo(pointAtStart);
            // Span is twice the X extent of the leading curve; for example, endpoints at X = -300
            // and X = 0 give 600.
            double num2 = 2.0 * Math.Abs(LeadingCurve.PointAtStart.X - LeadingCurve.PointAtEnd.X);
            double num3 = 25.0;
            double num4 = num3 / 100.0 * num;
            // The 25 percent offset is removed from the Y rise before taking a percentage of the
            // chord, the same relation DrawSketch uses for the tip height. For example, chord 1000
            // and a rise of 325 give (325 - 125) / 1000 * 100 = 20.
            double val = ((end.Y - pointAtStart.Y - num4 / 2.0) / num) * 100.0;
            LeadingCurve.ClosestPoint(pointAtStart, out double t);
            Vector3d tangent = LeadingCurve.TangentAt(t);
            // The tangent at the larger-X end is made to point toward -X before it is measured
            // against (-1, 0, 0); results above 180 are wrapped into the negative range.
            if (tangent.X > 0.0)
            {
                tangent *= -1.0;
            }
            double angle1 = SignedAngleBetweenXY(tangent, new Vector3d(-1.0, 0.0, 0.0)) / Math.PI * 180.0;
            if (angle1 > 180.0)
            {
                angle1 -= 360.0;
            }
            LeadingCurve.ClosestPoint(end, out double t2);
            Vector3d tangent2 = LeadingCurve.TangentAt(t2);
            // The tangent at the smaller-X end is made to point toward +Y, and its angle against
            // +Y is negated and converted to degrees.
            if (tangent2.Y < 0.0)
            {
                tangent2 *= -1.0;
            }
            double angle2 = (0.0 - SignedAngleBetweenXY(tangent2, new Vector3d(0.0, 1.0, 0.0))) / Math.PI * 180.0;
            SetSpan(num2);
            SetChordLength(num);
            SetSlopePercent(val);
            SetOffsetPercent(num3);
            SetTopAngle(angle2);
            SetBottomAngle(angle1);
        }
        public double GetSpan()
        {
            return span;
        }
        private void SetSpan(double value)
        {
            span = value;
        }
        public double GetChordLength()
        {
            return chordLength;
        }
        private void SetChordLength(double value)
        {
            chordLength = value;
        }
        public double GetSlopePercent()
        {
            return slopePercent;
        }
        private void SetSlopePercent(double value)
        {
            slopePercent = value;
        }
        public double GetOffsetPercent()
        {
            return offsetPercent;
        }
        private void SetOffsetPercent(double value)
        {
            offsetPercent = value;
        }
        public double GetTopAngle()
        {
            return topAngle;
        }
        private void SetTopAngle(double value)
        {
            topAngle = value;
        }
        public double GetBottomAngle()
        {
            return bottomAngle;
        }
        private void SetBottomAngle(double value)
        {
            bottomAngle = value;
        }

        /// <summary>
        /// Results of ComputeLayoutParameters, readable through the public getters; they stay 0
        /// until that method runs.
        /// </summary>
        private double span;
        private double chordLength;
        private double slopePercent;
        private double offsetPercent;
        private double topAngle;
        private double bottomAngle;


    }
#pragma warning restore
}
