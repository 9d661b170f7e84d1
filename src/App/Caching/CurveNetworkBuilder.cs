/*
 * Lays out a chain of surface pieces side by side and collects the curves and points attached to
 * them. Build wraps each brep in Breps as a BrepPointSet unit and pulls each curve in Curves onto
 * the units' first faces. It then sorts the units and places each one against its neighbour,
 * either by corner matching or by closest-vertex steps, depending on ReverseOrder. Finally it
 * joins copies of the unit breps, rebuilds every boundary curve into NakedEdges and gathers the
 * unit points. The Units list is shared state that every step reads and changes, so the order of
 * steps in Build matters; Translate3, Rotate3 and Mirror then move all results together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Canopy;

using App.Resources;
using System.ComponentModel.Design;

namespace App.Caching
{
    /// <summary>
    /// Построение сети кривых по набору граней-слоев.
    /// </summary>
    public class CurveNetworkBuilder : CurveHelper
    {
        /// <summary>
        /// Исходные грани-слои.
        /// </summary>
        public List<BrepPointSet> Units { get; set; } = new List<BrepPointSet>();

        /// <summary>
        /// Исходные кривые-линии.
        /// </summary>
        public List<Curve> Curves { get; set; } = new List<Curve>();

        public List<Point3d> Points { get; set; } = new List<Point3d>();

        public List<Point3d> Anchors { get; set; } = new List<Point3d>();

        public List<string> Labels { get; set; } = new List<string>();

        public List<AlignmentStep> Steps { get; set; } = new List<AlignmentStep>();

        public List<Brep> Breps { get; set; } = new List<Brep>();

        public List<Point3d> JoinPoints { get; private set; }

        public List<Point3d> BlendPoints { get; private set; }

        public Point3d Pivot { get; private set; }

        public List<Brep> JoinedBreps { get; private set; }

        public List<Curve> LinkCurves { get; private set; }

        public Point3d Centroid { get; private set; }

        public List<Curve> ProfileCurves { get; private set; } = new List<Curve>();

        public List<Curve> EndCurves { get; private set; } = new List<Curve>();

        public List<Curve> NakedEdges { get; private set; }

        public List<Curve> ExtraCurves { get; set; } = new List<Curve>();

        public bool ReverseOrder { get; set; }

        public bool IsPlanar { get; set; }

        public bool UsePullToFace { get; set; }

        /// <summary>
        /// Read once, from the document active when the type is first used, and shared by all
        /// instances; it is the pull tolerance and also the basis of the skip threshold in
        /// ComputeStep.
        /// </summary>
        private static double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

        public CurveNetworkBuilder( bool e = false )
        {
            // ReverseOrder picks the placement method in Build and is copied to IsClosed on units
            // added through the AddUnit overloads that take point lists.
            ReverseOrder = e;
        }
        public void Build(bool e = false)
        {
            // The flag here sets IsClosed only on the units created from Breps, separately from
            // ReverseOrder.
            AssembleUnits(e);
            SortUnits();
            if (ReverseOrder)
            {
                // Closest-vertex alignment that moves earlier units onto later ones; the other
                // branch moves each next unit onto the previous one by corners.
                ComputeSteps();
            }
            else
            {
                AlignUnits();
            }
            // The join gap is fixed at 50 model units, well above the default of JoinUnits.
            JoinUnits(50);
            RebuildCurves();
            CollectPoints();
        }

        /// <summary>
        /// Pair of points from two units; Distance is computed once in the constructor, so setting
        /// StartPoint or EndPoint later does not update it. Sorting a list of pairs orders them by
        /// ascending distance.
        /// </summary>
        public class PointPair: IComparable<PointPair>
        {
            public double Distance;
            public Point3d StartPoint { get; set; }
            public Point3d EndPoint { get; set; }
            public PointPair(Point3d e, Point3d s)
            {
                StartPoint = e;
                EndPoint = s;
                Distance = StartPoint.DistanceTo(EndPoint);
            }
            public int CompareTo(PointPair e)
            {
                return Distance.CompareTo(e.Distance);
            }
        }

        /// <summary>
        /// Сбор точек и подписей всех граней.
        /// </summary>
        private void CollectPoints()
        {
            // Points is replaced with a new list, while Anchors and Labels are appended to.
            Points = new List<Point3d>();
            for( int i = 0 ; i < Units.Count ; i++ )
            {
                if( Units[i].ProjectedPoints.Count > 0 )
                {
                    Points.AddRange(Units[i].ProjectedPoints);
                }
                // Labels are taken only from units that have secondary points, so Labels stays
                // index-aligned with Anchors as long as each unit's label list matches its own
                // secondary points.
                if( Units[i].SecondaryPoints.Count > 0 )
                {
                    Anchors.AddRange(Units[i].SecondaryPoints);
                    Labels.AddRange(Units[i].Labels);
                }
            }
        }
        /// <summary>
        /// Обработка кривых. Nurbs кривые дискретизированы.
        /// </summary>
        private void RebuildCurves()
        {
            // CollectAllCurves returns a new list, so assigning rebuilt curves into it replaces
            // nothing in the units' BoundaryCurves; the units keep the unrebuilt curves.
            List<Curve> curves = CollectAllCurves();

            if ( curves.Count != 0)
            {
                for (int i = 0; i < curves.Count; i++)
                {
                    string firstValue = curves[i].GetUserString(StringTable2.GetString418());
                    string secondValue = curves[i].GetUserString(StringTable2.GetString497());
                    // Rebuild returns a new curve with 50 control points and the same degree,
                    // preserving end tangents; the new curve has no user strings, so the two
                    // values read above are written back onto it.
                    curves[i] = curves[i].Rebuild(50, curves[i].Degree, true);
                    if (firstValue != null)
                    {
                        curves[i].SetUserString(StringTable2.GetString418(), firstValue);
                    }
                    if (secondValue != null)
                    {
                        curves[i].SetUserString(StringTable2.GetString497(), secondValue);
                    }
                }
            }

            // Only assigned here, so NakedEdges stays null until Build reaches this step.
            NakedEdges = curves;
        }
        public List<Curve> CollectAllCurves()
        {
            List<Curve> curves = new List<Curve>();
            // Curves come out grouped unit by unit, in the current order of Units.
            for( int i = 0 ; i < Units.Count; i++ )
            {
                for( int u = 0 ; u < Units[i].BoundaryCurves.Count; u++ )
                {
                    curves.Add(Units[i].BoundaryCurves[u]);
                }
            }
            return curves;
        }
        /// <summary>
        /// Сборка массива.
        /// </summary>
        private void AssembleUnits( bool e)
        {
            for( int i = 0; i < Breps.Count; i++ )
            {
                BrepPointSet unit = new BrepPointSet(Breps[i]);
                unit.IsClosed = e;
                Units.Add(unit);
            }
            // Needs units to exist first, which is why the BrepPointSets are built before the
            // curves are pulled.
            if( !UsePullToFace )
            {
                PullCurvesToBestFace();
            }
            else
            {
                PullCurvesToAllFaces();
            }
        }
        /// <summary>
        /// Отдельный сбор массива.
        /// </summary>
        private void PullCurvesToAllFaces()
        {

            // Each curve is pulled onto face 0 of every unit, so one curve can add pieces to
            // several units; the pieces are not joined.
            for (int i = 0; i < Curves.Count; ++i)
            {
                for (int u = 0; u < Units.Count; ++u)
                {
                    Curve curve = Curves[i];
                    string firstValue = curve.GetUserString(StringTable2.GetString418());
                    string secondValue = curve.GetUserString(StringTable2.GetString497());
                    foreach (Curve pulled in curve.PullToBrepFace(Units[u].SourceBrep.Faces[0], tolerance))
                    {
                        // Pieces of length 1.5 or less (model units) are dropped.
                        if (pulled.GetLength() > 1.5)
                        {
                            if (firstValue != null)
                            {
                                pulled.SetUserString(StringTable2.GetString418(), firstValue);
                            }
                            if (secondValue != null)
                            {
                                pulled.SetUserString(StringTable2.GetString497(), secondValue);
                            }
                            Units[u].BoundaryCurves.Add(pulled);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Отдельный сбор массива.
        /// </summary>
        private void PullCurvesToBestFace()
        {
            for (int i = 0; i < Curves.Count; ++i)
            {
                List<double> lengths = new List<double>();
                List<Curve> curves = new List<Curve>();
                Curve[] pieces = null;
                Curve curve = Curves[i];
                string firstValue = curve.GetUserString(StringTable2.GetString418());
                string secondValue = curve.GetUserString(StringTable2.GetString497());
                // For each unit, sums the length of all pieces pulled onto its first face;
                // faceCurves is kept only when the sum is strictly greater than every earlier sum,
                // so on a tie the first unit wins.
                for (int u = 0; u < Units.Count; ++u)
                {
                    pieces = curve.PullToBrepFace(Units[u].SourceBrep.Faces[0], tolerance);
                    double length = 0;
                    List<Curve> faceCurves = new List<Curve>();
                    if (pieces.Length != 0)
                    {
                        foreach (Curve piece in pieces)
                        {
                            length += piece.ToNurbsCurve().GetLength();
                            faceCurves.Add(piece);
                        }
                    }
                    // DefaultIfEmpty(0) makes the first unit compare against 0, so a unit with
                    // zero pulled length is never chosen.
                    if (length > lengths.DefaultIfEmpty(0).Max())
                    {
                        curves = faceCurves;
                    }
                    
                    lengths.Add(length);
                }

                // определение грани с наибольшей длиной проекции
                double maxLength = 0;
                // Picks the same unit as the selection above, the first one with the strictly
                // largest length; for lengths 3, 7, 7 that is index 1. If every length is 0 the
                // index stays 0 but curves is empty, so nothing is added.
                int bestIndex = 0;
                for (int k = 0; k < lengths.Count; k++)
                {
                    if (lengths[k] > maxLength)
                    {
                        maxLength = lengths[k];
                        bestIndex = k;
                    }
                }
                // The winning pieces are joined before being stored, so one source curve may give
                // one or more joined curves, all on a single unit.
                Curve[] joined = Curve.JoinCurves(curves);
                foreach (Curve joinedCurve in joined)
                {
                    if (firstValue != null)
                    {
                        joinedCurve.SetUserString(StringTable2.GetString418(), firstValue);
                    }
                    if (secondValue != null)
                    {
                        joinedCurve.SetUserString(StringTable2.GetString497(), secondValue);
                    }
                    Units[bestIndex].BoundaryCurves.Add(joinedCurve);
                }
            }
        }
        /// <summary>
        /// Порядок сдвига гребенок
        /// </summary>
        private bool SortUnits()
        {
            // Ordering comes from BrepPointSet's own comparison; the placement steps below depend
            // on this order.
            Units.Sort();
            if( Units.Count > 0 )
            {
                // Pivot is the centre of the first sorted unit's bounding box and is left
                // unchanged when there are no units.
                Pivot = Units[0].SourceBrep.GetBoundingBox(true).PointAt( 0.5, 0.5, 0.5 );
            }
            return true;
        }
        /// <summary>
        /// Сдвиг гребенок между собой
        /// </summary>
        private void AlignUnits()
        {
            // Runs front to back, so unit i is already placed when unit i+1 is attached to it.
            for( int i = 0 ; i < Units.Count - 1 ; i++ )
            {
                // Only the X and Y of the offset are used, so Z differences between units are left
                // as they are; the next unit's FirstCorner is moved onto this unit's SecondCorner.
                Vector3d offset = Units[  i].SecondCorner - Units[i + 1].FirstCorner;
                Units[i + 1].Translate2( offset.X, offset.Y);
                var current = Units[  i].FourthCorner - Units[i].SecondCorner;
                var next = Units[i + 1].ThirdCorner - Units[i + 1].FirstCorner;
                current.Unitize();
                next.Unitize();
                // Directions are angles in the XY plane; their difference turns the next unit's
                // First-to-Third edge parallel to this unit's Second-to-Fourth edge.
                double currentAngle = Math.Atan2(current.Y, current.X);
                double nextAngle = Math.Atan2(next.Y, next.X);
                var angle= currentAngle - nextAngle;
                // Rotates about the next unit's FirstCorner as read after the translation above.
                Units[i+1].Rotate2(angle,Units[i+1].FirstCorner);
                
            }
        }
        /// <summary>
        /// Вычисление шагов выравнивания между соседними гранями.
        /// </summary>
        private bool ComputeSteps()
        {
            // With fewer than two units there is no pair to align, and JoinPoints and BlendPoints
            // are left unset.
            if (Units.Count < 2)
            {
                return false;
            }
            JoinPoints = new List<Point3d>();
            BlendPoints = new List<Point3d>();
            List<AlignmentStep> steps = new List<AlignmentStep>();
            for (int i = 1; i < Units.Count; i++)
            {
                // Step i-1 compares unit i (start points of the pairs) with unit i-1 (end points),
                // so the step list always has one entry fewer than Units.
                AlignmentStep step = ComputeStep(Units[i].VertexPoints, Units[i - 1].VertexPoints);
                steps.Add(step);
            }
            ApplySteps(steps);
            return true;
        }

        /// <summary>
        /// Moves every result in XY by (e, s). JoinedBreps and NakedEdges are only set by Build, so
        /// Build must run first.
        /// </summary>
        public void Translate3( double e, double s )
        {
            for( int i = 0 ; i < Units.Count ; ++i )
            {
                Units[i].Translate2(e, s);
            }
            for( int i = 0 ; i < JoinedBreps.Count ; ++i )
            {
                JoinedBreps[i].Translate(e, s, 0);
            }
            for( int i = 0 ; i < NakedEdges.Count ; ++i )
            {
                NakedEdges[i].Translate(e, s, 0);
            }
            for( int i = 0 ; i < Points.Count ; ++i )
            {
                // Adding a Point3d adds the coordinates, acting as a translation by (e, s, 0).
                Points[i] = Points[i] + new Point3d(e, s, 0);
            }
            for( int i = 0 ; i < Anchors.Count ; ++i )
            {
                Anchors[i] = Anchors[i] + new Point3d(e, s, 0);
            }
        }

        /// <summary>
        /// Rotates by s radians about axis t through e. Units use their own Rotate2 with only the
        /// angle and centre, while breps, edges and points use the full axis; the two agree when t
        /// is the Z axis.
        /// </summary>
        public void Rotate3( Point3d e, double s, Vector3d t )
        {
            Transform x = Transform.Rotation(s, t, e);
            for( int i = 0 ; i < Units.Count ; ++i )
            {
                Units[i].Rotate2(s, e);
            }
            for( int i = 0 ; i < JoinedBreps.Count ; ++i )
            {
                JoinedBreps[i].Rotate(s, t, e);
            }
            for( int i = 0 ; i < NakedEdges.Count ; ++i )
            {
                NakedEdges[i].Rotate(s, t, e);
            }
            for( int i = 0 ; i < Points.Count ; ++i )
            {
                Points[i] = x * Points[i];
            }
            for( int i = 0 ; i < Anchors.Count ; ++i )
            {
                Anchors[i] = x * Anchors[i];
            }
        }

        /// <summary>
        /// Reflects all results in plane e with one transform; like the other movers it needs Build
        /// to have run.
        /// </summary>
        public void Mirror( Plane e )
        {
            Transform s = Transform.Mirror(e);
            for( int i = 0 ; i < Units.Count ; ++i )
            {
                Units[i].Transform2(s);
            }
            for( int i = 0 ; i < JoinedBreps.Count ; ++i )
            {
                JoinedBreps[i].Transform(s);
            }
            for( int i = 0 ; i < NakedEdges.Count ; ++i )
            {
                NakedEdges[i].Transform(s);
            }
            for( int i = 0 ; i < Points.Count ; ++i )
            {
                Points[i] = s * Points[i];
            }
            for( int i = 0 ; i < Anchors.Count ; ++i )
            {
                Anchors[i] = s * Anchors[i];
            }
        }

        private AlignmentStep ComputeStep( List<Point3d> e, List<Point3d> s )
        {
            AlignmentStep t = new AlignmentStep();
            List<PointPair> x = BuildPairs(e, s);

            // More than two pairs are required, so FindClosestPairs can read the two shortest;
            // with vertex lists of 2 and 1 points there are only 2 pairs and the step is skipped.
            if( x.Count > 2 )
            {
                PointPair first;
                PointPair second;
                FindClosestPairs(x, out first, out second);
                t = ComputeStep(first, second);
            }
            else
            {
                t.Skipped = true;
            }

            return t;
        }

        /// <summary>
        /// One placement step: Pivot and Angle for a rotation, then Offset for a translation;
        /// Skipped means leave the units where they are.
        /// </summary>
        public struct AlignmentStep
        {
            public bool Skipped;
            public Vector3d Offset;
            public double Angle;
            public Point3d Pivot;
        }
        /// <summary>
        /// Метод-обертка для сравнения массива курсорных точек граней.
        /// </summary>
        /// <param name="e">Список Point3d.</param>
        /// <param name="s">Список Point3d.</param>
        /// <returns>Возвращает список пар точек PointPair.</returns>

        private List<PointPair> BuildPairs( List<Point3d> e, List<Point3d> s )
        {
            List<PointPair> t = new List<PointPair>();
            // Builds every combination, so vertex lists of sizes 4 and 4 give 16 pairs.
            for( int i = 0 ; i < e.Count ; i++ )
            {
                for( int u = 0 ; u < s.Count ; u++ )
                {
                    PointPair x = new PointPair(e[i], s[u]);
                    t.Add(x);
                }
            }
            return t;
        }
        /// <summary>
        /// Метод для поиска минимальных растояний между курсорными точками массива.
        /// </summary>
        /// <param name="e">Список пар точек PointPair.</param>
        /// <param name="s">Начальная пара точек PointPair.</param>
        /// <param name="t">Конечная пара точек PointPair.</param>

        private void FindClosestPairs( List<PointPair> e, out PointPair s, out PointPair t )
        {

            // Sorts the caller's list in place by distance, then keeps the two shortest pairs.
            e.Sort();

            //минимальная точка

            if( e[0].StartPoint.Y > e[1].StartPoint.Y )
            {
                // The shortest pair goes to s only when its start point is higher in Y; on equal Y
                // the second shortest becomes s.
                s = e[0];
                t = e[1];
            }
            else
            {
                s = e[1];
                t = e[0];
            }
        }
        /// <summary>
        /// Метод для вычисления угла между гранями.
        /// </summary>
        /// <param name="e">Начальная пара точек PointPair.</param>
        /// <param name="s">Конечная пара точек PointPair.</param>

        private AlignmentStep ComputeStep( PointPair e, PointPair s )
        {
            AlignmentStep t = new AlignmentStep();
            // When both matched point pairs already lie within half the tolerance of each other,
            // the units are treated as aligned.
            if( e.Distance < tolerance / 2d && s.Distance < tolerance / 2d )
            {
                t.Skipped = true;
                return t;
            }
            // Vector from the second pair's point on the earlier unit to its point on the later
            // unit; after rotating about that earlier point, this translation puts it onto the
            // later one.
            t.Offset = s.StartPoint - s.EndPoint;
            Vector3d u = e.StartPoint - s.StartPoint;
            Vector3d x = e.EndPoint - s.EndPoint;
            // Angle that turns the earlier unit's edge between the matched points into line with
            // the later unit's edge.
            double angle = AngleBetween(x, u);
            t.Angle = angle;
            t.Pivot = s.EndPoint;
            return t;
        }
        /// <summary>
        /// Метод для взаимного упорядочивания граней по вычисленным шагам.
        /// </summary>
        /// <param name="e">Список шагов AlignmentStep.</param>

        private bool ApplySteps( List<AlignmentStep> e )
        {
            // Applies nothing and returns false unless there is exactly one step per neighbouring
            // pair of units.
            if( e.Count + 1 == Units.Count )
            {
                for( int i = 0 ; i < e.Count ; i++ )
                {
                    if( e[i].Skipped == false )
                    {
                        // Step i moves units 0 to i together, so earlier units gather onto later
                        // ones; with 3 units, step 0 moves unit 0 and step 1 moves units 0 and 1.
                        for( int u = 0 ; u <= i ; u++ )
                        {
                            // Rotation comes before translation because the pivot is a point on
                            // the unit being moved and must still be in place when the rotation is
                            // applied.
                            Units[u].Rotate2(e[i].Angle, e[i].Pivot);
                            Units[u].Translate2(e[i].Offset.X, e[i].Offset.Y);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Метод для вычисления угла, образованного между двумя векторами, по формуле: 
        /// Угол = Atan2(Y2, X2) - Atan2(Y1, X1)
        /// </summary>
        /// <param name="e">Вектор 1 (x1,y1,z1).</param>
        /// <param name="s">Вектор 2 (x2,y2,z2).</param>
        /// <returns>Возвращает число типа double. Угол, образованный между двумя векторами</returns>

        private double AngleBetween( Vector3d e, Vector3d s )
        {
            // Copies are unitized so the caller's vectors are not changed.
            Vector3d t = new Vector3d(e);
            Vector3d x = new Vector3d(s);
            t.Unitize();
            x.Unitize();
            // Only X and Y are used. The result is in radians and is not wrapped, so it can lie
            // anywhere between -2π and 2π; for e = (1,0,0) and s = (0,1,0) it is π/2.
            double firstAngle = Math.Atan2(t.Y, t.X);
            double secondAngle = Math.Atan2(x.Y, x.X);
            return secondAngle - firstAngle;
        }
        /// <summary>
        /// Метод для соединения массива гранней.
        /// </summary>
        /// <param name="e">Максимально допустимый зазор (расстояние), который можно заполнить при добавлении поверхностей.</param>

        private void JoinUnits( double e = 10 )
        {
            {
                JoinedBreps = new List<Brep>();
                List<Brep> copies = new List<Brep>();
                for( int i = 0 ; i < Units.Count ; i++ )
                {
                    // Duplicates are joined so each unit's SourceBrep is left as it is.
                    copies.Add(Units[i].SourceBrep.DuplicateBrep());
                }

                if( copies.Count != 0 )
                {
                    Brep[] joined = Brep.JoinBreps(copies, e);
                    for( int i = 0 ; i < joined.Length ; i++ )
                    {
                        JoinedBreps.Add(joined[i]);
                    }
                    // Centroid is set only when everything joins into a single brep; otherwise it
                    // keeps its previous value.
                    if (JoinedBreps.Count == 1)
                    {
                        Centroid = JoinedBreps[0].GetBoundingBox(true).PointAt(0.5, 0.5, 0.5);
                    }
                }
            }
        }

        internal void AddUnit( Brep e )
        {
            // Adds a bare unit without setting IsClosed or any points.
            Units.Add(new BrepPointSet(e));
        }

        public void AddUnit( Brep e, List<Point3d> s )
        {
            BrepPointSet t = new BrepPointSet(e);
            t.IsClosed = ReverseOrder;
            // Empty lists are not assigned, so the unit keeps whatever ProjectedPoints
            // BrepPointSet sets up; non-empty lists are stored as the caller's own list object.
            if( s.Count > 0 )
            {
                t.ProjectedPoints = s;
            }
            Units.Add(t);
        }
        public void AddUnit( Brep e, List<Point3d> s, List<Point3d> t,List<string> x=null )
        {
            BrepPointSet u = new BrepPointSet(e);
            u.IsClosed = ReverseOrder;
            if( s.Count > 0 )
            {
                u.ProjectedPoints = s;
            }
            if (t.Count > 0)
            {
                u.SecondaryPoints = t;
                // Labels are stored only together with non-empty secondary points, matching how
                // CollectPoints reads them back.
                if (x != null)
                {
                    u.Labels = x;
                }
            }
            Units.Add(u);
        }
    }
}
