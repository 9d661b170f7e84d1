/*
 * Builds the list of wing profiles the designer offers by reading JSON documents from two places:
 * manifest resources whose names pass a name filter, then files in a resource folder next to the
 * assembly. Every source goes through ReadWingStream, which prepares the stream, deserialises the
 * data-contract classes nested at the bottom of the class, and hands the result to
 * ConvertJsonToWizard. That converter picks point lists for five curves, puts a middle value in
 * front of each per-rib angle or diameter list, fills in defaults for missing sizes, and
 * constructs a ProfileData. During bulk loading, a source that throws is logged to the Rhino
 * command line and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using App.Resources;
using Rhino;
using Rhino.Geometry;

namespace Canopy
{
    /// <summary>
    /// Loads <see cref="ProfileData"/> objects from embedded JSON resources
    /// and from JSON files in a resource folder beside the assembly.
    /// </summary>
    public static class WingLoader
    {
        /// <summary>
        /// Returns every profile that could be read, embedded resources first and then disk files,
        /// each in enumeration order. Each resource and each file has its own try block. A broken
        /// or incomplete document, for example one with no parameter block (which makes the
        /// converter throw), is therefore logged and skipped while the rest still load. Nothing
        /// compares names between the two sources, so a profile present both as a resource and as a
        /// file appears twice in the list.
        /// </summary>
        public static List<ProfileData> LoadEmbeddedWings()
        {
            List<ProfileData> result = new();
            // The executing assembly is used both for its manifest resources and, further down,
            // for its file location, so both sources follow the assembly that contains this
            // loader.
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            RhinoApp.WriteLine(StringTable2.GetString103() + names.Length + StringTable2.GetString104());
            // A resource qualifies only when its name both contains one table string and ends with
            // another. The count of matches is logged next to the total, so a filter mismatch
            // shows up on the command line.
            List<string> canopyNames = names.Where(n => n.Contains(StringTable2.GetString546()) && n.EndsWith(StringTable2.GetString547())).ToList();
            RhinoApp.WriteLine(StringTable2.GetString105() + canopyNames.Count + StringTable2.GetString106());
            foreach (string resourceName in canopyNames)
            {
                try
                {
                    RhinoApp.WriteLine(StringTable2.GetString107() + resourceName + StringTable2.GetString108());
                    using Stream? stream = asm.GetManifestResourceStream(resourceName);
                    // GetManifestResourceStream returns null when the name is not found. The using
                    // declaration above disposes the stream at the end of each loop iteration,
                    // after ReadWingStream has finished with it.
                    if (stream == null)
                    {
                        RhinoApp.WriteLine(StringTable2.GetString109());
                        continue;
                    }
                    RhinoApp.WriteLine(StringTable2.GetString110() + stream.Length);
                    // ReadWingStream returns null when the JSON deserialises to no document; that
                    // case is logged below and nothing is added. Exceptions from malformed JSON or
                    // a missing parameter block fall through to the catch.
                    ProfileData? wizard = ReadWingStream(stream);
                    if (wizard != null)
                    {
                        RhinoApp.WriteLine(StringTable2.GetString111() + wizard.GetName() + StringTable2.GetString112());
                        result.Add(wizard);
                    }
                    else
                    {
                        RhinoApp.WriteLine(StringTable2.GetString113());
                    }
                }
                catch (Exception ex)
                {
                    // The embedded-resource branch logs the full exception text, including the
                    // stack trace, while the disk branch below logs only the message.
                    RhinoApp.WriteLine(StringTable2.GetString114() + resourceName + StringTable2.GetString115() + ex);
                }
            }
            // Assembly.Location gives the path of the loaded assembly file. When no directory can
            // be derived from it, the disk scan is skipped and only embedded profiles are
            // returned.
            string? asmDir = Path.GetDirectoryName(asm.Location);
            if (asmDir != null)
            {
                // The folder name and the search pattern both come from the string table, so
                // changing which files are picked up means changing those entries.
                string resourcesDir = Path.Combine(asmDir, StringTable2.GetString116());
                if (Directory.Exists(resourcesDir))
                {
                    // Directory.GetFiles with only a pattern searches the top level of the folder;
                    // subfolders are not visited.
                    foreach (string jsonPath in Directory.GetFiles(resourcesDir, StringTable2.GetString117()))
                    {
                        try
                        {
                            // A null result is dropped silently here, unlike in the embedded
                            // branch, which logs it.
                            ProfileData? wizard = ReadWingFile(jsonPath);
                            if (wizard != null)
                            {
                                result.Add(wizard);
                            }
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine(StringTable2.GetString118() + jsonPath + StringTable2.GetString115() + ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Deserialises a <see cref="ProfileData"/> from a .json file on disk.
        /// </summary>
        public static ProfileData? ReadWingFile(string path)
        {
            using FileStream fs = File.OpenRead(path);
            // The FileStream stays open only while the document is deserialised and converted. It
            // is closed when this method returns, whether it returns a profile, returns null or
            // throws.
            return ReadWingStream(fs);
        }

        /// <summary>
        /// Deserialises a <see cref="ProfileData"/> from any stream.
        /// Converts <see cref="WingDocument"/> to <see cref="ProfileData"/>.
        /// </summary>
        public static ProfileData? ReadWingStream(Stream stream)
        {
            // The prepared stream may be the caller's stream or a new in-memory copy. Either way
            // it is positioned at the first byte the serializer should read.
            Stream safe = SanitizeStreamForJsonDecode(stream);

            // DataContractJsonSerializer maps JSON keys to properties through the DataMember names
            // below. Keys missing from the document leave properties at their defaults (null for
            // lists and objects, 0 for numbers, false for flags), and the converter relies on
            // these defaults for its fallbacks.
            DataContractJsonSerializer ser = new(typeof(WingDocument));
            // The as cast yields null rather than throwing when the deserialised root is null.
            // Malformed JSON throws from ReadObject and propagates to the caller.
            WingDocument? json = ser.ReadObject(safe) as WingDocument;
            if (json == null) return null;

            // Conversion throws InvalidDataException when the document has no parameter block.
            return ConvertJsonToWizard(json);
        }

        /// <summary>
        /// Makes the input seekable and positions it past a UTF-8 byte order mark if one is
        /// present.
        /// </summary>
        private static Stream SanitizeStreamForJsonDecode(Stream stream)
        {
            Stream working = stream;
            // A non-seekable stream cannot be rewound after its header is peeked at, so it is
            // first copied in full into memory, and the copy is used from then on.
            if (!working.CanSeek)
            {
                MemoryStream ms = new();
                working.CopyTo(ms);
                ms.Position = 0;
                working = ms;
            }

            // Streams shorter than three bytes cannot carry the mark and are returned untouched.
            if (working.Length >= 3)
            {
                byte[] header = new byte[3];
                // The header is read from the current position, which is 0 for a fresh memory copy
                // and for a newly opened file.
                working.Read(header, 0, 3);
                // These three bytes are the UTF-8 byte order mark. Returning here leaves the
                // position at 3, so the serializer starts reading at the first JSON character.
                if (header[0] == 0xEF && header[1] == 0xBB && header[2] == 0xBF)
                {
                    return working;
                }
                // Without the mark, the three bytes belong to the JSON text, so the position is
                // rewound to 0 to hand them back to the serializer.
                working.Position = 0;
            }

            return working;
        }

        /// <summary>
        /// Maps the deserialised document onto the ProfileData constructor, choosing between
        /// alternative point lists and filling defaults for values that are absent or not positive.
        /// </summary>
        private static ProfileData? ConvertJsonToWizard(WingDocument json)
        {
            // The profile name comes from the source document name, or from a fallback table
            // string when that name is absent.
            string name = json.SourceDocument ?? StringTable2.GetString119();
            // When the name ends with the table suffix (compared case-insensitively), name[..^4]
            // keeps everything except the last four characters.
            if (name.EndsWith(StringTable2.GetString120(), StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^4];
            }

            // For each of the five curves, the sampled points are preferred and the control points
            // are used only when the sampled list is absent or empty, because ConvertPoints
            // returns null in both cases. If both lists are missing, the curve stays null and
            // becomes a single origin point in the constructor call.
            Point3d[]? leadingEdge = ConvertPoints(json.Curves?.LeadingEdge?.SampledPoints);
            if (leadingEdge == null) leadingEdge = ConvertPoints(json.Curves?.LeadingEdge?.ControlPoints);

            Point3d[]? trailingEdge = ConvertPoints(json.Curves?.TrailingEdge?.SampledPoints);
            if (trailingEdge == null) trailingEdge = ConvertPoints(json.Curves?.TrailingEdge?.ControlPoints);

            Point3d[]? middleProfile = ConvertPoints(json.Curves?.MiddleProfile?.SampledPoints);
            if (middleProfile == null) middleProfile = ConvertPoints(json.Curves?.MiddleProfile?.ControlPoints);

            Point3d[]? strutTop = ConvertPoints(json.Curves?.StrutTop?.SampledPoints);
            if (strutTop == null) strutTop = ConvertPoints(json.Curves?.StrutTop?.ControlPoints);

            Point3d[]? strutBottom = ConvertPoints(json.Curves?.StrutBottom?.SampledPoints);
            if (strutBottom == null) strutBottom = ConvertPoints(json.Curves?.StrutBottom?.ControlPoints);

            // The parameter block is required. Without it the document cannot be converted, and
            // LoadEmbeddedWings catches and logs the exception for that source.
            WingParameters2? excel = json.Excel;
            if (excel == null)
            {
                throw new InvalidDataException(StringTable2.GetString121());
            }

            // Missing rib spacing or dihedral lists become empty arrays rather than null.
            double[] ribSpacings = (excel.RibSpacings ?? new List<double>()).ToArray();
            double[] dihedralAngles = (excel.DihedralAngles ?? new List<double>()).ToArray();
            // Each of the five per-rib arrays below is built the same way: the middle value goes
            // first, then the per-rib values in document order. For example, MidDiameter 0.2 with
            // Diameters [0.18, 0.15] gives [0.2, 0.18, 0.15], and with no Diameters list the array
            // is just [0.2]. The matching end value is not appended but passed separately to the
            // constructor.
            List<double> midDiamList = new();
            midDiamList.Add(excel.MidDiameter);
            if (excel.Diameters != null)
            {
                midDiamList.AddRange(excel.Diameters);
            }
            double[] diameters = midDiamList.ToArray();
            List<double> midSowToAngleList = new();
            midSowToAngleList.Add(excel.MidSowToAngle);
            if (excel.SowToAngles != null)
            {
                midSowToAngleList.AddRange(excel.SowToAngles);
            }
            double[] sowToAngles = midSowToAngleList.ToArray();
            List<double> midClosingSeamAngleList = new();
            midClosingSeamAngleList.Add(excel.MidClosingSeamAngle);
            if (excel.ClosingSeamPointAngles != null)
            {
                midClosingSeamAngleList.AddRange(excel.ClosingSeamPointAngles);
            }
            double[] closingSeamPointAngles = midClosingSeamAngleList.ToArray();
            List<double> midSweepAngleList = new();
            midSweepAngleList.Add(excel.MidSweepAngle);
            if (excel.LeTensioningSweepAngles != null)
            {
                midSweepAngleList.AddRange(excel.LeTensioningSweepAngles);
            }
            double[] leTensioningSweepAngles = midSweepAngleList.ToArray();
            List<double> midDihedralAdjAngleList = new();
            midDihedralAdjAngleList.Add(excel.MidDihedralAdjAngle);
            if (excel.LeTensioningDihedralAngles != null)
            {
                midDihedralAdjAngleList.AddRange(excel.LeTensioningDihedralAngles);
            }
            double[] leTensioningDihedralAngles = midDihedralAdjAngleList.ToArray();

            // Strut count is the number of nonzero rib spacings. For example, [0, 1.2, 1.1, 0]
            // gives 2, and an empty or all-zero list falls back to 7.
            int strutCount = ribSpacings.Count(x => x != 0.0);
            if (strutCount == 0)
            {
                strutCount = 7;
            }
            // The height argument takes the first positive value among projected area, reference
            // area and 6.0. The chord argument takes the aspect ratio if it is positive, else 1.5.
            // A document with projected area 0 and reference area 4.2 therefore gives a height of
            // 4.2.
            double selectedHeight = excel.ComputedReferenceProjectedAreaM2 > 0.0 ? excel.ComputedReferenceProjectedAreaM2 : (excel.ComputedReferenceAreaM2 > 0.0 ? excel.ComputedReferenceAreaM2 : 6.0);
            double selectedChord = excel.ComputedReferenceAspectRatio > 0.0 ? excel.ComputedReferenceAspectRatio : 1.5;

            // The trailing-edge points fill three parameter slots. When they are present, the same
            // array instance goes to all three; otherwise each slot gets its own single-origin
            // array. A non-positive continuous leading-edge rib count becomes 5. The last four
            // arguments derive from the chosen height and chord: with the fallbacks 6.0 and 1.5
            // they are max(1.8, 1.0) = 1.8, 15.0, max(0.9, 2.0) = 2.0 and 2.25.
            ProfileData wizard = new ProfileData(name, StringTable2.GetString122() + (json.SourceDocument ?? StringTable2.GetString123()), selectedHeight, selectedChord, leadingEdge ?? new Point3d[] { Point3d.Origin }, trailingEdge ?? new Point3d[] { Point3d.Origin }, middleProfile ?? new Point3d[] { Point3d.Origin }, strutTop ?? new Point3d[] { Point3d.Origin }, strutBottom ?? new Point3d[] { Point3d.Origin }, trailingEdge ?? new Point3d[] { Point3d.Origin }, trailingEdge ?? new Point3d[] { Point3d.Origin }, ribSpacings, dihedralAngles, excel.MiddleDihedral, diameters, excel.EndDiameter, sowToAngles, excel.EndSowToAngle, closingSeamPointAngles, excel.EndClosingSeamAngle, leTensioningSweepAngles, excel.EndSweepAngle, leTensioningDihedralAngles, excel.EndDihedralAdjAngle, strutCount, excel.ContinuousLeRibCount > 0 ? excel.ContinuousLeRibCount : 5, 3, LockMode.DEFAULT, Math.Max(selectedHeight * 0.3, 1.0), selectedHeight * 2.5, Math.Max(selectedChord * 0.6, 2.0), selectedChord * 1.5);
            // The whole parameter block is passed on through SetLayer, including the handle,
            // offset, density and sheet-layout fields not read above.
            wizard.SetLayer(json.Excel);
            return wizard;
        }

        /// <summary>
        /// Returns null for a null or empty list, so callers can chain a fallback with a null
        /// check. Otherwise it copies each x, y, z triple into a Point3d, keeping the order.
        /// </summary>
        private static Point3d[]? ConvertPoints(List<ControlPoint2>? points)
        {
            if (points == null || points.Count == 0)
            {
                return null;
            }
            return points.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray();
        }

        // ------------------------------------------------------------------
        // JSON data-contract classes
        // DataContract attributes handle the rename from C# property → JSON key.
        // ------------------------------------------------------------------

        [DataContract]
        public class WingDocument
        {
            /// <summary>
            /// Root object of a profile document. The converter reads only the source name, the
            /// curves and the parameter block; the schema version, path, extraction time and
            /// warnings are deserialised along with them.
            /// </summary>
            [DataMember(Name = "schemaVersion")]
            public int SchemaVersion { get; set; }

            [DataMember(Name = "sourceDocument")]
            public string? SourceDocument { get; set; }

            [DataMember(Name = "sourceDocumentPath")]
            public string? SourceDocumentPath { get; set; }

            [DataMember(Name = "extractedAtUtc")]
            public string? ExtractedAtUtc { get; set; }

            /// <summary>
            /// A missing curves object makes every curve null, so every curve slot falls back to a
            /// single origin point.
            /// </summary>
            [DataMember(Name = "curves")]
            public WingCurves? Curves { get; set; }

            [DataMember(Name = "excel")]
            public WingParameters2? Excel { get; set; }

            [DataMember(Name = "warnings")]
            public List<string>? Warnings { get; set; }
        }

        /// <summary>
        /// The five named curves of the profile; each is optional and resolved independently by the
        /// converter.
        /// </summary>
        [DataContract]
        public class WingCurves
        {
            [DataMember(Name = "leadingEdge")]
            public CurveData? LeadingEdge { get; set; }

            [DataMember(Name = "trailingEdge")]
            public CurveData? TrailingEdge { get; set; }

            [DataMember(Name = "middleProfile")]
            public CurveData? MiddleProfile { get; set; }

            [DataMember(Name = "strutTop")]
            public CurveData? StrutTop { get; set; }

            [DataMember(Name = "strutBottom")]
            public CurveData? StrutBottom { get; set; }
        }

        /// <summary>
        /// One curve as stored in the document. The converter reads only the two point lists; id,
        /// guid, degree, count and warning travel with them.
        /// </summary>
        [DataContract]
        public class CurveData
        {
            [DataMember(Name = "id")]
            public string? CurveId { get; set; }

            [DataMember(Name = "guid")]
            public string? CurveGuid { get; set; }

            [DataMember(Name = "degree")]
            public int Degree { get; set; }

            [DataMember(Name = "controlPointCount")]
            public int ControlPointCount { get; set; }

            [DataMember(Name = "controlPoints")]
            public List<ControlPoint2>? ControlPoints { get; set; }

            [DataMember(Name = "sampledPoints")]
            public List<ControlPoint2>? SampledPoints { get; set; }

            [DataMember(Name = "warning")]
            public string? Warning { get; set; }
        }

        /// <summary>
        /// A single x, y, z triple, used for both control points and sampled points.
        /// </summary>
        [DataContract]
        public class ControlPoint2
        {
            [DataMember(Name = "x")]
            public double X { get; set; }

            [DataMember(Name = "y")]
            public double Y { get; set; }

            [DataMember(Name = "z")]
            public double Z { get; set; }
        }

        /// <summary>
        /// One labelled sheet cell, addressed by row and column index through the keys "row", "col"
        /// and "value".
        /// </summary>
        [DataContract]
        public class CellLabel
        {
            [DataMember(Name = "row")]
            public int Row { get; set; }

            [DataMember(Name = "col")]
            public int Column { get; set; }

            [DataMember(Name = "value")]
            public string? CellValue { get; set; }
        }

        /// <summary>
        /// Border of one cell side, stored under compact keys; style, weight and colour are plain
        /// integers.
        /// </summary>
        [DataContract]
        public class CellBorder
        {
            [DataMember(Name = "ls")]
            public int LineStyle { get; set; }

            [DataMember(Name = "w")]
            public int LineWeight { get; set; }

            [DataMember(Name = "c")]
            public int LineColor { get; set; }
        }

        /// <summary>
        /// Formatting of one cell. EmitDefaultValue = false affects only writing, where null
        /// members are left out; when reading, a missing key leaves the member null.
        /// </summary>
        [DataContract]
        public class CellFormat
        {
            [DataMember(Name = "row")]
            public int RowIndex { get; set; }

            [DataMember(Name = "col")]
            public int ColumnIndex { get; set; }

            [DataMember(Name = "bg")]
            public int BackgroundColor { get; set; }

            [DataMember(Name = "nf", EmitDefaultValue = false)]
            public string? NumberFormat { get; set; }

            [DataMember(Name = "bt", EmitDefaultValue = false)]
            public CellBorder? TopBorder { get; set; }

            [DataMember(Name = "br", EmitDefaultValue = false)]
            public CellBorder? RightBorder { get; set; }

            [DataMember(Name = "bb", EmitDefaultValue = false)]
            public CellBorder? BottomBorder { get; set; }

            [DataMember(Name = "bl", EmitDefaultValue = false)]
            public CellBorder? LeftBorder { get; set; }
        }

        /// <summary>
        /// Parameter block of the profile, with one property per JSON key. Scalars default to 0 or
        /// false when their key is absent, which the converter treats as not set for the area,
        /// aspect ratio and rib count fallbacks.
        /// </summary>
        [DataContract]
        public class WingParameters2
        {
            [DataMember(Name = "ribSpacings")]
            public List<double>? RibSpacings { get; set; }

            [DataMember(Name = "middleDihedral")]
            public double MiddleDihedral { get; set; }

            [DataMember(Name = "dihedralAngles")]
            public List<double>? DihedralAngles { get; set; }

            /// <summary>
            /// The mid values in this block become the first element of the matching per-rib arrays
            /// built by the converter, and the end values are passed as separate constructor
            /// arguments.
            /// </summary>
            [DataMember(Name = "midDiameter")]
            public double MidDiameter { get; set; }

            [DataMember(Name = "endDiameter")]
            public double EndDiameter { get; set; }

            [DataMember(Name = "diameters")]
            public List<double>? Diameters { get; set; }

            [DataMember(Name = "midSowToAngle")]
            public double MidSowToAngle { get; set; }

            [DataMember(Name = "endSowToAngle")]
            public double EndSowToAngle { get; set; }

            [DataMember(Name = "sowToAngles")]
            public List<double>? SowToAngles { get; set; }

            [DataMember(Name = "midSweepAngle")]
            public double MidSweepAngle { get; set; }

            [DataMember(Name = "endSweepAngle")]
            public double EndSweepAngle { get; set; }

            [DataMember(Name = "leTensioningSweepAngles")]
            public List<double>? LeTensioningSweepAngles { get; set; }

            [DataMember(Name = "midDihedralAdjAngle")]
            public double MidDihedralAdjAngle { get; set; }

            [DataMember(Name = "endDihedralAdjAngle")]
            public double EndDihedralAdjAngle { get; set; }

            [DataMember(Name = "leTensioningDihedralAngles")]
            public List<double>? LeTensioningDihedralAngles { get; set; }

            [DataMember(Name = "midClosingSeamAngle")]
            public double MidClosingSeamAngle { get; set; }

            [DataMember(Name = "endClosingSeamAngle")]
            public double EndClosingSeamAngle { get; set; }

            [DataMember(Name = "closingSeamPointAngles")]
            public List<double>? ClosingSeamPointAngles { get; set; }

            [DataMember(Name = "splittingRibs")]
            public List<int>? SplittingRibs { get; set; }

            [DataMember(Name = "longPanelWidthPercentage")]
            public double LongPanelWidthPercentage { get; set; }

            [DataMember(Name = "strutHandlePositions")]
            public List<double>? StrutHandlePositions { get; set; }

            [DataMember(Name = "strutHandleAngles")]
            public List<double>? StrutHandleAngles { get; set; }

            [DataMember(Name = "strutHandleLengths")]
            public List<double>? StrutHandleLengths { get; set; }

            [DataMember(Name = "strutMarkPointDesignations")]
            public List<string>? StrutMarkPointDesignations { get; set; }

            [DataMember(Name = "leHandlePositions")]
            public List<double>? LeHandlePositions { get; set; }

            [DataMember(Name = "leHandleAngles")]
            public List<double>? LeHandleAngles { get; set; }

            [DataMember(Name = "leHandleLengths")]
            public List<double>? LeHandleLengths { get; set; }

            [DataMember(Name = "leMarkPointDesignations")]
            public List<string>? LeMarkPointDesignations { get; set; }

            [DataMember(Name = "offsets")]
            public List<double>? Offsets { get; set; }

            [DataMember(Name = "leIntersegmentOffset")]
            public double LeIntersegmentOffset { get; set; }

            [DataMember(Name = "leClosingSeamOffset")]
            public double LeClosingSeamOffset { get; set; }

            [DataMember(Name = "sowToLineOffset")]
            public double SowToLineOffset { get; set; }

            [DataMember(Name = "leadingEdgeBladderExtension")]
            public double LeadingEdgeBladderExtension { get; set; }

            [DataMember(Name = "leadingEdgeBladderAllowance")]
            public double LeadingEdgeBladderAllowance { get; set; }

            [DataMember(Name = "canopyCenterOffset")]
            public double CanopyCenterOffset { get; set; }

            [DataMember(Name = "trailingEdgeFoldover")]
            public double TrailingEdgeFoldover { get; set; }

            [DataMember(Name = "leSowtolinePointDensity")]
            public int LeSowtolinePointDensity { get; set; }

            [DataMember(Name = "leIntersegmentPointDensity")]
            public int LeIntersegmentPointDensity { get; set; }

            [DataMember(Name = "leClosingSeamPointDensity")]
            public int LeClosingSeamPointDensity { get; set; }

            [DataMember(Name = "strutIntersegmentOffset")]
            public double StrutIntersegmentOffset { get; set; }

            [DataMember(Name = "strutClosingSeamOffset")]
            public double StrutClosingSeamOffset { get; set; }

            [DataMember(Name = "leIntersectionSeamAllowance")]
            public double LeIntersectionSeamAllowance { get; set; }

            [DataMember(Name = "middleStrutBladderExtension")]
            public double MiddleStrutBladderExtension { get; set; }

            [DataMember(Name = "middleStrutBladderAllowance")]
            public double MiddleStrutBladderAllowance { get; set; }

            [DataMember(Name = "strutIntersegmentPointDensity")]
            public int StrutIntersegmentPointDensity { get; set; }

            [DataMember(Name = "strutClosingSeamPointDensity")]
            public int StrutClosingSeamPointDensity { get; set; }

            [DataMember(Name = "leIntersectionPointDensity")]
            public int LeIntersectionPointDensity { get; set; }

            [DataMember(Name = "continuousLeMode")]
            public bool ContinuousLeMode { get; set; }

            /// <summary>
            /// Values of 0 or below are replaced with 5 when the profile is built.
            /// </summary>
            [DataMember(Name = "continuousLeRibCount")]
            public int ContinuousLeRibCount { get; set; }

            [DataMember(Name = "continuousLeFrontSubdividers")]
            public List<double>? ContinuousLeFrontSubdividers { get; set; }

            [DataMember(Name = "continuousLeBackSubdividers")]
            public List<double>? ContinuousLeBackSubdividers { get; set; }

            [DataMember(Name = "middleStrutDividerPercentages")]
            public List<double>? MiddleStrutDividerPercentages { get; set; }

            [DataMember(Name = "continuousLeResolution")]
            public double ContinuousLeResolution { get; set; }

            [DataMember(Name = "continuousLeMiddleSegmentLength")]
            public double ContinuousLeMiddleSegmentLength { get; set; }

            [DataMember(Name = "strutTensioningRotation")]
            public double StrutTensioningRotation { get; set; }

            [DataMember(Name = "tensionedStrutTrimming")]
            public double TensionedStrutTrimming { get; set; }

            [DataMember(Name = "wingShapeSpan")]
            public double WingShapeSpan { get; set; }

            [DataMember(Name = "wingShapeChord")]
            public double WingShapeChord { get; set; }

            [DataMember(Name = "wingShapeWingtipPositionPct")]
            public double WingShapeWingtipPositionPct { get; set; }

            [DataMember(Name = "wingShapeWingtipLengthPct")]
            public double WingShapeWingtipLengthPct { get; set; }

            [DataMember(Name = "wingShapeWingtipAngle")]
            public double WingShapeWingtipAngle { get; set; }

            [DataMember(Name = "wingShapeCenterSweepAngle")]
            public double WingShapeCenterSweepAngle { get; set; }

            [DataMember(Name = "wingShapeDrawGuideFrame")]
            public bool WingShapeDrawGuideFrame { get; set; }

            /// <summary>
            /// Reference area, aspect ratio and projected area decide the height and chord
            /// constructor arguments; the projected aspect ratio is not among them.
            /// </summary>
            [DataMember(Name = "computedReferenceAreaM2")]
            public double ComputedReferenceAreaM2 { get; set; }

            [DataMember(Name = "computedReferenceAspectRatio")]
            public double ComputedReferenceAspectRatio { get; set; }

            [DataMember(Name = "computedReferenceProjectedAreaM2")]
            public double ComputedReferenceProjectedAreaM2 { get; set; }

            [DataMember(Name = "computedReferenceProjectedAR")]
            public double ComputedReferenceProjectedAR { get; set; }

            /// <summary>
            /// Sheet layout data (labels, column widths, row heights and cell formats) reaches the
            /// profile only through the SetLayer call, with the rest of the block.
            /// </summary>
            [DataMember(Name = "cellLabels")]
            public List<CellLabel>? CellLabels { get; set; }

            [DataMember(Name = "columnWidths")]
            public List<double>? ColumnWidths { get; set; }

            [DataMember(Name = "rowHeights")]
            public List<double>? RowHeights { get; set; }

            [DataMember(Name = "cellFormats")]
            public List<CellFormat>? CellFormats { get; set; }
        }
    }
}
