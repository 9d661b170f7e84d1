using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using App.Resources;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Excel = Microsoft.Office.Interop.Excel;

namespace Canopy
{
    public class RhinoExcelExporter
    {
        private readonly WorksheetWriter worksheetWriter = new WorksheetWriter();

        [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject", PreserveSig = false)]
        private static extern void GetActiveObject([MarshalAs(UnmanagedType.LPStruct)] Guid classId, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);

        private static object GetActiveComObject(string progId)
        {
            GetActiveObject(Type.GetTypeFromProgID(progId).GUID, IntPtr.Zero, out object instance);
            return instance;
        }

        public string ExportToExcel(ProfileSettings settings)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                throw new InvalidOperationException(StringTable2.GetString132());
            if (string.IsNullOrEmpty(doc.Path))
                throw new InvalidOperationException(StringTable2.GetString133());

            string excelPath = GetWorkbookPath(doc);
            ChannelData data = WingMath.BuildWing(settings);
            if (settings.GetProfile().GetLayer() != null)
            {
                CopyWingParameters(data, settings);
            }

            WriteWorkbook(excelPath, data, settings);
            ClearDocument(doc);
            AddProfileCurves(settings, doc);

            string kindText = settings.GetKind() == ProfileKind.Primary ? StringTable2.GetString20() : StringTable2.GetString21();
            doc.Strings.SetString(StringTable2.GetString128(), kindText);
            doc.Strings.SetString(StringTable2.GetString134(), StringTable2.GetString135());
            return excelPath;
        }

        public void RefreshCurves(ProfileSettings settings)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            Curve firstCurve = FindFirstCurve(doc);
            if (firstCurve == null) return;

            Curve secondCurve = FindSecondCurve(doc);
            ProfileBuilder.BuildProfile(settings, doc, firstCurve, null, secondCurve);
        }

        private static void CopyWingParameters(ChannelData data, ProfileSettings settings)
        {
            WingLoader.WingParameters2 parameters = settings.GetProfile().GetLayer();
            data.MinimumValue(parameters.LongPanelWidthPercentage);
            data.Tops(parameters.StrutHandlePositions ?? new List<double>());
            data.Bottoms(parameters.StrutHandleAngles ?? new List<double>());
            data.Centers(parameters.StrutHandleLengths ?? new List<double>());
            data.Labels(parameters.StrutMarkPointDesignations ?? new List<string>());
            data.Lows(parameters.LeHandlePositions ?? new List<double>());
            data.Highs(parameters.LeHandleAngles ?? new List<double>());
            data.Medians(parameters.LeHandleLengths ?? new List<double>());
            data.Names(parameters.LeMarkPointDesignations ?? new List<string>());
            data.Samples(parameters.Offsets ?? new List<double>());
            data.LeIntersegmentOffset = parameters.LeIntersegmentOffset;
            data.LeClosingSeamOffset = parameters.LeClosingSeamOffset;
            data.SowToLineOffset = parameters.SowToLineOffset;
            data.LeadingEdgeBladderExtension = parameters.LeadingEdgeBladderExtension;
            data.LeadingEdgeBladderAllowance = parameters.LeadingEdgeBladderAllowance;
            data.CanopyCenterOffset = parameters.CanopyCenterOffset;
            data.TrailingEdgeFoldover = parameters.TrailingEdgeFoldover;
            data.LeSowtolinePointDensity = parameters.LeSowtolinePointDensity;
            data.LeIntersegmentPointDensity = parameters.LeIntersegmentPointDensity;
            data.LeClosingSeamPointDensity = parameters.LeClosingSeamPointDensity;
            data.StrutIntersegmentOffset = parameters.StrutIntersegmentOffset;
            data.StrutClosingSeamOffset = parameters.StrutClosingSeamOffset;
            data.LeIntersectionSeamAllowance = parameters.LeIntersectionSeamAllowance;
            data.MiddleStrutBladderExtension = parameters.MiddleStrutBladderExtension;
            data.MiddleStrutBladderAllowance = parameters.MiddleStrutBladderAllowance;
            data.StrutIntersegmentPointDensity = parameters.StrutIntersegmentPointDensity;
            data.StrutClosingSeamPointDensity = parameters.StrutClosingSeamPointDensity;
            data.LeIntersectionPointDensity = parameters.LeIntersectionPointDensity;
            data.StrutTensioningRotation = parameters.StrutTensioningRotation;
            data.TensionedStrutTrimming = parameters.TensionedStrutTrimming;

            ProfileData profile = settings.GetProfile();
            double referenceArea = parameters.ComputedReferenceProjectedAreaM2 > 0 ? parameters.ComputedReferenceProjectedAreaM2 : profile.GetThickness();
            WingMath.ComputeScaleFactors(settings.GetHeight(), settings.GetWidth(), referenceArea, profile.GetRadius(), out double spanFactor, out double chordFactor);
            data.Left(Math.Round(parameters.WingShapeSpan * spanFactor, 0));
            data.Right(Math.Round(parameters.WingShapeChord * chordFactor, 0));
            data.WingShapeWingtipPositionPct = parameters.WingShapeWingtipPositionPct;
            data.WingShapeWingtipLengthPct = parameters.WingShapeWingtipLengthPct;
            data.WingShapeWingtipAngle = parameters.WingShapeWingtipAngle;
            data.WingShapeCenterSweepAngle = parameters.WingShapeCenterSweepAngle;
            data.WingShapeDrawGuideFrame = parameters.WingShapeDrawGuideFrame;
        }

        private string GetWorkbookPath(RhinoDoc doc)
        {
            string docPath = doc.Path;
            string docName = doc.Name;
            string folder = docPath.Replace(docName, StringTable2.GetString102());
            string fileName = docName.Replace(StringTable2.GetString120(), StringTable2.GetString136());
            string workbookPath = Path.Combine(folder, fileName);
            if (File.Exists(workbookPath))
                return workbookPath;

            string template = FindTemplate();
            if (template != null && File.Exists(template))
            {
                File.Copy(template, workbookPath);
            }
            else
            {
                CreateEmptyWorkbook(workbookPath);
            }
            return workbookPath;
        }

        private string FindTemplate()
        {
            string rhinoFolder = Path.GetDirectoryName(typeof(RhinoApp).Assembly.Location);
            if (rhinoFolder != null)
            {
                string folder = Path.Combine(rhinoFolder, StringTable2.GetString137(), StringTable2.GetString138());
                foreach (string candidate in new[]
                {
                    Path.Combine(folder, StringTable2.GetString139()),
                    Path.Combine(folder, StringTable2.GetString140()),
                    Path.Combine(folder, StringTable2.GetString141())
                })
                {
                    if (File.Exists(candidate))
                        return candidate;
                }
            }

            string sharedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable2.GetString142(), StringTable2.GetString138());
            if (Directory.Exists(sharedFolder))
            {
                string[] files = Directory.GetFiles(sharedFolder, StringTable2.GetString143());
                if (files.Length != 0)
                    return files[0];
            }
            return null;
        }

        private void CreateEmptyWorkbook(string path)
        {
            Excel.Application application = null;
            Excel.Workbook workbook = null;
            try
            {
                application = new Excel.Application();
                application.Visible = false;
                workbook = application.Workbooks.Add();
                ((Excel._Workbook)workbook).SaveAs(path, AccessMode: Excel.XlSaveAsAccessMode.xlNoChange);
                ((Excel._Workbook)workbook).Close(false);
            }
            finally
            {
                if (workbook != null)
                    Marshal.ReleaseComObject(workbook);
                if (application != null)
                {
                    application.Quit();
                    Marshal.ReleaseComObject(application);
                }
            }
        }

        private void WriteWorkbook(string path, ChannelData data, ProfileSettings settings)
        {
            Excel.Application application = null;
            Excel.Workbook workbook = null;
            Excel._Worksheet worksheet = null;
            bool createdApplication = false;
            try
            {
                try
                {
                    application = (Excel.Application)GetActiveComObject(StringTable2.GetString145());
                }
                catch
                {
                    application = new Excel.Application();
                    createdApplication = true;
                }

                if (createdApplication)
                    application.Visible = false;
                bool originalEvents = application.EnableEvents;
                bool originalScreenUpdating = application.ScreenUpdating;
                try
                {
                    application.EnableEvents = false;
                    application.ScreenUpdating = false;
                    workbook = application.Workbooks.Open(path);
                    worksheet = workbook.Sheets[1] as Excel._Worksheet;

                    try
                    {
                        worksheetWriter.WriteSheet(worksheet, data);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(StringTable2.GetString146() + ex.Message, ex);
                    }

                    try
                    {
                        worksheetWriter.ApplySheetLayout(worksheet, settings.GetProfile()?.GetLayer());
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(StringTable2.GetString147() + ex.Message, ex);
                    }

                    try
                    {
                        worksheetWriter.WriteHeaders(worksheet);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(StringTable2.GetString148() + ex.Message, ex);
                    }

                    workbook.Save();
                }
                finally
                {
                    application.EnableEvents = originalEvents;
                    application.ScreenUpdating = originalScreenUpdating;
                }

                ((Excel._Workbook)workbook).Close(false);
            }
            finally
            {
                if (worksheet != null)
                    Marshal.ReleaseComObject(worksheet);
                if (workbook != null)
                    Marshal.ReleaseComObject(workbook);
                if (createdApplication && application != null)
                {
                    application.Quit();
                    Marshal.ReleaseComObject(application);
                }
            }
        }

        private static void ClearDocument(RhinoDoc doc)
        {
            var ids = new List<Guid>();
            foreach (RhinoObject obj in doc.Objects)
            {
                ids.Add(obj.Id);
            }
            foreach (Guid id in ids)
            {
                doc.Objects.Delete(id, true);
            }

            doc.Strings.Delete(StringTable2.GetString149());
            doc.Strings.Delete(StringTable2.GetString150());
            doc.Strings.Delete(StringTable2.GetString151());
            DeleteSection(doc, StringTable2.GetString152());
            DeleteSection(doc, StringTable2.GetString153());
            DeleteSection(doc, StringTable2.GetString154());
            DeleteSection(doc, StringTable2.GetString155());
            DeleteSection(doc, StringTable2.GetString156());
            DeleteSection(doc, StringTable2.GetString157());
        }

        private static void DeleteSection(RhinoDoc doc, string section)
        {
            string[] entries = doc.Strings.GetEntryNames(section);
            if (entries == null) return;

            foreach (string entry in entries)
            {
                doc.Strings.Delete(section, entry);
            }
        }

        private void AddProfileCurves(ProfileSettings settings, RhinoDoc doc)
        {
            ProfileData profile = settings.GetProfile();
            WingLoader.WingParameters2 parameters = profile.GetLayer();
            double referenceArea = parameters != null && parameters.ComputedReferenceProjectedAreaM2 > 0 ? parameters.ComputedReferenceProjectedAreaM2 : profile.GetThickness();
            WingMath.ComputeScaleFactors(settings.GetHeight(), settings.GetWidth(), referenceArea, profile.GetRadius(), out double spanFactor, out double chordFactor);

            Transform scale = Transform.Identity;
            scale.M00 = spanFactor;
            scale.M11 = chordFactor;
            scale.M22 = chordFactor;

            Point3d[] sidePoints = settings.GetSide() == ProfileSide.Bottom ? profile.GetBottomPoints() : profile.GetControlPoints();
            NurbsCurve outerCurve = CreateTransformedCurve(profile.GetOuterPoints(), scale);
            NurbsCurve sideCurve = CreateTransformedCurve(sidePoints, scale);
            NurbsCurve leftCurve = CreateTransformedCurve(profile.GetLeftPoints(), scale);

            Guid outerId = AddNamedCurve(doc, outerCurve, StringTable2.GetString158());
            Guid sideId = AddNamedCurve(doc, sideCurve, StringTable2.GetString159());
            Guid leftId = AddNamedCurve(doc, leftCurve, StringTable2.GetString160());

            doc.Strings.SetString(StringTable2.GetString149(), outerId.ToString());
            doc.Strings.SetString(StringTable2.GetString150(), sideId.ToString());
            doc.Strings.SetString(StringTable2.GetString151(), leftId.ToString());
        }

        private static Curve FindFirstCurve(RhinoDoc doc)
        {
            string value = doc.Strings.GetValue(StringTable2.GetString157(), StringTable2.GetString161());
            if (string.IsNullOrEmpty(value)) return null;
            if (!Guid.TryParse(value, out Guid id)) return null;
            return doc.Objects.FindId(id)?.Geometry as Curve;
        }

        private static Curve FindSecondCurve(RhinoDoc doc)
        {
            string value = doc.Strings.GetValue(StringTable2.GetString157(), StringTable2.GetString162());
            if (string.IsNullOrEmpty(value)) return null;
            if (!Guid.TryParse(value, out Guid id)) return null;
            return doc.Objects.FindId(id)?.Geometry as Curve;
        }

        private NurbsCurve CreateTransformedCurve(Point3d[] points, Transform transform)
        {
            var transformed = new Point3d[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                transformed[i] = points[i];
                transformed[i].Transform(transform);
            }
            return Curve.CreateInterpolatedCurve(transformed, 3).ToNurbsCurve();
        }

        private Guid AddNamedCurve(RhinoDoc doc, NurbsCurve curve, string name)
        {
            ObjectAttributes attributes = doc.CreateDefaultAttributes();
            attributes.Name = name;
            return doc.Objects.AddCurve(curve, attributes);
        }
    }
}
