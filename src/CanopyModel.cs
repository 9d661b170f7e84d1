/*
 * Keeps the points, curves and breps of a canopy and its wings, builds their mirrored full set,
 * and turns them into a viewport preview, measurement labels, span and area figures, and baked
 * document objects. The usual order is: fill the public lists and builders, call ReprojectToPlane,
 * then call CollectPreviewGeometry or BakeSelectedComponents. ReprojectToPlane sets SnapPoints2,
 * which the span and area methods read. It also fills the *2 lists and flangeCurves that the
 * preview and bake read. All lists are public and shared with callers, and CollectPreviewGeometry
 * also appends ProfileCurve to ExtraCurves2. The span and area methods treat model lengths as
 * millimetres and report metres and square metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using App.Resources;
using App.Surfaces;
using Canopy;
using Calleria.UI.Stores;
using Color = System.Drawing.Color;

namespace App.Caching
{
    /// <summary>
    /// ReprojectToPlane assigns new lists to most fields, so a caller that kept a reference to one
    /// of these lists before that call still holds the old list.
    /// </summary>
    public class CanopyModel : CurveHelper
    {
		/// <summary>
		/// Receives the preview. It stays null with the parameterless constructor, and then
		/// UpdateConduit draws nothing.
		/// </summary>
		public PreviewConduit Host;

		/// <summary>
		/// Its projected points are previewed with the s flag and baked with the leading tube;
		/// coordinateSystems exposes this same object.
		/// </summary>
		public WingBuilder FrontSource;

		public WingBuilder BackSource;

		/// <summary>
		/// ReprojectToPlane copies this list into SnapPoints2 before replacing it, so SnapPoints2
		/// holds the anchors as they were before that call.
		/// </summary>
		public List<Point3d> Anchors = new List<Point3d>();

		public List<Point3d> Supports = new List<Point3d>();

		public List<Point3d> Tips = new List<Point3d>();

		public List<Point3d> Joints = new List<Point3d>();

		public List<Curve> OuterCurves = new List<Curve>();

		public Curve ProfileCurve;

		public Curve TubeAxis;

		public List<Curve> MainCurves = new List<Curve>();

		public List<Curve> SecondaryCurves = new List<Curve>();

		public List<Curve> RearCurves = new List<Curve>();

		public List<Curve> LowerTubes = new List<Curve>();

		public List<Curve> UpperTubes = new List<Curve>();

		/// <summary>
		/// ReprojectToPlane does nothing unless this list holds at least one curve, and it takes
		/// its plane from the first curve.
		/// </summary>
		public List<Curve> Spans = new List<Curve>();
		public List<Circle> Rings = new List<Circle>();
		public List<Brep> TubeBreps = new List<Brep>();

		public List<Brep> CanopyBreps = new List<Brep>();
		public List<Brep> CanopyPanels = new List<Brep>();
		/// <summary>
		/// Taken from RhinoDoc.ActiveDoc when the object is created, so UpdateConduit redraws this
		/// document even if another one is active later. AddMeasurementLabels reads ActiveDoc again
		/// for its units.
		/// </summary>
		private RhinoDoc doc = RhinoDoc.ActiveDoc;
		/// <summary>
		/// Filled only by ReprojectToPlane from MainRig2.FlangeCurves, then previewed with the e
		/// flag and baked with the canopy.
		/// </summary>
		private List<Curve> flangeCurves = new List<Curve>();
		public CanopyModel(PreviewConduit e) { Host = e; }
        public CanopyModel() { }

		/// <summary>
		/// Null until ReprojectToPlane runs. The span and area methods return 0.0 while it is null
		/// or empty.
		/// </summary>
		public List<Point3d> SnapPoints2 { get; private set; }
		/// <summary>
		/// A getter and setter method pair, not a property. ComputeGrossArea needs both this edge
		/// and RightEdge2, while the net and tensioned areas read only RightEdge2.
		/// </summary>
		private Curve leftEdge2; public Curve LeftEdge2() => leftEdge2; public void LeftEdge2(Curve e) => leftEdge2 = e;
		public Curve RightEdge2 { get; set; }
		public List<Brep> CanopyBreps2 { get; private set; } = new List<Brep>();
		public List<Curve> LeadingInnerCurves2 { get; private set; } = new List<Curve>();
		public List<Curve> LeadingOuterCurves2 { get; private set; } = new List<Curve>();
		public List<Curve> TensionedCurves2 { get; set; } = new List<Curve>();
		public List<Brep> TensionedBreps2 { get; private set; } = new List<Brep>();
		public List<Curve> LeadingBrepCurves2 { get; private set; } = new List<Curve>();
		public List<Curve> LeadingSideCurves2 { get; private set; } = new List<Curve>();
		public List<Curve> LeadingFrameCurves2 { get; private set; } = new List<Curve>();
		public List<Curve> TensionedFrameCurves2 { get; private set; } = new List<Curve>();
		/// <summary>
		/// Has no initial list. Baking the tensioned tube passes it to AddRange, so it must be set
		/// before that.
		/// </summary>
		public List<Curve> SupportCurves2 { get; set; }
		private List<Brep> leadingPanelBreps2 = new List<Brep>(); public List<Brep> LeadingPanelBreps2() => leadingPanelBreps2; public void LeadingPanelBreps2(List<Brep> e) => leadingPanelBreps2 = e;
		public List<Curve> LeadingPanelCurves2 { get; set; } = new List<Curve>();
		/// <summary>
		/// May stay null, and ReprojectToPlane then leaves WingGuides2 as it was.
		/// </summary>
		public List<Curve> FoldCurves2 { get; set; }
		public List<Curve> StrutCurves2 { get; set; } = new List<Curve>();
		public ChartBuilder LeftWing2 { get; set; }
		public SectionPlot RightWing2 { get; set; }
		public List<Brep> StrutBreps2 { get; set; } = new List<Brep>();
		public List<Curve> WingCurves2 { get; set; } = new List<Curve>();
		public List<Curve> WingGuides2 { get; set; } = new List<Curve>();
		public List<Curve> WingFrames2 { get; set; } = new List<Curve>();
		public SectionModel MiddleStrut2 { get; set; } = new SectionModel();
		/// <summary>
		/// Null by default. The ct preview then falls back to MiddleStrut2, while baking skips the
		/// tensioned strut.
		/// </summary>
		public SectionModel TensionedMiddleStrut { get; set; }
		/// <summary>
		/// ReprojectToPlane and AddMeasurementLabels read this without a null check.
		/// CollectPreviewGeometry checks it only in its e branch.
		/// </summary>
		public LayoutBuilder MainRig2 { get; set; }
		public Curve BaseCurve2 { get; set; }
		public Curve TipCurve2 { get; set; }
		public List<Curve> GuideCurves { get; set; } = new List<Curve>();
		public List<Curve> ExtraCurves2 { get; set; } = new List<Curve>();
		public SweepBuilder LeadingPanel2 { get; internal set; }
		/// <summary>
		/// Chooses between the LeadingPanel2/TrailingPanel2 geometry and the strut and wing lists
		/// in ReprojectToPlane, in the preview, in baking and in ActiveArea.
		/// </summary>
		public bool IsTensioned2 { get; internal set; }
		public SweepBuilder TrailingPanel2 { get; internal set; }
		public List<Brep> TensionedPanelBreps2 { get; internal set; } = new List<Brep>();
		/// <summary>
		/// Writes TensionedPanelBreps2; there is no separate trailing list.
		/// </summary>
		public void TrailingPanelBreps2(List<Brep> e) => TensionedPanelBreps2 = e;
		public List<Brep> _builtCanopyBreps => CanopyBreps;
		// What ScaleWingCommand reads of the computed wing.
		public WingBuilder coordinateSystems => FrontSource;
		public Curve GridLineHost => ProfileCurve; // the centre profile, in the plane x = const that StationAngles samples
		/// <summary>
		/// Returns SnapPoints2, so it is null before ReprojectToPlane has run.
		/// </summary>
		public List<Point3d> SpanwiseCoordinateValues => SnapPoints2;
		/// <summary>
		/// Returns the MiddleStrut2 instance itself, so changes the caller makes to it show up in
		/// this model.
		/// </summary>
		public SectionModel GetUpdatedWingData() => MiddleStrut2;
		/// <summary>The canopy layout, whose CanopyCanvasContext() is the canopy-canvas context.</summary>
		public LayoutBuilder GetCanopy() => MainRig2;
		#region draw
		/// <summary>
		/// Replaces each geometry list with the result of MirrorAndCombineBreps for the plane of
		/// the first span. Call it after all source lists, MainRig2 and, when tensioned, both
		/// panels are set.
		/// </summary>
		public void ReprojectToPlane()
		{
			if(this.Spans.Count > 0)
			{

				Plane plane;

				// The plane is fitted with a tolerance of 1.0 model unit.
				this.Spans[0].TryGetPlane(out plane, 1.0);
				// The copy is made before Anchors is replaced, and ComputeSpanWidth and the area
				// methods double what they measure from it. A second call copies the already
				// combined Anchors.
				this.SnapPoints2 = new List<Point3d>(this.Anchors);
				this.Anchors = this.MirrorAndCombineBreps(plane, Anchors);
				this.Tips = this.MirrorAndCombineBreps(plane, Tips);
				this.Supports = this.MirrorAndCombineBreps(plane, Supports);
				this.OuterCurves = this.MirrorAndCombineBreps(plane, OuterCurves);
				this.MainCurves = this.MirrorAndCombineBreps(plane, MainCurves);
				this.LowerTubes = this.MirrorAndCombineBreps(plane, LowerTubes);
				this.UpperTubes = this.MirrorAndCombineBreps(plane, UpperTubes);
				this.Spans = this.MirrorAndCombineBreps(plane, Spans);
				this.RearCurves = this.MirrorAndCombineBreps(plane, RearCurves);
				// Wrapping the layout's curves in a new List hands the call a separate list
				// object, not MainRig2's own list.
				this.flangeCurves = this.MirrorAndCombineBreps(plane, new List<Curve>(MainRig2.FlangeCurves));
				this.TubeBreps = this.MirrorAndCombineBreps(plane, TubeBreps);
				this.CanopyBreps = this.MirrorAndCombineBreps(plane, CanopyBreps);

				// This branch reads LeadingPanel2 and TrailingPanel2 without null checks, so both
				// must be set when IsTensioned2 is true. Single rails go in as one-item lists.
				if (this.IsTensioned2)
				{
					this.CanopyBreps2 = MirrorAndCombineBreps(plane, this.LeadingPanel2.Solids);
					this.LeadingInnerCurves2 = MirrorAndCombineBreps(plane, new List<Curve> { this.LeadingPanel2.LeftRail });
					this.LeadingOuterCurves2 = MirrorAndCombineBreps(plane, new List<Curve> { this.LeadingPanel2.RightRail });
					this.LeadingFrameCurves2 = MirrorAndCombineBreps(plane, this.LeadingPanel2.Outlines);
					this.TensionedBreps2 = MirrorAndCombineBreps(plane, this.TrailingPanel2.Solids);
					// The trailing panel's rails are stored in the lists named LeadingBrepCurves2
					// and LeadingSideCurves2, and the preview reads them there under the @as flag.
					this.LeadingBrepCurves2 = MirrorAndCombineBreps(plane, new List<Curve> { this.TrailingPanel2.LeftRail });
					this.LeadingSideCurves2 = MirrorAndCombineBreps(plane, new List<Curve> { this.TrailingPanel2.RightRail });
					this.TensionedFrameCurves2 = MirrorAndCombineBreps(plane, this.TrailingPanel2.Outlines);
				}
				else
				{
					// This branch leaves the tensioned lists untouched, so values from an earlier
					// tensioned build stay in place.
					this.StrutBreps2 = this.MirrorAndCombineBreps(plane, new List<Brep>(this.LeadingPanelBreps2()));
					this.WingCurves2 = this.MirrorAndCombineBreps(plane, new List<Curve>(this.LeadingPanelCurves2));
					if (this.FoldCurves2 != null)
					{
						this.WingGuides2 = this.MirrorAndCombineBreps(plane, new List<Curve>(this.FoldCurves2));
					}

					this.WingFrames2 = this.MirrorAndCombineBreps(plane, new List<Curve>(this.StrutCurves2));
				}

				// GuideCurves comes from MainRig2.SeamCurves and ExtraCurves2 from
				// MainRig2.GuideCurves. CollectPreviewGeometry tests each source list and draws
				// its target.
				this.GuideCurves = this.MirrorAndCombineBreps(plane, new List<Curve>(MainRig2.SeamCurves));
				this.ExtraCurves2 = this.MirrorAndCombineBreps(plane, new List<Curve>(MainRig2.GuideCurves));
			}
		}

		public void CollectPreviewGeometry(bool e,bool s,bool t,bool x,bool @as,bool by, bool ct = false, bool @do = false) {
            List<Point3d> list = new List<Point3d>();
            List<Curve> list2 = new List<Curve>();
            List<BrepGroup> list4 = new List<BrepGroup>();
            List<CurveGroup> list5 = new List<CurveGroup>();
            if (t)
            {
                // Null lists pass the `?.Count != 0` tests in this method, because a null count
                // compared with 0 gives true.
                if (this.MainCurves?.Count != 0)
                {
                    if((this.UpperTubes?.Count != 0 && this.LowerTubes!= null) == true)
                        list2.AddRange(this.MainCurves);
                }
                // The upper and lower tubes are added whether or not MainCurves passed the tests
                // above.
                list2.AddRange(this.UpperTubes);
                list2.AddRange(this.LowerTubes);
            }
            if (x)
            {
                list.AddRange(this.Supports);
            }
            if (s)
            {
                // The front projected points are always added with s, before the
                // tensioned/untensioned choice.
                list.AddRange(this.FrontSource.GetProjectedPoints());

                //leading tube
                if (this.IsTensioned2 == true)
                {
                    // With an empty CanopyBreps2, none of the leading panel's rails or curve
                    // groups are shown either.
                    if (this.CanopyBreps2.Count != 0)
                    {

                        BrepGroup item = new BrepGroup(this.CanopyBreps2, Color.LightSeaGreen);
                        list4.Add(item);
                        if (this.LeadingPanel2.Rails.Count != 0)
                            list2.AddRange(LeadingPanel2.Rails);

                        list5.Add(new CurveGroup(this.LeadingInnerCurves2, Color.LightSteelBlue));
                        list5.Add(new CurveGroup(this.LeadingOuterCurves2, Color.Red));
                        if (this.LeadingFrameCurves2.Count > 0)
                        {
                            list5.Add(new CurveGroup(this.LeadingFrameCurves2, Color.Orange));
                        }



                    }

                }
                else
                {
                    // With s and t both set, MainCurves goes into the curve list twice.
                    if (this.Spans?.Count != 0)
                    {
                        list2.AddRange(this.Spans);
                        if (this.MainCurves?.Count != 0)
                        {
                            list2.AddRange(this.MainCurves);
                        }
                        if (this.SecondaryCurves?.Count != 0)
                        {
                            list2.AddRange(this.SecondaryCurves);
                        }
                        var item = new BrepGroup(TubeBreps, Color.LightBlue);
                        list4.Add(item);
                    }

                }
            }
            if (@as)
            {
                list.AddRange(this.BackSource.SegmentPoints);

                list.AddRange(this.BackSource.GetProjectedPoints());
                //tensioned tube
                if (this.IsTensioned2 == true)
                {
                    if (this.TensionedBreps2.Count != 0)
                    {
                        BrepGroup item = new BrepGroup(this.TensionedBreps2, Color.LightCyan);
                        list4.Add(item);
                        if (this.TrailingPanel2.Rails.Count != 0)
                            list2.AddRange(TrailingPanel2.Rails);
                        list5.Add(new CurveGroup(this.LeadingBrepCurves2, Color.LightSteelBlue));
                        list5.Add(new CurveGroup(this.LeadingSideCurves2, Color.Red));
                        if (this.TensionedFrameCurves2.Count > 0)
                        {
                            list5.Add(new CurveGroup(this.TensionedFrameCurves2, Color.Orange));
                        }
                    }

                }
                else
                {
                    // Wing curves and strut breps appear only together; if either list is empty,
                    // neither is shown.
                    if (this.WingCurves2.Count != 0 && this.StrutBreps2.Count != 0)
                    {
                        list2.AddRange(this.WingCurves2);
                        list2.AddRange(this.WingGuides2);

                        var item2 = new BrepGroup(this.StrutBreps2, Color.White);
                        list4.Add(item2);
                    }

                }
            }
            if (by)
            {
                if (this.MiddleStrut2.Breps?.Count != 0)
                {
                    var brep = new List<Brep>();
                    if (this.MiddleStrut2.Solid != null)
                    {
                        brep.Add(this.MiddleStrut2.Solid);
                    }
                  // The solid sits in its own brep group so it gets a separate colour. That
                  // group's list may be empty.
                  var col = new BrepGroup(this.MiddleStrut2.Breps, Color.MediumAquamarine,0.01);
                    var fob = new BrepGroup(brep, Color.AliceBlue);

                    list.AddRange(this.MiddleStrut2.Points);
                    list2.AddRange(this.MiddleStrut2.Connectors);

                    list4.Add(col);
                    list4.Add(fob);
                }

            }

            if (ct)
            {
                // Falls back to MiddleStrut2, so with by and ct both set and no tensioned strut,
                // the same strut is drawn twice in different colours.
                var strut = TensionedMiddleStrut ?? MiddleStrut2;
                if (strut?.Breps?.Count != 0)
                {
                    var brep = new List<Brep>();
                    if (strut.Solid != null)
                    {
                        brep.Add(strut.Solid);
                    }
                    var fodd = new BrepGroup(strut.Breps, Color.LightCyan, 0.01);
                    var fob = new BrepGroup(brep, Color.LightGoldenrodYellow);

                    list.AddRange(strut.Points);
                    list2.AddRange(strut.Connectors);

                    list4.Add(fodd);
                    list4.Add(fob);
                }
            }
            
            if (e)
            {
                if (this.CanopyBreps?.Count != 0)
                {
                    BrepGroup item = new BrepGroup(this.CanopyBreps, Color.Purple,0.15);

					// Extra strut points are shown with the canopy, not under the by flag.
					if (this.MiddleStrut2.ExtraPoints.Count > 0)
					{
                        for (int i = 0; i < this.MiddleStrut2.ExtraPoints.Count; i++)
                        {
							list.Add(this.MiddleStrut2.ExtraPoints[i]);
						}
					}

                    list4.Add(item);
                }
                if (this.MainRig2 != null)
                {
                    // Tests MainRig2.SeamCurves but draws GuideCurves, which ReprojectToPlane
                    // filled from those seam curves.
                    if (this.MainRig2.SeamCurves?.Count != 0)
                    {
                        CurveGroup item2 = new CurveGroup(this.GuideCurves, Color.GreenYellow);
                        list5.Add(item2);
                    }
                    if (this.MainRig2.GuideCurves.Count != 0)
                    {
                        // Changes the stored ExtraCurves2 list. The Contains check stops repeated
                        // previews from adding ProfileCurve again, until ReprojectToPlane replaces
                        // the list.
                        if (!ExtraCurves2.Contains(ProfileCurve))
                            ExtraCurves2.Add(ProfileCurve);
                        CurveGroup item3 = new CurveGroup(this.ExtraCurves2, Color.Red);
                        list5.Add(item3);
                    }

                    if (flangeCurves.Count != 0)
                    {

                        var item = new CurveGroup(flangeCurves, Color.LightGreen, true);
                        list5.Add(item);
                    }
                }

            }

            var list6 = new List<TextLabel>();
            // Any exception from the measurement labels is discarded, so the preview still
            // updates; labels added before the failure stay in list6.
            try
            {
                this.AddMeasurementLabels(list6);

            }
            catch (Exception)
            {

            }

            // Does nothing and adds no labels.
            this.AddExtraLabels(list6);

            // The left and right wing details share the @do flag, and each is skipped when its
            // builder is null.
            if (@do)
            {
                if (LeftWing2 != null)
                {

                    list2.AddRange(this.LeftWing2.AxisCurves);
                    if(this.LeftWing2.GridCurves.Count > 0)
                        list5.Add(new CurveGroup(this.LeftWing2.GridCurves, Color.Gray,0.15));
                    list6.AddRange(this.LeftWing2.Labels);
                }
            }

            if (@do)
            {
                if (RightWing2 != null)
                {
                    list2.AddRange(RightWing2.MainCurves);
                    if (this.RightWing2.HatchCurves.Count > 0)
                        list5.Add(new CurveGroup(this.RightWing2.HatchCurves, Color.Gray, 0.15));

                    list6.AddRange(this.RightWing2.Labels);

                    list5.AddRange(this.RightWing2.CurveGroups);

                }
            }

            // Brep groups, points, curves, labels and curve groups are passed positionally in that
            // order.
            this.UpdateConduit(list4, list, list2, list6, list5);
          

        }
		/// <summary>
		/// Adds six labels. Five are stacked above MainRig2.CurrentPoint: strut spacing, rig
		/// spacing, gross area, active area and span. The sixth sits beside the end of TipCurve2.
		/// MainRig2, MiddleStrut2 and TipCurve2 must be set.
		/// </summary>
		private void AddMeasurementLabels(List<TextLabel> e) {

            string arg = StringTable2.GetString657() + (this.MainRig2.Spacing).ToString() + StringTable2.GetString658();

			// The area figures come from the edge curves and SnapPoints2, so they are 0.0 until
			// ReprojectToPlane has run.
			double num = this.ComputeGrossArea();
            string arg2 = StringTable2.GetString659() + num.ToString() + StringTable2.GetString658();
			double num2 = 0.0;
			if (this.IsTensioned2 == true)
			{
				num2 = this.ComputeTensionedArea();
			}
			else
			{
				num2 = this.ComputeNetArea();
			}
            string arg3 = StringTable2.GetString660() + num2.ToString() + StringTable2.GetString658();
			double num3 = this.ComputeSpanWidth();
            string arg4 = StringTable2.GetString661() + num3.ToString() + StringTable2.GetString662();

			var unittsd = Rhino.UnitSystem.Millimeters;
			var docus = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
			// UnitScale gives the factor from millimetres to the document's model units. In a
			// metre model it is 0.001, so the 40 mm text height becomes 0.04 and the 100 mm step
			// becomes 0.1.
			var xbx = Rhino.RhinoMath.UnitScale(unittsd, docus);

			var he = 40 * xbx;
			var pad = 100 * xbx;

			// The labels sit at multiples of pad along +Y: strut spacing at 1×pad, then rig
			// spacing, gross area, active area and span at 2× to 5×.
			e.Add(new TextLabel(arg, this.MainRig2.CurrentPoint + new Point3d(0.0, pad * 2, 0.0), he));
            e.Add(new TextLabel(arg2, this.MainRig2.CurrentPoint + new Point3d(0.0, pad * 3, 0.0), he));
            e.Add(new TextLabel(arg3, this.MainRig2.CurrentPoint + new Point3d(0.0, pad * 4, 0.0), he));
            e.Add(new TextLabel(arg4, this.MainRig2.CurrentPoint + new Point3d(0.0, pad * 5, 0.0), he));

			string arg6 = StringTable2.GetString663() + this.MiddleStrut2.Spacing.ToString() + StringTable2.GetString455();
            e.Add(new TextLabel(arg6, this.MainRig2.CurrentPoint + new Point3d(0.0, pad, 0.0), he));
            double ex = 30 * xbx;
            // Placed 30 mm, converted to model units, along +X from the end of TipCurve2.
            e.Add(new TextLabel(StringTable2.GetString664(),this.TipCurve2.PointAtEnd+ new Point3d(ex, 0.0, 0.0), he));

		}

		/// <summary>
		/// Uses the tensioned area when IsTensioned2 is true and the net area otherwise. Span()
		/// returns this value.
		/// </summary>
		public double ActiveArea()
		{
			if (this.IsTensioned2 == true)
			{
				return this.ComputeTensionedArea();
			}
			return this.ComputeNetArea();
		}

		/// <summary>Reference area (m²) that ScaleWingCommand scales from; with Height() it gives the aspect ratio Height²/Span, as in WingMath.ComputeScaleFactors.</summary>
		public double Span() => ActiveArea();

		/// <summary>Full span (m) that ScaleWingCommand scales from.</summary>
		public double Height() => SpanWidth();

		public double SpanWidth()
		{
			return this.ComputeSpanWidth();
		}

        /// <summary>
        /// Doubles the X extent of SnapPoints2 in metres, rounding before doubling. X values from 0
        /// to 1234.5678 give 1.2345678, which rounds to 1.235 and doubles to 2.47. Math.Round
        /// rounds midpoints to even.
        /// </summary>
        private double ComputeSpanWidth()
        {
            if (this.SnapPoints2 == null)
            {
                return 0.0;
            }
            if (this.SnapPoints2.Count > 0)
            {
                double item = (from cp in this.SnapPoints2
                               select cp.X).Max();
                double item2 = (from cp in this.SnapPoints2
                                select cp.X).Min();
                return 2.0 * Math.Round((item - item2) / 1000.0, 3);
            }
            return 0.0;
        }

		/// <summary>
		/// Closes the two edges with straight lines at their ends, flattens the loop to world XY,
		/// and returns twice the area of the first planar brep in square metres. It returns 0.0 if
		/// either edge is missing or no brep is made.
		/// </summary>
		private double ComputeGrossArea()
		{
			if (this.LeftEdge2() != null && this.RightEdge2 != null)
			{
				// The edges are duplicated so reversing and projecting them leaves the stored
				// curves unchanged.
				Curve curve = this.RightEdge2.DuplicateCurve();
				Curve curve2 = this.LeftEdge2().DuplicateCurve();
				// Both edges are made to run from low X to high X, so the two connecting lines
				// join matching ends instead of crossing.
				if (curve2.PointAtStart.X > curve2.PointAtEnd.X)
				{
					curve2.Reverse();
				}
				if (curve.PointAtStart.X > curve.PointAtEnd.X)
				{
					curve.Reverse();
				}
				var curve3 = new LineCurve(curve2.PointAtStart, curve.PointAtStart);
				var curve4 = new LineCurve(curve2.PointAtEnd, curve.PointAtEnd);
				var list = new List<Curve>
				{
					curve3,
					curve,
					curve4,
					curve2
				};
				for (int i = 0; i < list.Count; i++)
				{
					var xform = Transform.PlanarProjection(Plane.WorldXY);
					list[i].Transform(xform);
				}
				// The loop is joined with a tolerance of 20 model units, and any breps after the
				// first are ignored.
				Brep[] array = Brep.CreatePlanarBreps(list, 20.0);
				if (array != null)
				{
					if (array.Length != 0)
					{
						Brep brep = array[0];
						// A 2000 by 1500 mm outline has an area of 3,000,000 mm², which is 3.0 m².
						// Doubled, that gives 6.0.
						return Math.Round(2.0 * brep.GetArea() / 1000000.0, 3);
					}
					return 0.0;
				}
				return 0.0;
			}
			else
			{
				return 0.0;
			}
		}

		/// <summary>
		/// Uses the same loop and area method as ComputeGrossArea, but with LeadingPanel2.LeftRail
		/// in place of the left edge and a tolerance of 50. SnapPoints2 serves only as a gate for
		/// 0.0.
		/// </summary>
		private double ComputeTensionedArea()
		{
			if (this.SnapPoints2 == null)
			{
				return 0.0;
			}
			if (this.SnapPoints2.Count == 0)
			{
				return 0.0;
			}
			// Reads LeadingPanel2 and RightEdge2 without null checks, so both must be set when
			// SnapPoints2 is non-empty.
			var curve = this.LeadingPanel2.LeftRail.DuplicateCurve();
			{
				var transform = Transform.PlanarProjection(Plane.WorldXY);
				curve.Transform(transform);
			}
			Curve curve2 = this.RightEdge2.DuplicateCurve();
			// Both curves are made to run from high X to low X. Only their matching direction
			// matters for the connecting lines.
			if (curve2.PointAtStart.X < curve2.PointAtEnd.X)
			{
				curve2.Reverse();
			}
			if (curve.PointAtStart.X < curve.PointAtEnd.X)
			{
				curve.Reverse();
			}
			if (curve != null && curve2 != null)
			{
				Curve curve3 = new LineCurve(curve.PointAtStart, curve2.PointAtStart);
				Curve curve4 = new LineCurve(curve.PointAtEnd, curve2.PointAtEnd);
				var list = new List<Curve>
				{
					curve3,
					curve2,
					curve4,
					curve
				};
				for (int i = 0; i < list.Count; i++)
				{
					Transform transform = Transform.PlanarProjection(Plane.WorldXY);
					list[i].Transform(transform);
				}
				Brep[] array = Brep.CreatePlanarBreps(list, 50.0);
				if (array != null)
				{
					if (array.Length != 0)
					{
						Brep brep = array[0];
						return Math.Round(2.0 * brep.GetArea() / 1000000.0, 3);
					}
					return 0.0;
				}
				return 0.0;
			}
			else
			{
				return 0.0;
			}
		}

		/// <summary>
		/// Uses the flattened SnapPoints2 polyline as the inner boundary and RightEdge2 as the
		/// outer one, then measures as in ComputeGrossArea with a tolerance of 50.
		/// </summary>
		private double ComputeNetArea()
		{
			if (this.SnapPoints2 == null)
			{
				return 0.0;
			}
			if (this.SnapPoints2.Count == 0)
			{
				return 0.0;
			}
			var polyline = new Polyline(CanopyModel.ProjectToWorldXY(this.SnapPoints2));
			Curve curve = this.RightEdge2.DuplicateCurve();
			// With the edge running from high X to low X, the first snap point joins the edge's
			// higher-X end and the last snap point its lower-X end. The order of SnapPoints2
			// therefore decides how the loop closes.
			if (curve.PointAtStart.X < curve.PointAtEnd.X)
			{
				curve.Reverse();
			}
			if (polyline !=  null && curve != null)
			{
				if (polyline.Count > 0)
				{
					var curve2 = new LineCurve(polyline[0], curve.PointAtStart);
					var curve3 = new LineCurve(polyline[polyline.Count - 1], curve.PointAtEnd);
					var list = new List<Curve>
					{
						curve2,
						curve,
						curve3,
						polyline.ToPolylineCurve()
					};
					for (int i = 0; i < list.Count; i++)
					{
						var xform = Transform.PlanarProjection(Plane.WorldXY);
						list[i].Transform(xform);
					}
					Brep[] array = Brep.CreatePlanarBreps(list, 50.0);
					if (array != null)
					{
						if (array.Length != 0)
						{
							Brep brep = array[0];
							return Math.Round(2.0 * brep.GetArea() / 1000000.0, 3);
						}
						return 0.0;
					}
					return 0.0;
				}
				return 0.0;
			}
			return 0.0;
		}

		/// <summary>
		/// Returns a new list of the points with Z set to 0 by projecting onto world XY. The input
		/// list is not changed.
		/// </summary>
		private static List<Point3d> ProjectToWorldXY(List<Point3d> e) {
            List<Point3d> list = new List<Point3d>();
            var xform = Transform.PlanarProjection(Plane.WorldXY);
            for (int i = 0; i < e.Count; i++)
            {
                Point3d pt = xform * e[i];
                list.Add(pt);
            }
            return list;
        }
		/// <summary>
		/// Empty: CollectPreviewGeometry calls it, but it adds no labels.
		/// </summary>
		private void AddExtraLabels(List<TextLabel> e) { }
		/// <summary>
		/// Bakes each group the preferences select through DrawBreps, with a colour and a
		/// StringTable2 text. Several groups share the same text.
		/// </summary>
		public void BakeSelectedComponents(BakingPreferences preferences)
		{
			var listx = new List<Point3d>();
			var listy = new List<Curve>();
			var listz = new List<Curve>();
			var list = new List<Brep>();
			if (preferences.BakeProfiles)
			{
				var list2 = new List<Curve>();
				list2.AddRange(this.MainCurves);
				list2.AddRange(this.UpperTubes);
				list2.AddRange(this.LowerTubes);
				this.DrawBreps(Color.Orange, list2, StringTable2.GetString470());
			}
			if (preferences.BakePoints)
			{
				var list3 = new List<Point3d>();
				list3.AddRange(this.Anchors);
				list3.AddRange(this.Tips);
				list3.AddRange(this.Supports);
				this.DrawBreps(Color.Orange, list3, StringTable2.GetString469());
			}
			if (preferences.BakeLeadingTube)
			{
				// The tensioned branch reads LeadingPanel2, the untensioned branch reads Spans,
				// MainCurves, RearCurves, SecondaryCurves and TubeBreps.
				if (this.IsTensioned2 == true)
				{
					var list4 = new List<Brep>();
					var list5 = new List<Point3d>();
					var list7 = new List<Curve>();
					var list6 = new List<Curve>();
					list4.AddRange(this.CanopyBreps2);
					this.DrawBreps(Color.LightSeaGreen, list4, StringTable2.GetString22());

					list5.AddRange(FrontSource.GetProjectedPoints());
					DrawBreps(Color.Orange, list5, StringTable2.GetString22());

					// Bakes TensionedCurves2, which ReprojectToPlane never sets, so it contains
					// whatever the caller assigned.
					list6.AddRange(TensionedCurves2);
					list7.Add(LeadingPanel2.RightRail);
					DrawBreps(Color.Brown, list6, StringTable2.GetString22());
					DrawBreps(Color.Purple, list7, StringTable2.GetString22());

					if (LeadingFrameCurves2.Count > 0)
						DrawBreps(Color.Orange, LeadingFrameCurves2, StringTable2.GetString22());
				}
				else
				{
					var list8 = new List<Curve>();
					var list9 = new List<Curve>();
					var list10 = new List<Brep>();
					var list3 = new List<Point3d>();
					list8.AddRange(Spans);
					list8.AddRange(MainCurves);
					list8.AddRange(RearCurves);
					DrawBreps(Color.Brown, list8, StringTable2.GetString22());

					list9.AddRange(SecondaryCurves);
					DrawBreps(Color.Purple, list9, StringTable2.GetString22());

					list10.AddRange(TubeBreps);
					this.DrawBreps(Color.LightCyan, list10, StringTable2.GetString22());
					list3.AddRange(FrontSource.GetProjectedPoints());
					this.DrawBreps(Color.Orange, list3, StringTable2.GetString22());
				}
			}
			if (preferences.BakeCanopy)
			{
				var list10 = new List<Brep>();
				var list3 = new List<Point3d>();
				list10.AddRange(CanopyBreps);
				// Extra strut points are baked with the canopy, matching the e flag of the
				// preview.
				list3.AddRange(MiddleStrut2.ExtraPoints);


				if (flangeCurves.Count > 0)
				{
					DrawBreps(Color.LightGreen, flangeCurves, StringTable2.GetString221());
				}
				DrawBreps(Color.Blue, list3, StringTable2.GetString221());
				DrawBreps(Color.Purple, list10, StringTable2.GetString221());
			}
			if (preferences.BakeTensionedTube)
			{
				if (this.IsTensioned2 == true)
				{
					var list4 = new List<Brep>();
					var list5 = new List<Point3d>();
					var list7 = new List<Curve>();
					var list6 = new List<Curve>();
					list4.AddRange(this.TensionedBreps2);
					DrawBreps(Color.LightSeaGreen, list4, StringTable2.GetString22());

					list5.AddRange(BackSource.GetProjectedPoints());
					DrawBreps(Color.Orange, list5, StringTable2.GetString22());

					// AddRange on SupportCurves2 needs that list to be set first.
					list6.AddRange(SupportCurves2);
					list7.Add(TrailingPanel2.RightRail);
					DrawBreps(Color.Brown, list6, StringTable2.GetString22());
					DrawBreps(Color.Purple, list7, StringTable2.GetString22());
					if (TensionedFrameCurves2.Count > 0)
						DrawBreps(Color.Orange, TensionedFrameCurves2, StringTable2.GetString22());

				}
				else
				{
					
					// The non-tensioned tensioned-tube bake uses the strut breps and the wing
					// curves, guides and frames.
					list.AddRange(StrutBreps2);
					listy.AddRange(WingCurves2);
					listy.AddRange(WingGuides2);
					listy.AddRange(WingFrames2);
					listx.AddRange(BackSource.GetProjectedPoints());

                    DrawBreps(Color.DarkSlateGray, listx, StringTable2.GetString471());
                    DrawBreps(Color.DarkSlateGray, listy, StringTable2.GetString471());
                    DrawBreps(Color.AliceBlue, list, StringTable2.GetString471());
					DrawBreps(Color.Purple, listz, StringTable2.GetString471());
				}

			}
            if (preferences.BakeMiddleStrut)
            {
				var listM = new List<Brep>();
				var listN = new List<Point3d>();
				listM.AddRange(MiddleStrut2.Breps);

				if(MiddleStrut2.Solid != null)
                    listM.Add(MiddleStrut2.Solid);

				listN.AddRange(MiddleStrut2.Points);
                listN.AddRange(MiddleStrut2.AnchorPoints);
				DrawBreps(Color.LightSeaGreen, listM, StringTable2.GetString665());
				DrawBreps(Color.LightSeaGreen, listN, StringTable2.GetString665());

			}


			// Unlike the ct preview, this does not fall back to MiddleStrut2. It bakes only when a
			// tensioned strut exists and has breps.
			if (preferences.BakeTensionedMiddleStrut && TensionedMiddleStrut != null)
            {
				if (TensionedMiddleStrut.Breps?.Count > 0)
                {
					var listQ = new List<Brep>();
					var listR = new List<Point3d>();

					listQ.AddRange(TensionedMiddleStrut.Breps);

					if (TensionedMiddleStrut.Solid != null)
						listQ.Add(TensionedMiddleStrut.Solid);

					listR.AddRange(TensionedMiddleStrut.Points);
					listR.AddRange(TensionedMiddleStrut.AnchorPoints);
					DrawBreps(Color.LightCyan, listQ, StringTable2.GetString666());
					DrawBreps(Color.LightCyan, listR, StringTable2.GetString666());
				}
			}

			if (preferences.BakeWingDetails)
			{
				if (LeftWing2 != null)
				{
					// Wing curves are joined first, so connected segments bake as single curves.
					DrawBreps(Color.White, JoinCurveList(LeftWing2.AxisCurves), StringTable2.GetString667());
                    DrawBreps(Color.Gray, JoinCurveList(LeftWing2.GridCurves), StringTable2.GetString667());
					DrawTextEntities(LeftWing2.Labels, StringTable2.GetString667());

				}

				if (RightWing2 != null)
				{
					DrawBreps(Color.White, JoinCurveList(RightWing2.MainCurves), StringTable2.GetString667());
                    DrawBreps(Color.Gray, JoinCurveList(RightWing2.HatchCurves), StringTable2.GetString667());
					DrawTextEntities(RightWing2.Labels, StringTable2.GetString667());

					foreach (var item2 in RightWing2.CurveGroups)
					{
						this.DrawBreps(item2.Color, JoinCurveList(item2.Curves), StringTable2.GetString667());

					}


				}
			}
		}

		/// <summary>
		/// Returns an empty list for null or empty input. If JoinCurves yields null, it returns a
		/// shallow copy of the input, so the caller always gets a list it can enumerate.
		/// </summary>
		private List<Curve> JoinCurveList(List<Curve> crvs)
		{

			if (crvs == null || crvs.Count == 0)
				return new List<Curve>();

			// Ends within 0.01 model units are joined.
			var joinedCurves = Curve.JoinCurves(crvs, 0.01);
			if (joinedCurves == null)
                return new List<Curve>(crvs);

			return joinedCurves.ToList();

		}
		/// <summary>
		/// Does nothing without Host. The redraw with the conduit disabled draws the views without
		/// it, and the new geometry is then assigned and drawn by the final redraw.
		/// </summary>
		private void UpdateConduit(List<BrepGroup> e, List<Point3d> s, List<Curve> t, List<TextLabel> x, List<CurveGroup> @as) {
            if (this.Host != null)
            {
                this.Host.Enabled = false;
                this.doc.Views.Redraw();
                this.Host.Enabled = true;
                this.Host.BrepGroups = e;
                this.Host.CurveGroups = @as;
                // The overloaded Curves method takes the points, the loose curves and the text
                // labels in turn.
                this.Host.Curves(s);
                this.Host.Curves(t);
                this.Host.Curves(x);

                this.doc.Views.Redraw();
            }
        }
        #endregion
    }
}
