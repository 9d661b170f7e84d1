/*
 * Builds a scaled copy of the current computed wing and bakes it into Rhino, shifted in Y beside
 * the original for preview or in place for apply. Both entry points read the parameter store and
 * need a computed result and a leading-edge curve. They scale the LE, TU and LV curves about the
 * LE end with the largest X, copy the other selected curves unchanged and scale widths on the wing
 * data. They then generate a new model and bake its breps, curves and points onto three named
 * layers. ClearScaledPreview calls the same layer helper with empty lists.
 */
using System;
using System.Collections.Generic;
using App.Caching;
using Canopy;
using Rhino.Geometry;
using Calleria.UI.Stores;

namespace Calleria.Scaling
{
    /// <summary>
    /// Handles inline wing scaling: preview and apply.
    /// </summary>
    public class WingScaler : CurveHelper
    {
        /// <summary>
        /// Source of the computed wing, the selected curves, the preview preferences and the fresh
        /// wing data that every operation here reads.
        /// </summary>
        private readonly ParameterStore _parameterStore;
        private const string ScaledSection = "ScaledWing";
        /// <summary>
        /// Entry base passed with every AddBrepsToLayer call, both when baking and when clearing,
        /// together with the layer names ScaledWing_Breps, ScaledWing_Curves and ScaledWing_Points.
        /// </summary>
        private const string ScaledEntryBase = "scaled-";

        public WingScaler(ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
        }

        /// <summary>
        /// Renders a temporary scaled wing preview by computing a new wing and baking it to Rhino.
        /// </summary>
        public void PreviewScaling(ScalingParameters sp)
        {
            // Both the calculator and its Result must exist. The Result's breps size the preview
            // offset, and its middle strut supplies the trajectory profile further down.
            if (_parameterStore.wingCalculator == null || _parameterStore.wingCalculator.Result == null)
            {
                Rhino.RhinoApp.WriteLine("Preview: No computed wing available. Please compute the wing first.");
                return;
            }

            var leCurve = _parameterStore.selectedCurves.LE;
            // The LE curve is required because it fixes the scaling origin; TU and LV may be null
            // and are handled below.
            if (leCurve == null)
            {
                Rhino.RhinoApp.WriteLine("Preview: Leading edge curve not assigned.");
                return;
            }

            // Calculate Y-offset for side-by-side comparison
            Rhino.Geometry.BoundingBox originalBBox = Rhino.Geometry.BoundingBox.Empty;
            // Union of the canopy and tube brep boxes and the LE curve box. GetBoundingBox(false)
            // asks for the fast box, which can be looser than the tight one.
            foreach (var loft in _parameterStore.wingCalculator.Result.CanopyBreps)
                originalBBox.Union(loft.GetBoundingBox(false));
            foreach (var piece in _parameterStore.wingCalculator.Result.TubeBreps)
                originalBBox.Union(piece.GetBoundingBox(false));
            if (leCurve != null)
                originalBBox.Union(leCurve.GetBoundingBox(false));

            // The offset is 1.3 times the original Y extent. A wing spanning Y from 0 to 10 gives
            // 13, which leaves a 3-unit gap between two copies of equal size.
            double yOffset = (originalBBox.Max.Y - originalBBox.Min.Y) * 1.3;

            // === Create inline scaling transform ===
            var scalingOrigin = GetLEBasePoint(leCurve);

            // Stage 1: Main LE Scale - scale span (X) and chord (Y, Z) from origin
            var mainScaleXform = Rhino.Geometry.Transform.Identity;
            // Diagonal entries: M00 scales X by SpanScale, while M11 and M22 both scale by
            // ChordScale, so Y and Z grow together.
            mainScaleXform.M00 = sp.SpanScale;
            mainScaleXform.M11 = sp.ChordScale;
            mainScaleXform.M22 = sp.ChordScale;

            var moveToOrigin = Rhino.Geometry.Transform.Translation(-scalingOrigin.X, -scalingOrigin.Y, -scalingOrigin.Z);
            var moveBack = Rhino.Geometry.Transform.Translation(scalingOrigin.X, scalingOrigin.Y, scalingOrigin.Z);
            // Transforms apply right to left: shift to the origin, scale, shift back, so the LE
            // base point stays fixed. Example: with base (10,0,0) and SpanScale 2, point (12,0,0)
            // goes to (2,0,0), then (4,0,0), then (14,0,0).
            var totalScalingTransform = moveBack * mainScaleXform * moveToOrigin;

            // Stage 2: LE Tube Proportion - stretch in Y from origin
            var leTubeXform = Rhino.Geometry.Transform.Identity;
            // A proportion within 1e-9 of 1 leaves leTubeXform as Identity, and the TU stretch is
            // skipped.
            if (Math.Abs(sp.LETubeProportion - 1.0) > 1e-9)
            {
                var tubeScale = Rhino.Geometry.Transform.Identity;
                tubeScale.M11 = sp.LETubeProportion;
                leTubeXform = moveBack * tubeScale * moveToOrigin;
            }

            // === Transform wing geometry ===
            var scaledLECurve = DuplicateAndTransform(leCurve, totalScalingTransform);

            var tuCurveOriginal = _parameterStore.selectedCurves.TU;
            var scaledTUCurve = tuCurveOriginal != null ? DuplicateAndTransform(tuCurveOriginal, totalScalingTransform) : null;
            if (scaledTUCurve != null && Math.Abs(sp.LETubeProportion - 1.0) > 1e-9)
            {
                // Only TU gets the extra Y stretch, applied after the main scale and about the
                // same base point. With proportion 1.2, a point 5 units from the base in Y ends up
                // 6 units away.
                scaledTUCurve.Transform(leTubeXform);
            }

            var lvCurveOriginal = _parameterStore.selectedCurves.LV;
            // LV gets the main scale only, with no tube stretch.
            var scaledLVCurve = lvCurveOriginal != null ? DuplicateAndTransform(lvCurveOriginal, totalScalingTransform) : null;

            var leadingCurvesOriginal = _parameterStore.selectedCurves.Leading;
            // These lists pass through the identity transform, so they become duplicates in their
            // original positions; only LE, TU and LV change shape here.
            var scaledLeadingCurves = TransformCurveList(leadingCurvesOriginal, Transform.Identity);
            var directConnectLeadingOriginal = _parameterStore.selectedCurves.LeadingDirect;
            var scaledDirectConnectLeading = TransformCurveList(directConnectLeadingOriginal, Transform.Identity);

            var trailingCurvesOriginal = _parameterStore.selectedCurves.Trailing;
            var scaledTrailingCurves = TransformPolylineCurveList(trailingCurvesOriginal, Transform.Identity);
            var directConnectTrailingOriginal = _parameterStore.selectedCurves.TrailingDirect;
            var scaledDirectConnectTrailing = TransformPolylineCurveList(directConnectTrailingOriginal, Transform.Identity);
            var profileCurvesOriginal = _parameterStore.selectedCurves.Profiles;
            var scaledProfileCurves = TransformCurveList(profileCurvesOriginal, Transform.Identity);

            // === Apply parameter scaling ===
            var scaledWingData = CloneWingData();

            // Scale widths by diameter scale
            double diamScale = sp.EffectiveDiameterScale;
            // Every width and the single WidthValue are multiplied by the same factor; for
            // example, width 0.2 with scale 1.5 becomes 0.3.
            for (int i = 0; i < scaledWingData.Widths.Count; i++)
                scaledWingData.Widths[i] *= diamScale;
            scaledWingData.WidthValue *= diamScale;

            // Apply wingtip and core wing-specific parameters
            scaledWingData.Top(sp.WingtipPositionPct);
            scaledWingData.Bottom(sp.WingtipLengthPct);
            scaledWingData.Depth(sp.WingtipAngle);
            scaledWingData.Radius(sp.CenterSweepAngle);

            var scaledWing = new CanopyModel2(in scaledWingData);
            scaledWing.LeadingCurve = scaledLECurve;
            // Each assigned curve is an in-memory duplicate that is never added to the document,
            // so each matching id is Guid.Empty.
            scaledWing.LeadingCurveId = Guid.Empty;
            scaledWing.ReferenceCurve = scaledTUCurve;
            scaledWing.ReferenceCurveId = Guid.Empty;
            scaledWing.ProfileCurve = scaledLVCurve;
            scaledWing.ProfileCurveId = Guid.Empty;
            // The trajectory is a duplicate taken from the unscaled original result. It is null if
            // any link in that chain is missing.
            scaledWing.SetTrajectory(GetOriginalFlatProfile());

            var scaledSelectedCurves = new CurvePageCache();
            scaledSelectedCurves.LE = scaledLECurve;
            scaledSelectedCurves.TU = scaledTUCurve;
            scaledSelectedCurves.LV = scaledLVCurve;
            scaledSelectedCurves.Leading = scaledLeadingCurves;
            scaledSelectedCurves.Trailing = scaledTrailingCurves;
            scaledSelectedCurves.LeadingDirect = scaledDirectConnectLeading;
            scaledSelectedCurves.TrailingDirect = scaledDirectConnectTrailing;
            scaledSelectedCurves.Profiles = scaledProfileCurves;
            // The new model's base geometry is a fresh CurvePageCache of transformed and copied
            // curves; the store's selectedCurves object is not reassigned.
            scaledWing.BaseGeometry = scaledSelectedCurves;

            scaledWing.ApplyPreview(_parameterStore.previewPreferences);

            // A non-empty warning is logged, but the method carries on and bakes whatever Result
            // holds.
            var scaledWarning = scaledWing.Generate(true, null, default, null);
            if (!string.IsNullOrEmpty(scaledWarning))
            {
                Rhino.RhinoApp.WriteLine($"Preview computation warning: {scaledWarning}");
            }

            var successWing = scaledWing.Result;
            if (successWing != null)
            {
                // If Generate left Result null, nothing is baked, yet the views are still redrawn
                // below.
                BakeScaledWingWithOffset(successWing, yOffset);
            }

            // Redraw views
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Commits a scaled wing to the Rhino document as baked geometry.
        /// </summary>
        public void ApplyScaling(ScalingParameters sp)
        {
            // Runs the same pipeline as PreviewScaling, but computes no bounding box and bakes
            // with a zero offset, on top of the original.
            if (_parameterStore.wingCalculator == null || _parameterStore.wingCalculator.Result == null)
            {
                Rhino.RhinoApp.WriteLine("Scaling: No computed wing available. Please compute the wing first.");
                return;
            }

            var leCurve = _parameterStore.selectedCurves.LE;
            if (leCurve == null)
            {
                Rhino.RhinoApp.WriteLine("Scaling: Leading edge curve not assigned.");
                return;
            }

            // === Create inline scaling transform ===
            var scalingOrigin = GetLEBasePoint(leCurve);

            // Stage 1: Main LE Scale
            var mainScaleXform = Rhino.Geometry.Transform.Identity;
            mainScaleXform.M00 = sp.SpanScale;
            mainScaleXform.M11 = sp.ChordScale;
            mainScaleXform.M22 = sp.ChordScale;

            var moveToOrigin = Rhino.Geometry.Transform.Translation(-scalingOrigin.X, -scalingOrigin.Y, -scalingOrigin.Z);
            var moveBack = Rhino.Geometry.Transform.Translation(scalingOrigin.X, scalingOrigin.Y, scalingOrigin.Z);
            // Rebuilt from sp on each call; no transform is kept between preview and apply.
            var totalScalingTransform = moveBack * mainScaleXform * moveToOrigin;

            // Stage 2: LE Tube Proportion
            var leTubeXform = Rhino.Geometry.Transform.Identity;
            if (Math.Abs(sp.LETubeProportion - 1.0) > 1e-9)
            {
                var tubeScale = Rhino.Geometry.Transform.Identity;
                tubeScale.M11 = sp.LETubeProportion;
                leTubeXform = moveBack * tubeScale * moveToOrigin;
            }

            // === Transform wing geometry ===
            var scaledLECurve = DuplicateAndTransform(leCurve, totalScalingTransform);

            var tuCurveOriginal = _parameterStore.selectedCurves.TU;
            var scaledTUCurve = tuCurveOriginal != null ? DuplicateAndTransform(tuCurveOriginal, totalScalingTransform) : null;
            // The Y stretch again applies only when the proportion differs from 1, and only after
            // the main scale.
            if (scaledTUCurve != null && Math.Abs(sp.LETubeProportion - 1.0) > 1e-9)
            {
                scaledTUCurve.Transform(leTubeXform);
            }

            var lvCurveOriginal = _parameterStore.selectedCurves.LV;
            var scaledLVCurve = lvCurveOriginal != null ? DuplicateAndTransform(lvCurveOriginal, totalScalingTransform) : null;

            var leadingCurvesOriginal = _parameterStore.selectedCurves.Leading;
            var scaledLeadingCurves = TransformCurveList(leadingCurvesOriginal, Transform.Identity);
            var directConnectLeadingOriginal = _parameterStore.selectedCurves.LeadingDirect;
            var scaledDirectConnectLeading = TransformCurveList(directConnectLeadingOriginal, Transform.Identity);

            var trailingCurvesOriginal = _parameterStore.selectedCurves.Trailing;
            var scaledTrailingCurves = TransformPolylineCurveList(trailingCurvesOriginal, Transform.Identity);
            var directConnectTrailingOriginal = _parameterStore.selectedCurves.TrailingDirect;
            var scaledDirectConnectTrailing = TransformPolylineCurveList(directConnectTrailingOriginal, Transform.Identity);
            var profileCurvesOriginal = _parameterStore.selectedCurves.Profiles;
            var scaledProfileCurves = TransformCurveList(profileCurvesOriginal, Transform.Identity);

            // === Apply parameter scaling ===
            var scaledWingData = CloneWingData();

            // Scale widths by diameter scale
            double diamScale = sp.EffectiveDiameterScale;
            for (int i = 0; i < scaledWingData.Widths.Count; i++)
                scaledWingData.Widths[i] *= diamScale;
            scaledWingData.WidthValue *= diamScale;

            // Apply wingtip and core wing-specific parameters
            scaledWingData.Top(sp.WingtipPositionPct);
            scaledWingData.Bottom(sp.WingtipLengthPct);
            scaledWingData.Depth(sp.WingtipAngle);
            scaledWingData.Radius(sp.CenterSweepAngle);

            var scaledWing = new CanopyModel2(in scaledWingData);
            scaledWing.LeadingCurve = scaledLECurve;
            scaledWing.LeadingCurveId = Guid.Empty;
            scaledWing.ReferenceCurve = scaledTUCurve;
            scaledWing.ReferenceCurveId = Guid.Empty;
            scaledWing.ProfileCurve = scaledLVCurve;
            scaledWing.ProfileCurveId = Guid.Empty;
            scaledWing.SetTrajectory(GetOriginalFlatProfile());

            var scaledSelectedCurves = new CurvePageCache();
            scaledSelectedCurves.LE = scaledLECurve;
            scaledSelectedCurves.TU = scaledTUCurve;
            scaledSelectedCurves.LV = scaledLVCurve;
            scaledSelectedCurves.Leading = scaledLeadingCurves;
            scaledSelectedCurves.Trailing = scaledTrailingCurves;
            scaledSelectedCurves.LeadingDirect = scaledDirectConnectLeading;
            scaledSelectedCurves.TrailingDirect = scaledDirectConnectTrailing;
            scaledSelectedCurves.Profiles = scaledProfileCurves;
            scaledWing.BaseGeometry = scaledSelectedCurves;

            scaledWing.ApplyPreview(_parameterStore.previewPreferences);

            // Warnings carry the Scaling prefix, which tells them apart from preview runs in the
            // command line.
            var scaledWarning = scaledWing.Generate(true, null, default, null);
            if (!string.IsNullOrEmpty(scaledWarning))
            {
                Rhino.RhinoApp.WriteLine($"Scaling computation warning: {scaledWarning}");
            }

            var successWing = scaledWing.Result;
            if (successWing != null)
            {
                // BakeScaledWing passes offset 0, so the geometry lands where it was computed, on
                // the same layers a preview uses.
                BakeScaledWing(successWing);
            }

            // Redraw views
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }
        /// <summary>
        /// Removes temporary preview geometry.
        /// </summary>
        public void ClearScaledPreview()
        {
            // Calls the layer helper with empty brep, curve and point lists under the same three
            // layer names and entry base that BakeScaledWingWithOffset uses.
            AddBrepsToLayer(System.Drawing.Color.White, "ScaledWing_Breps", ScaledEntryBase, new List<Brep>(), "Scaled Wing", -1);
            AddBrepsToLayer(System.Drawing.Color.White, "ScaledWing_Curves", ScaledEntryBase, new List<Curve>(), "Scaled Wing", -1);
            AddBrepsToLayer(System.Drawing.Color.White, "ScaledWing_Points", ScaledEntryBase, new List<Point3d>(), "Scaled Wing", -1);
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Bakes a computed scaled wing back to the Rhino document.
        /// </summary>
        private void BakeScaledWing(App.Caching.CanopyModel wing)
        {
            // A zero offset gives an identity translation, so positions stay as generated.
            BakeScaledWingWithOffset(wing, 0);
        }

        /// <summary>
        /// Bakes a scaled wing with optional Y-offset for side-by-side comparison.
        /// </summary>
        private void BakeScaledWingWithOffset(App.Caching.CanopyModel wing, double yOffset)
        {
            string wingName = "Scaled Wing";
            // Only Y moves; X and Z stay put, so the copy sits beside the original along Y.
            var offsetTransform = Transform.Translation(0, yOffset, 0);

            var allBreps = new List<Brep>();
            allBreps.AddRange(wing.CanopyBreps);
            allBreps.AddRange(wing.TubeBreps);
            allBreps.AddRange(wing.CanopyPanels);
            // The second canopy set is added only for tensioned wings, and each optional part
            // below is checked for null before use.
            if (wing.IsTensioned2)
            {
                allBreps.AddRange(wing.CanopyBreps2);
            }

            if (wing.LeadingPanelBreps2() != null)
            {
                allBreps.AddRange(wing.LeadingPanelBreps2());
            }

            if (wing.MiddleStrut2?.GetSurface() != null)
            {
                allBreps.AddRange(wing.MiddleStrut2.GetSurface());
            }

            if (wing.MiddleStrut2?.GetInterior() != null)
            {
                allBreps.Add(wing.MiddleStrut2.GetInterior());
            }

            if (wing.TensionedMiddleStrut?.GetSurface() != null)
            {
                allBreps.AddRange(wing.TensionedMiddleStrut.GetSurface());
            }

            if (wing.TensionedMiddleStrut?.GetInterior() != null)
            {
                allBreps.Add(wing.TensionedMiddleStrut.GetInterior());
            }

            // Breps are moved in place with Transform before they are handed to the layer helper.
            foreach (var brep in allBreps)
            {
                brep.Transform(offsetTransform);
            }

            AddBrepsToLayer(System.Drawing.Color.LightBlue, "ScaledWing_Breps", ScaledEntryBase, allBreps, wingName, -1);

            var allCurves = new List<Curve>();
            allCurves.AddRange(wing.LowerTubes);
            allCurves.AddRange(wing.MainCurves);
            allCurves.AddRange(wing.SecondaryCurves);
            allCurves.AddRange(wing.RearCurves);
            if (wing.LeftEdge2() != null)
                allCurves.Add(wing.LeftEdge2());
            if (wing.RightEdge2 != null)
                allCurves.Add(wing.RightEdge2);
            if (wing.ProfileCurve != null)
                allCurves.Add(wing.ProfileCurve);

            // Curves get the same translation as the breps, so all three layers stay aligned.
            foreach (var curve in allCurves)
            {
                curve.Transform(offsetTransform);
            }

            AddBrepsToLayer(System.Drawing.Color.DodgerBlue, "ScaledWing_Curves", ScaledEntryBase, allCurves, wingName, -1);

            var allPoints = new List<Point3d>();
            allPoints.AddRange(wing.Anchors);
            allPoints.AddRange(wing.Tips);
            allPoints.AddRange(wing.Supports);

            // Point3d is a value type, so each shifted point is written back into the list by
            // index; changing a foreach copy would leave the list untouched.
            for (int i = 0; i < allPoints.Count; i++)
            {
                allPoints[i] = new Point3d(allPoints[i].X, allPoints[i].Y + yOffset, allPoints[i].Z);
            }

            AddBrepsToLayer(System.Drawing.Color.DodgerBlue, "ScaledWing_Points", ScaledEntryBase, allPoints, wingName, -1);
        }

        /// <summary>
        /// Duplicates the reference profile curve of the computed wing's middle strut.
        /// </summary>
        private Curve GetOriginalFlatProfile()
        {
            // Each ?. step yields null when its left side is null, so a missing calculator,
            // result, strut or normal gives null rather than an exception.
            return _parameterStore.wingCalculator?.Result?.MiddleStrut2?.GetNormal()?.DuplicateCurve();
        }

        /// <summary>
        /// Gets the LE base point for scaling transformations (maximum X-coordinate).
        /// </summary>
        private Point3d GetLEBasePoint(Curve leCurve)
        {
            // Picks the endpoint with the larger X, taking the start on ties. For example, start
            // (0,0,0) and end (5,2,0) give the end point.
            if (leCurve.PointAtStart.X >= leCurve.PointAtEnd.X)
                return leCurve.PointAtStart;
            else
                return leCurve.PointAtEnd;
        }

        /// <summary>
        /// Duplicates a curve and applies a transformation.
        /// </summary>
        private Curve DuplicateAndTransform(Curve curve, Transform xform)
        {
            // Working on a duplicate leaves the input curve unmodified.
            var result = curve.DuplicateCurve();
            result.Transform(xform);
            return result;
        }

        /// <summary>
        /// Transforms a list of curves; wraps null list.
        /// </summary>
        private List<Curve> TransformCurveList(List<Curve> curves, Transform xform)
        {
            // A null list gives an empty list, and null entries are dropped, so the result can be
            // shorter than the input.
            if (curves == null)
                return new List<Curve>();

            var result = new List<Curve>();
            foreach (var curve in curves)
            {
                if (curve != null)
                {
                    result.Add(DuplicateAndTransform(curve, xform));
                }
            }
            return result;
        }

        /// <summary>
        /// Transforms a list of polyline curves; wraps null list.
        /// </summary>
        private List<PolylineCurve> TransformPolylineCurveList(List<PolylineCurve> curves, Transform xform)
        {
            if (curves == null)
                return new List<PolylineCurve>();

            var result = new List<PolylineCurve>();
            foreach (var curve in curves)
            {
                if (curve != null)
                {
                    // DuplicateCurve returns a Curve, and any entry whose copy is not a
                    // PolylineCurve is left out.
                    var dup = curve.DuplicateCurve() as PolylineCurve;
                    if (dup != null)
                    {
                        dup.Transform(xform);
                        result.Add(dup);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gets a fresh copy of the current wing parameters.
        /// </summary>
        private ChannelData CloneWingData()
        {
            return _parameterStore.GetFreshWingData();
        }
    }
}
