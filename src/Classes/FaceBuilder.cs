/*
 * Combines the pieces of many section tools into joined breps. Each BrepSectionTool is snapped,
 * sectioned and split into pieces. Piece i of every tool goes to the i-th of FaceCount+1
 * CurveNetworkBuilders, so matching pieces across tools are built together. Each builder is then
 * built, and its joined breps and naked edges are collected into Breps and Curves, with the
 * builders kept as Shells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using App.Surfaces;
using Canopy;

namespace App.Caching
{
    public class FaceBuilder : CurveHelper
    {
        #region members
        public List<BrepSectionTool> Elements { get; set; } = new List<BrepSectionTool>();

        public List<Brep> Breps { get; private set; } = new List<Brep>();

        public List<Curve> Curves { get; private set; }

        public List<CurveNetworkBuilder> Shells { get; private set; } = new List<CurveNetworkBuilder>();

        public int FaceCount { get; set; }
        #endregion

        #region constructor
        public FaceBuilder(List<BrepSectionTool> elements, int faceCount)
        {
            Elements = elements;
            FaceCount = faceCount;
           
        } 
        #endregion

        #region methods
        public void BuildFaces()
        {
            // One builder more than FaceCount: for example, FaceCount 3 gives builders 0 to 3,
            // which accept tools split into up to four pieces.
            int builderCount = FaceCount + 1;
            List<CurveNetworkBuilder> tempListFJ = new List<CurveNetworkBuilder>(builderCount);
            for (int i = 0; i < builderCount; i++)
            {
                CurveNetworkBuilder builder = new CurveNetworkBuilder(true);
                builder.UsePullToFace = true;
                tempListFJ.Add(builder);
            }

            foreach (BrepSectionTool element in Elements)
            {
                // Corners are snapped before the section curves are built, and both happen before
                // splitting, which uses their results.
                element.SnapPointsToCorners();
                element.BuildSectionCurves();
                List<BrepSnapshot> tempBrushBeams = element.SplitIntoPieces();
                // When a tool yields no pieces, its whole output brep, selected points and result
                // curves are wrapped as one piece, and that piece goes to builder 0.
                if (tempBrushBeams.Count == 0)
                {
                    BrepSnapshot tempBrushBeam = new BrepSnapshot();
                    tempBrushBeam.Surface(element.OutputBrep.DuplicateBrep());
                    tempBrushBeam.Points = new List<Point3d>(element.SelectedPoints);
                    tempBrushBeam.Curves(new List<Curve>(element.ResultCurves));
                    tempBrushBeams.Add(tempBrushBeam);
                }
                // A tool with more pieces than there are builders adds nothing at all. It is
                // skipped rather than truncated.
                if (tempBrushBeams != null && tempBrushBeams.Count <= tempListFJ.Count)
                {
                    for (int i = 0; i < tempBrushBeams.Count; i++)
                    {
                        tempListFJ[i].AddUnit(tempBrushBeams[i].Surface(), tempBrushBeams[i].Points);
                        tempListFJ[i].Curves.AddRange(new List<Curve>(tempBrushBeams[i].Curves()));
                    }
                }
            }

            // Curves stays null until BuildFaces runs. Each call rebuilds Breps, Curves and Shells
            // from scratch.
            Breps = new List<Brep>();
            Curves = new List<Curve>();
            for (int i = 0; i < tempListFJ.Count; i++)
            {
                tempListFJ[i].Build(true);
                Breps.AddRange(tempListFJ[i].JoinedBreps);
                Curves.AddRange(tempListFJ[i].NakedEdges);
                
            }
            Shells = new List<CurveNetworkBuilder>(tempListFJ);
        }
        #endregion
    }
}
