/*
 * Sorts the outer naked edges of a brep panel into categories, using the user strings of whichever
 * source curve each edge overlaps, then offsets every category by its own distance.
 * ClassifyNakedEdges fills the category lists, and BuildOutline reads them. BuildOutline joins the
 * inner-side offsets plus the unlabeled edges into JoinedCurves and keeps the outer-side offsets
 * as PendingCurves. PullCurvesToFaces works separately: it projects the reference curves onto each
 * brep face and carries their user strings across. TranslateAll shifts the placed geometry in XY,
 * and DisplayAll draws it: edges and offsets in green, the outline in red, anchors in blue, and a
 * text label inside the outline's bounding box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using App.Resources;
using Canopy;

namespace App.Caching
{
    /// <summary>
    /// Calls CurveHelper members such as DrawBreps, DrawTextInBox, DrawCurve and LabelToColor.
    /// </summary>
    public class PanelLayout : CurveHelper
    {
        private Rhino.Geometry.Point3d centroid;
        private double area;
        /// <summary>
        /// Read from RhinoDoc.ActiveDoc once, when the object is created, so a document must be
        /// active at construction; it is the intersection tolerance that ClassifyNakedEdges passes
        /// to HasSufficientOverlap.
        /// </summary>
        private readonly double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

        /// <summary>
        /// Curves whose user strings label the naked edges they overlap; the constructor stores the
        /// caller's list itself, not a copy.
        /// </summary>
        public List<Rhino.Geometry.Curve> SourceCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        /// <summary>
        /// Curves that PullCurvesToFaces projects onto the faces; stored by reference, like
        /// SourceCurves.
        /// </summary>
        public List<Rhino.Geometry.Curve> ReferenceCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        /// <summary>
        /// Drawn in blue by DisplayAll; TranslateAll replaces this list with a new one rather than
        /// editing it.
        /// </summary>
        public List<Rhino.Geometry.Point3d> Anchors { get; set; } = new List<Rhino.Geometry.Point3d>();

        /// <summary>
        /// The constructor duplicates the caller's brep into this property, so translating it
        /// leaves the caller's brep where it was.
        /// </summary>
        public Rhino.Geometry.Brep SourceBrep { get; private set; }

        public List<Rhino.Geometry.Curve> NakedCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        /// <summary>
        /// Filled by PullCurvesToFaces, which appends to it without clearing it first.
        /// </summary>
        public List<Rhino.Geometry.Curve> PulledCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        /// <summary>
        /// ClassifyNakedEdges fills the seam, fold and cut lists through AssignByLabel, and the
        /// left, right and top lists from the second user string.
        /// </summary>
        public List<Rhino.Geometry.Curve> SeamCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        public List<Rhino.Geometry.Curve> FoldCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        public List<Rhino.Geometry.Curve> CutCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        public List<Rhino.Geometry.Curve> RightCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        public List<Rhino.Geometry.Curve> LeftCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        public List<Rhino.Geometry.Curve> TopCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        /// <summary>
        /// Naked edges whose matched source curve carries neither user string, including edges that
        /// overlap no source curve at all; BuildOutline adds them to the outline without offsetting
        /// them.
        /// </summary>
        public List<Rhino.Geometry.Curve> UnlabeledCurves { get; private set; } = new List<Rhino.Geometry.Curve>();

        /// <summary>
        /// Recomputed from SourceBrep on every read instead of coming from the private field, so
        /// the value follows the brep after TranslateAll.
        /// </summary>
        public Rhino.Geometry.Point3d Centroid
        {
            get { return AreaMassProperties.Compute(SourceBrep).Centroid; }
            private set { centroid = value; }
        }

        /// <summary>
        /// Set only by BuildOutline: the inner offsets and unlabeled edges, joined and then passed
        /// through CurveCloser.CloseCurves.
        /// </summary>
        public List<Rhino.Geometry.Curve> JoinedCurves { get; private set; }

        /// <summary>
        /// Set only by BuildOutline: the outer-side offsets, left unjoined.
        /// </summary>
        public List<Rhino.Geometry.Curve> PendingCurves { get; private set; }

        /// <summary>
        /// Like Centroid, this recomputes the area from the current SourceBrep on each read.
        /// </summary>
        public double Area
        {
            get { return AreaMassProperties.Compute(SourceBrep).Area; }
            private set { area = value; }
        }

        /// <summary>
        /// When this is above zero, DisplayAll appends the number to the label text; at zero or
        /// below it uses a fixed string instead.
        /// </summary>
        public int Copies { get; set; }

        /// <summary>
        /// Offset distances for each category, used by BuildOutline; a category whose offset is
        /// zero is neither offset nor drawn by DisplayAll.
        /// </summary>
        public double SeamOffset { get; set; } = 10.0;

        public double CutOffset { get; set; } = 5.0;

        public double FoldOffset { get; set; } = 2.0;

        public double LeftOffset { get; set; } = 12.0;

        public double RightOffset { get; set; } = 18.0;

        /// <summary>
        /// Has no initializer, so it starts at zero: top edges then go into the outline as they
        /// are, and DisplayAll skips them.
        /// </summary>
        public double TopOffset { get; set; }

        /// <summary>
        /// Drawn by DisplayAll in the same green as the edges, and shifted by TranslateAll through
        /// a replacement list.
        /// </summary>
        public List<Rhino.Geometry.Point3d> ExtraPoints { get; set; } = new List<Rhino.Geometry.Point3d>();


        /// <summary>
        /// innerRed becomes SourceCurves and innerBlue becomes ReferenceCurves; only the brep is
        /// duplicated.
        /// </summary>
        public PanelLayout(Brep outer, List<Curve> innerRed, List<Curve> innerBlue)
        {
            this.SourceCurves = innerRed;
            this.ReferenceCurves = innerBlue;
            this.SourceBrep = outer.DuplicateBrep();
        }

        public void ClassifyNakedEdges()
        {
            this.SeamCurves = new List<Rhino.Geometry.Curve>();
            this.FoldCurves = new List<Rhino.Geometry.Curve>();
            this.CutCurves = new List<Rhino.Geometry.Curve>();
            this.RightCurves = new List<Rhino.Geometry.Curve>();
            this.LeftCurves = new List<Rhino.Geometry.Curve>();
            this.TopCurves = new List<Rhino.Geometry.Curve>();
            // The minimum summed overlap length an edge needs before it takes a source curve's
            // labels.
            double num = 5.0;
            // The arguments ask for outer naked edges only, not inner ones; a brep with none
            // leaves all category lists empty.
            Rhino.Geometry.Curve[] array = this.SourceBrep.DuplicateNakedEdgeCurves(true, false);
            if (array == null || array.Length == 0)
                return;
            foreach (Rhino.Geometry.Curve curve in array)
            {
                string userString = (string)null;
                string userString2 = (string)null;
                // The first source curve with enough overlap wins and the loop stops there, so the
                // order of SourceCurves decides which curve labels an edge that overlaps several.
                foreach (Rhino.Geometry.Curve curve2 in this.SourceCurves)
                {
                    if (HasSufficientOverlap(curve, curve2, num, this.tolerance))
                    {
                        userString = curve2.GetUserString(StringTable2.GetString418());
                        userString2 =curve2.GetUserString(StringTable2.GetString497());
                        break;
                    }
                }
                // The first user string takes precedence, and the second is checked only when the
                // first is absent; a first string that AssignByLabel does not recognise leaves the
                // edge in no list at all.
                if (userString != null)
                {
                     LabelToColor(userString);
                    if (userString != null)
                        this.AssignByLabel(curve, userString);
                }
                else if (userString2 != null)
                {
                    // A second string that matches none of the three values also leaves the edge
                    // in no list.
                    if (userString2 == StringTable2.GetString500())
                        this.LeftCurves.Add(curve);
                    else if (userString2 == StringTable2.GetString499())
                        this.RightCurves.Add(curve);
                    else if (userString2 == StringTable2.GetString501())
                        this.TopCurves.Add(curve);
                }
                else
                {
                    this.UnlabeledCurves.Add(curve);
                }
            }
        }

        /// <summary>
        /// Pulls each reference curve onto every face with tolerance 0.1, so one curve can yield
        /// several pieces. Each piece receives the reference curve's user strings, which lets
        /// DisplayAll colour it by the first one.
        /// </summary>
        public void PullCurvesToFaces()
        {
            for (int index1 = 0; index1 < this.ReferenceCurves.Count; ++index1)
            {
                string userString1 = this.ReferenceCurves[index1].GetUserString(StringTable2.GetString418());
                string userString2 = this.ReferenceCurves[index1].GetUserString(StringTable2.GetString497());
                if (this.SourceBrep.Faces.Count > 0)
                {
                    for (int index2 = 0; index2 < this.SourceBrep.Faces.Count; ++index2)
                    {
                        if (this.SourceBrep.Faces[index2] != null)
                        {
                            foreach (Rhino.Geometry.Curve crv in this.ReferenceCurves[index1].PullToBrepFace(this.SourceBrep.Faces[index2], 0.1))
                            {
                                crv.SetUserString(StringTable2.GetString418(), userString1);
                                if (userString2 != null)
                                    crv.SetUserString(StringTable2.GetString497(), userString2);
                                this.PulledCurves.Add(crv);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps three label values to the seam, fold and cut lists; any other value is ignored.
        /// </summary>
        private void AssignByLabel(Rhino.Geometry.Curve curve, string colorInfo)
        {
            if (colorInfo == StringTable2.GetString421())
            {
                this.SeamCurves.Add(curve);
            }
            else
            {
                if (colorInfo != StringTable2.GetString422())
                {
                    if (colorInfo != StringTable2.GetString423())
                        return;
                    this.CutCurves.Add(curve);
                    return;
                }
                this.FoldCurves.Add(curve);
            }
        }

        /// <summary>
        /// Reads the classified lists, so ClassifyNakedEdges must run first. DisplayAll draws both
        /// results, so this method must run before DisplayAll.
        /// </summary>
        public void BuildOutline()
        {
            List<Rhino.Geometry.Curve> innerCurves = new List<Rhino.Geometry.Curve>();
            List<Rhino.Geometry.Curve> outerCurves = new List<Rhino.Geometry.Curve>();
            this.AddOffsetCurves(innerCurves, outerCurves, this.SeamCurves, this.SeamOffset);
            this.AddOffsetCurves(innerCurves, outerCurves, this.FoldCurves, this.FoldOffset);
            this.AddOffsetCurves(innerCurves, outerCurves, this.CutCurves, this.CutOffset);
            this.AddOffsetCurves(innerCurves, outerCurves, this.LeftCurves, this.LeftOffset);
            this.AddOffsetCurves(innerCurves, outerCurves, this.RightCurves, this.RightOffset);
            this.AddOffsetCurves(innerCurves, outerCurves, this.TopCurves, this.TopOffset);
            for (int index = 0; index < this.UnlabeledCurves.Count; ++index)
                innerCurves.Add(this.UnlabeledCurves[index]);
            // Joins with tolerance 0.01; a null or empty result leaves curveList empty instead of
            // throwing.
            Rhino.Geometry.Curve[] curveArray = Rhino.Geometry.Curve.JoinCurves(innerCurves, 0.01);
            List<Rhino.Geometry.Curve> curveList = new List<Rhino.Geometry.Curve>();
            if (curveArray != null && curveArray.Length != 0)
                curveList.AddRange(curveArray);
            this.JoinedCurves = CurveCloser.CloseCurves(curveList, 400.0, false);
            this.PendingCurves = outerCurves;
        }

        private void AddOffsetCurves(
          List<Rhino.Geometry.Curve> generatedInner,
          List<Rhino.Geometry.Curve> generatedOuter,
          List<Rhino.Geometry.Curve> inputCurveToOffset,
          double offsetDist)
        {
            // Joins the category first so that a chain of edges is offset as one curve, then drops
            // pieces of length 0.1 or less.
            Rhino.Geometry.Curve[] curveArray1 = Rhino.Geometry.Curve.JoinCurves(inputCurveToOffset, 0.01);
            List<Rhino.Geometry.Curve> curveList1 = new List<Rhino.Geometry.Curve>();
            foreach (Rhino.Geometry.Curve curve in curveArray1)
            {
                if (curve.GetLength() > 0.1)
                    curveList1.Add(curve);
            }
            for (int index = 0; index < curveList1.Count; ++index)
            {
                // A zero or negative distance skips offsetting: the joined curve goes to the inner
                // list and nothing goes to the outer list.
                if (offsetDist > 0.0)
                {
                    List<Rhino.Geometry.Curve> curveList2;
                    // Offsets to both sides, once with +offsetDist and once with -offsetDist,
                    // using the same 0.5 argument both times.
                    nativeUnrolligClassses.Utility.OffsetCurves(curveList1[index], out curveList2, 0.5, offsetDist);
                    List<Rhino.Geometry.Curve> curveList3;
                    nativeUnrolligClassses.Utility.OffsetCurves(curveList1[index], out curveList3, 0.5, -offsetDist);
                    // When IsFirstLongerOnBrep returns true for the +offset set, the -offset set
                    // counts as inner and the +offset set as outer; otherwise the two swap. For
                    // example, with SeamOffset 10, one 10-unit side joins the outline and the
                    // other goes to PendingCurves.
                    if (CurveHelper.IsFirstLongerOnBrep(curveList2, curveList3, this.SourceBrep))
                    {
                        generatedInner.AddRange(curveList3);
                        generatedOuter.AddRange(curveList2);
                    }
                    else
                    {
                        generatedInner.AddRange(curveList2);
                        generatedOuter.AddRange(curveList3);
                    }
                }
                else
                    generatedInner.Add(curveList1[index]);
            }
        }

        /// <summary>
        /// Adds up the length of curveA inside each overlap event and compares the total with
        /// minLength; point crossings add nothing. For example, overlaps of 3.0 and 2.5 give 5.5,
        /// which passes the 5.0 that ClassifyNakedEdges uses, while a single 4.0 overlap fails. No
        /// intersections at all returns false.
        /// </summary>
        public static bool HasSufficientOverlap(
          Rhino.Geometry.Curve curveA,
          Rhino.Geometry.Curve curveB,
          double minLength,
          double tolerance)
        {
            Rhino.Geometry.Intersect.CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(curveA, curveB, tolerance, tolerance);
            double num1 = 0.0;
            if (intersections == null || intersections.Count == 0)
                return false;
            foreach (Rhino.Geometry.Intersect.IntersectionEvent intersectionEvent in intersections)
            {
                if (intersectionEvent.IsOverlap)
                {
                    Rhino.Geometry.Interval overlapA = intersectionEvent.OverlapA;
                    // Trim can return null, and that overlap then adds nothing to the total.
                    Rhino.Geometry.Curve curve = curveA.Trim(overlapA);
                    if (curve != null)
                        num1 += curve.GetLength();
                }
            }
            return num1 >= minLength;
        }

        /// <summary>
        /// Moves the brep and every classified and pulled curve in place by the XY vector.
        /// JoinedCurves, PendingCurves, SourceCurves and ReferenceCurves are not moved.
        /// </summary>
        public void TranslateAll(double xOffsetPost, double yOffsetPost)
        {
            this.SourceBrep.Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.PulledCurves.Count; ++index)
                this.PulledCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.SeamCurves.Count; ++index)
                this.SeamCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.FoldCurves.Count; ++index)
                this.FoldCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.CutCurves.Count; ++index)
                this.CutCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.LeftCurves.Count; ++index)
                this.LeftCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.RightCurves.Count; ++index)
                this.RightCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.TopCurves.Count; ++index)
                this.TopCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            for (int index = 0; index < this.UnlabeledCurves.Count; ++index)
                this.UnlabeledCurves[index].Translate(new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            // Point3d is a value type, so the shifted points go into new lists that replace the
            // old ones; anything still holding an old list keeps the unshifted points.
            List<Rhino.Geometry.Point3d> point3dList1 = new List<Rhino.Geometry.Point3d>();
            for (int index = 0; index < this.Anchors.Count; ++index)
                point3dList1.Add(this.Anchors[index] + new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            this.Anchors = point3dList1;
            List<Rhino.Geometry.Point3d> point3dList2 = new List<Rhino.Geometry.Point3d>();
            for (int index = 0; index < this.ExtraPoints.Count; ++index)
                point3dList2.Add(this.ExtraPoints[index] + new Rhino.Geometry.Vector3d(xOffsetPost, yOffsetPost, 0.0));
            this.ExtraPoints = point3dList2;
        }

        /// <summary>
        /// Every draw call passes the same final string argument; the colour FromArgb(255, 0, 255,
        /// 0) is opaque green.
        /// </summary>
        internal void DisplayAll()
        {
            if (this.SeamOffset != 0.0)
                this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.SeamCurves, StringTable2.GetString472());
            if (this.FoldOffset != 0.0)
                this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.FoldCurves, StringTable2.GetString472());
            if (this.CutOffset != 0.0)
                this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.CutCurves, StringTable2.GetString472());
            if (this.RightOffset != 0.0)
                this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.RightCurves, StringTable2.GetString472());
            if (this.LeftOffset != 0.0)
                this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.LeftCurves, StringTable2.GetString472());
            if (this.TopOffset != 0.0)
                this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.TopCurves, StringTable2.GetString472());
            // Each pulled curve takes its colour from its first user string through LabelToColor.
            for (int index = 0; index < this.PulledCurves.Count; ++index)
            {
                string userString = this.PulledCurves[index].GetUserString(StringTable2.GetString418());
                CurveHelper.DrawCurve(LabelToColor(userString), this.PulledCurves[index], StringTable2.GetString472());
            }
            // Needs BuildOutline to have set PendingCurves and JoinedCurves.
            this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.PendingCurves, StringTable2.GetString472());
            this.DrawBreps(Color.Red, this.JoinedCurves, StringTable2.GetString472());
            // The label sits in the union of the outline curves' bounding boxes; because the union
            // starts from BoundingBox.Empty, the first Union simply takes that curve's box.
            if (this.JoinedCurves != null && this.JoinedCurves.Count > 0)
            {
                string documentName = CurveHelper.GetDocumentShortName();
                Rhino.Geometry.BoundingBox union = BoundingBox.Empty;
                foreach (Rhino.Geometry.Curve curve in this.JoinedCurves)
                    {   union.Union(curve.GetBoundingBox(true));
                }
                // With Copies above zero the count follows a prefix; otherwise a fixed string is
                // used.
                string str = this.Copies > 0 ? StringTable2.GetString305() + this.Copies.ToString() : StringTable2.GetString102();
                this.DrawTextInBox(union, documentName + StringTable2.GetString696() + str, StringTable2.GetString472());
            }
            if (this.Anchors.Count > 0)
                this.DrawBreps(Color.Blue, this.Anchors, StringTable2.GetString472());
            // Extra points are drawn last, and only when the list has any.
            if (this.ExtraPoints.Count <= 0)
                return;
            this.DrawBreps(Color.FromArgb(byte.MaxValue, (byte)0, byte.MaxValue, (byte)0), this.ExtraPoints, StringTable2.GetString472());
        }
    }
}
