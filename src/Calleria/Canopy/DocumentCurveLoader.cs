/*
 * Reads curve objects from the active Rhino document, using string-table sections whose entries
 * hold object ids. Load first appends curves from one section, then rebuilds Records from another.
 * Each record gets a threshold parsed from its curve's user string, and its object is then hidden.
 * A failing entry is written to the command line and skipped.
 */
using System;
using System.Collections.Generic;

namespace Canopy
{
    public class DocumentCurveLoader
    {
        private List<Rhino.Geometry.Curve> curves = new List<Rhino.Geometry.Curve>();
        

        public List<Rhino.Geometry.Curve> Curves
        {
            get { return this.curves; }
            set { this.curves = value; }
        }

        private List<CurveRecord> records = new List<CurveRecord>();
        

        public List<CurveRecord> Records
        {
            get { return this.records; }
            set { this.records = value; }
        }

        private List<double> distances = new List<double>();
        

        public List<double> Distances
        {
            get { return this.distances; }
            set { this.distances = value; }
        }

        /// <summary>
        /// The list is copied, so later edits to the caller's list don't reach Distances; a null
        /// argument throws.
        /// </summary>
        public DocumentCurveLoader (List<double> values)
        {
            Distances = new List<double>(values);
        }
        /// <summary>
        /// Calling this twice appends duplicate curves, since only Records is reset.
        /// </summary>
        public void Load ()
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;

            LoadCurves(doc);
            LoadRecords(doc);
        }



        private void LoadRecords (Rhino.RhinoDoc doc)
        {
            var section = App.Resources.StringTable2.GetString425();

            var entryNames = doc.Strings.GetEntryNames(section);

            Records = new List<CurveRecord>();
            for (int i = 0; i < entryNames.Length; i++)
            {
                var name = entryNames[i];
                try
                {
                    var id = doc.Strings.GetValue(section, name);

                    // A bad id string, a missing object or non-curve geometry each throws here,
                    // and the catch below skips that entry.
                    var curve = (Rhino.Geometry.Curve)doc.Objects.FindId(Guid.Parse(id)).Geometry;
                    CurveRecord record = new CurveRecord(curve);
                    record.IsValid = true;

                    // A missing user string makes double.Parse throw, so the record is not added
                    // and the object stays visible.
                    var threshold = double.Parse(curve.GetUserString(App.Resources.StringTable2.GetString426()));
                    record.Threshold = threshold;

                    Records.Add(record);

                    doc.Objects.Hide(Guid.Parse(id), true);
                }
                catch (Exception ex) { Rhino.RhinoApp.WriteLine(section + " " + name + ": " + ex.Message); }
            }
        }
        private void LoadCurves (Rhino.RhinoDoc doc)
        {
            var section = App.Resources.StringTable2.GetString427();


            var entryNames = doc.Strings.GetEntryNames(section);


            // Existing Curves are kept, and each valid entry is appended after them.
            for (int i = 0; i < entryNames.Length; i++)
            {
                var name = entryNames[i];
                try
                {
                    var id = doc.Strings.GetValue(section, name);


                    Curves.Add((Rhino.Geometry.Curve)doc.Objects.FindId(Guid.Parse(id)).Geometry);
                }
                catch (Exception ex) { Rhino.RhinoApp.WriteLine(section + " " + name + ": " + ex.Message); }
            }
        }
    }
}
