// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): RhinoApp, UnitSystem and the in-memory RhinoDoc.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20, PrinterPicas = 21, NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255 }

    public static class RhinoApp
    {
        /// <summary>Raised by <see cref="RaiseIdle"/>; the start calls it (or <see cref="RunIdle"/>) where Rhino would be idle.</summary>
        public static event EventHandler Idle;
        // The UI thread is the thread that first used RhinoApp, and after that the one that last ran the idle loop (the start's
        // main thread, a test's thread); calls from other threads wait in a queue that the UI thread runs when idle, as Rhino's
        // message loop does.
        static int s_uiThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        static readonly Queue<Action> s_uiCalls = new Queue<Action>();
        static RhinoApp() { } // no beforefieldinit: the UI thread is fixed at the first use of RhinoApp
        static bool InvokeRequired => System.Threading.Thread.CurrentThread.ManagedThreadId != s_uiThread;
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (!InvokeRequired) { method.DynamicInvoke(args); return; }
            lock (s_uiCalls) s_uiCalls.Enqueue(() => method.DynamicInvoke(args));
        }
        /// <summary>Runs the queued UI-thread calls, then raises Idle.</summary>
        public static void RaiseIdle()
        {
            s_uiThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            while (true)
            {
                Action a;
                lock (s_uiCalls) { if (s_uiCalls.Count == 0) break; a = s_uiCalls.Dequeue(); }
                a();
            }
            Idle?.Invoke(null, EventArgs.Empty);
        }
        /// <summary>Rhino sitting idle for a while: raises Idle and runs queued UI calls every 10 ms (timers of the plug-in fire meanwhile).</summary>
        public static void RunIdle(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            do { RaiseIdle(); System.Threading.Thread.Sleep(10); } while (DateTime.UtcNow < end);
            RaiseIdle();
        }
        public static void WriteLine(string message) { Console.WriteLine(message); }
        /// <summary>Runs a macro: its first word names the command (Save, SaveAs, or a registered plug-in command); the words after it
        /// answer the command's prompts before the queued answers (Input.RhinoGet.Answers). False when nothing ran or it was cancelled.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) Console.WriteLine(script);
            var words = System.Text.RegularExpressions.Regex.Matches(script ?? "", "\"([^\"]*)\"|(\\S+)").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (words.Count == 0) return false;
            string name = words[0].TrimStart('_', '-', '!');
            bool scripted = words[0].TrimStart('_', '!').StartsWith("-");
            var queued = Input.RhinoGet.Answers.ToList();
            Input.RhinoGet.Answers.Clear();
            foreach (var w in words.Skip(1).Where(w => !w.Equals("_Enter", StringComparison.OrdinalIgnoreCase)).Concat(queued)) Input.RhinoGet.Answers.Enqueue(w);
            var doc = RhinoDoc.ActiveDoc;
            if (name.Equals("Save", StringComparison.OrdinalIgnoreCase) && doc != null && !string.IsNullOrEmpty(doc.Path)) return doc.Write();
            if (name.Equals("SaveAs", StringComparison.OrdinalIgnoreCase) || name.Equals("Save", StringComparison.OrdinalIgnoreCase))
            {
                string path = doc == null ? null : Input.RhinoGet.ReadAnswer("Save file name");
                return !string.IsNullOrEmpty(path) && doc.Write(path);
            }
            return Commands.Command.RunCommand(name, doc, scripted ? Commands.RunMode.Scripted : Commands.RunMode.Interactive) == Commands.Result.Success;
        }
        public static IntPtr MainWindowHandle() { return IntPtr.Zero; }
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }
    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        public DocumentOpenEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
    }
    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        public DocumentSaveEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
    }

    /// <summary>
    /// An in-memory document: objects with attributes, layers, user strings, views, undo records. Rhino's file handling is
    /// <see cref="Open"/>, <see cref="Write"/> and <see cref="Close"/> here (the plain File3dm format of this stand-in); they raise
    /// the document events as Rhino does.
    /// </summary>
    public class RhinoDoc
    {
        static uint s_serial;
        /// <summary>As in Rhino there is always a document: an untitled empty one until another is opened.</summary>
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument, EndOpenDocument, EndOpenDocumentInitialViewUpdate;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument, EndSaveDocument;

        public RhinoDoc()
        {
            RuntimeSerialNumber = ++s_serial;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Strings = new StringTable(this);
            Views = new ViewTable(this);
        }

        public uint RuntimeSerialNumber { get; }
        public string Path { get; set; }
        public string Name => string.IsNullOrEmpty(Path) ? null : System.IO.Path.GetFileName(Path);
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public StringTable Strings { get; }
        public ViewTable Views { get; }
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public bool IsOpening { get; private set; }
        public bool IsInitializing => false;
        public bool Modified { get; set; }

        public ObjectAttributes CreateDefaultAttributes() { return new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex }; }

        /// <summary>Reads a file of this stand-in's File3dm format (a missing file gives an empty document with that path),
        /// makes it the active document and raises BeginOpenDocument, EndOpenDocument, EndOpenDocumentInitialViewUpdate.
        /// Null (and a message) when the file is not of that format.</summary>
        public static RhinoDoc Open(string filePath)
        {
            string full = System.IO.Path.GetFullPath(filePath);
            bool exists = System.IO.File.Exists(full);
            var file = exists ? FileIO.File3dm.Read(full) : null;
            if (exists && file == null) { RhinoApp.WriteLine("Unable to open " + full + ": not a file of the stand-in's format."); return null; }
            if (ActiveDoc != null) CloseDocument?.Invoke(null, new DocumentEventArgs(ActiveDoc)); // Rhino closes the current document first
            var doc = new RhinoDoc { Path = full, IsOpening = true };
            ActiveDoc = doc;
            var e = new DocumentOpenEventArgs(doc, full);
            BeginOpenDocument?.Invoke(null, e);
            file?.CopyTo(doc);
            doc.IsOpening = false;
            EndOpenDocument?.Invoke(null, e);
            EndOpenDocumentInitialViewUpdate?.Invoke(null, e);
            doc.Views.Redraw();
            return doc;
        }

        /// <summary>Save (no path) or Save As: writes the document in this stand-in's File3dm format, raising BeginSaveDocument and
        /// EndSaveDocument; <see cref="Path"/> becomes the file written.</summary>
        public bool Write(string path = null)
        {
            path = System.IO.Path.GetFullPath(path ?? Path);
            var e = new DocumentSaveEventArgs(this, path);
            BeginSaveDocument?.Invoke(null, e);
            bool ok = FileIO.File3dm.FromDocument(this).Write(path);
            EndSaveDocument?.Invoke(null, e); // as in Rhino, the document keeps its old path while the event runs
            if (ok) { Path = path; Modified = false; }
            return ok;
        }

        /// <summary>Raises CloseDocument; as in Rhino an untitled empty document takes the place of the closed one.</summary>
        public void Close()
        {
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            if (ActiveDoc == this) ActiveDoc = new RhinoDoc();
        }

        // ---- undo ----
        sealed class UndoRecord
        {
            public uint Serial;
            public List<RhinoObject> Objects; // the object table to go back to: as it was before (undo) or after (redo)
            public readonly List<(string description, EventHandler<Commands.CustomUndoEventArgs> handler, object tag)> Custom = new List<(string, EventHandler<Commands.CustomUndoEventArgs>, object)>();
        }
        readonly List<UndoRecord> _undo = new List<UndoRecord>(), _redo = new List<UndoRecord>();
        UndoRecord _open;
        uint _undoSerial;

        /// <summary>Opens an undo record; it keeps the object table as it is now and the custom undo events added until EndUndoRecord.</summary>
        public uint BeginUndoRecord(string description)
        {
            if (_open != null) return 0;
            _open = new UndoRecord { Serial = ++_undoSerial, Objects = Objects.Snapshot() };
            _redo.Clear();
            return _open.Serial;
        }
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_open == null || _open.Serial != undoRecordSerialNumber) return false;
            _undo.Add(_open); _open = null;
            return true;
        }
        public bool AddCustomUndoEvent(string description, EventHandler<Commands.CustomUndoEventArgs> undoEventHandler, object tag)
        {
            if (_open == null || undoEventHandler == null) return false;
            _open.Custom.Add((description, undoEventHandler, tag));
            return true;
        }
        /// <summary>Undoes the last record: calls its custom undo handlers (last first) and puts the object table back as it was.</summary>
        public bool Undo() { return Step(_undo, _redo, false); }
        /// <summary>Redoes the last undone record: calls its custom undo handlers with CreatedByRedo and puts the objects back.</summary>
        bool Step(List<UndoRecord> from, List<UndoRecord> to, bool redo)
        {
            if (from.Count == 0) return false;
            var r = from[from.Count - 1]; from.RemoveAt(from.Count - 1);
            var now = Objects.Snapshot();
            for (int k = 0; k < r.Custom.Count; k++)
            {
                var c = r.Custom[redo ? k : r.Custom.Count - 1 - k];
                c.handler(this, new Commands.CustomUndoEventArgs(this, c.description, c.tag, redo));
            }
            Objects.Restore(r.Objects);
            r.Objects = now; to.Add(r);
            Views.Redraw();
            return true;
        }
    }
}
