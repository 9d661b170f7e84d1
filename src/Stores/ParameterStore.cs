/*
 * Keeps one wing design in step with its Excel parameter workbook and the Rhino document.
 * InitializeExcel attaches the workbook, stores its ChannelData in WingParameters and subscribes
 * OnSheetChange, which re-reads the sheet and recomputes. The save and open handlers leave
 * reattachment to OnIdleEvent, which starts one-shot debounce timers whose handlers marshal
 * ExpireSolution or ExpireSolutionOpenDoc onto the UI thread. ComputeWing checks the licence,
 * builds a CanopyModel2 from WingParameters and the curves in selectedCurves, and writes status to
 * mainViewModel, which must be set before any compute. The remaining members unroll, bake and
 * drive the canopy canvas against the last model in wingCalculator.
 */
using App.Caching;
using Canopy;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Calleria.ExcelMan;

namespace Calleria.UI.Stores
{
    public partial class ParameterStore : CurveHelper
    {
        #region initSelectedCurves()
        /// <summary>
        /// Any exception from building the cache is swallowed. selectedCurves then keeps its
        /// previous value, which is null on first construction because the field has no
        /// initializer.
        /// </summary>
        public void initSelectedCurves()
        {
            // Initialize a new set of selected curves
            try
            {
                // A new cache drops every curve assignment made so far.
                selectedCurves = new CurvePageCache();
            }
            catch
            {
            }
        }
        #endregion


        /// <summary>
        /// Set by OnDocumentOpen only while automatic initialization is armed; OnIdleEvent clears
        /// it when it starts the open-document timer.
        /// </summary>
        public bool DocumentOpenCompleteFlag { get; private set; }
        /// <summary>
        /// Set once a workbook is attached and cleared on document close. It gates OnSaveDocument
        /// and GetFreshWingData.
        /// </summary>
        public bool ExcelInitialized { get; set; }
        public bool EventHandlerRegistered { get; private set; }
        public bool FollowingSaveCommand { get; private set; }
        /// <summary>
        /// Raised after a successful workbook save; OnIdleEvent consumes it by starting the 500 ms
        /// timer.
        /// </summary>
        public bool SaveAsCompleteFlag { get; private set; }
        /// <summary>
        /// While true, OnSaveDocument leaves the workbook unsaved.
        /// </summary>
        public bool WizardSaveAsInProgress { get; set; }

        public bool DocNotFirstOpenFlag { get; private set; }
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. This lock keeps Start in
        /// OnIdleEvent and Stop in the Elapsed handler from interleaving, and because it is static
        /// it is shared by every ParameterStore instance.
        /// </summary>
        private static readonly object timerLock = new object();
        private static readonly object timerLockOpenDoc = new object();

        /// <summary>
        /// Armed by InitializeExcel through initOnOpen and disarmed by OnDocumentOpen, so one armed
        /// state triggers at most one reattachment.
        /// </summary>
        public bool initExcelAutomatically = false;
        /// <summary>
        /// Shared by every CanopyModel2 that ComputeWing creates and by all canopy canvas
        /// refreshes, so all previews draw into one conduit.
        /// </summary>
        public PreviewConduit globalPreviewConduit = new PreviewConduit();
        public delegate void ExpireSolutionDelegate();
        /// <summary>
        /// These delegates are created once and handed to RhinoApp.InvokeOnUiThread by the timer
        /// handlers.
        /// </summary>
        private ExpireSolutionDelegate handler;

        public delegate void ExpireSolutionDelegateOpenDoc();
        private ExpireSolutionDelegateOpenDoc handlerOpenDoc;

        public Calleria.ExcelMan.ExcelManager excelMan = new ExcelManager();
        /// <summary>
        /// The workbook whose SheetChange is currently subscribed. InitializeExcel compares it with
        /// excelMan.xlWorkbook to decide whether to subscribe again.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook globalWB;
        public CurvePageCache selectedCurves;
        /// <summary>
        /// Path of the attached workbook, read by every call to excelMan.readFile in this class.
        /// </summary>
        private string associatedWB = "";
        /// <summary>
        /// True from a successful InitializeExcel until close. ExpireSolutionOpenDoc and
        /// OnDocumentClose check it before closing Excel.
        /// </summary>
        private bool excelOpened = false;
        public bool FirstOpen { get; private set; } = true;
        /// <summary>
        /// Static, so all instances share one parameter set, and each constructor replaces it with
        /// an empty ChannelData.
        /// </summary>
        private static ChannelData WingParameters;
        public Calleria.UI.ViewModels.MainViewModel mainViewModel;

        private int iterator = 0;
        /// <summary>
        /// Replaced by each compute; on the threaded path the assignment happens inside the
        /// generation action handed to TaskRunner.
        /// </summary>
        public CanopyModel2 wingCalculator;

        public PreviewPreferences previewPreferences = new PreviewPreferences();
        public BakingPreferences bakePreferences = new BakingPreferences();
        public OffsetPreferences _OffsetPreferences = new OffsetPreferences();

        private int saveCounterPS = 0;
        // Set by RecomputeWingWithScalingReference and consumed inside ComputeWing.
        internal Rhino.Geometry.Curve _pendingScalingReferenceFlatProfile;


        // Debounce timer to prevent excessive events.
        System.Timers.Timer debounceTimer = new System.Timers.Timer();
        System.Timers.Timer debounceTimerOpenDoc = new System.Timers.Timer();
        /// <summary>
        /// Both timers are configured here but not started; only OnIdleEvent starts them.
        /// </summary>
        public ParameterStore()
        {
            initSelectedCurves();
            handler = new ExpireSolutionDelegate(ExpireSolution);
            handlerOpenDoc = new ExpireSolutionDelegateOpenDoc(ExpireSolutionOpenDoc);
            excelMan = new ExcelManager();
            // Resets the shared parameters until a workbook is read.
            WingParameters = new ChannelData();

            // Configure the timer to use a 500ms debounce interval
            debounceTimer = new System.Timers.Timer();
            debounceTimer.Interval = 500; // 500ms debounce period
            debounceTimer.AutoReset = false; // Only fire once per debounce period
            debounceTimer.Elapsed += OnDebounceSaveAsElapsed;

            debounceTimerOpenDoc = new System.Timers.Timer();
            debounceTimerOpenDoc.Interval = 1500; //1500ms debounce period
            debounceTimerOpenDoc.AutoReset = false; // Only fire once per debounce period
            debounceTimerOpenDoc.Elapsed += OnDebounceOpenDocElapsed;
        }

        /// <summary>
        /// Runs on the UI thread after the save debounce. It closes Excel without checking
        /// excelOpened, drops all curve assignments and reattaches the workbook for the document's
        /// current path, arming reattachment for the next open.
        /// </summary>
        private void ExpireSolution()
        {
            //explicitly closing excel
            excelMan.CloseExcel();
            excelOpened = false;
            selectedCurves = new CurvePageCache();
            // initialize Excel with a new file and associate it with the active Rhino document.
            InitializeExcel("test.xlsx", true);
        }
        /// <summary>
        /// Runs on the UI thread after the open debounce. Unlike ExpireSolution, it keeps
        /// selectedCurves, which OnDocumentOpen has already reset, and closes Excel only if it is
        /// open.
        /// </summary>
        private void ExpireSolutionOpenDoc()
        {
            if (excelOpened)
            {
                excelMan.CloseExcel();
                excelOpened = false;
            }
            InitializeExcel("test.xlsx", true);
        }

        // Attaches the parameter workbook <doc>.xlsx beside the document (copied from the import template that ships
        // beside the plug-in when it is missing), reads the wing parameters and follows the sheet's changes.
        // initOnOpen: initialize again by itself once the next document has been opened.
        public void InitializeExcel(string importFile, bool initOnOpen)
        {
            // Returns before touching Excel, leaving ExcelInitialized, excelOpened and
            // WingParameters as they were.
            if (string.IsNullOrEmpty(RhinoDoc.ActiveDoc?.Path))
            {
                RhinoApp.WriteLine("Save the document first: its parameter workbook is kept beside it.");
                return;
            }
            // The template is resolved against the folder of the plug-in assembly, so passing
            // "test.xlsx" names the file of that name beside the plug-in.
            string template = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), importFile);
            excelMan.SolveInstance(template, out string workbook, out bool workbookExists, out ChannelData data);
            // On failure the workbook string is printed to the command line and nothing is
            // attached.
            if (!workbookExists || data == null)
            {
                RhinoApp.WriteLine(workbook);
                return;
            }
            WingParameters = data;
            associatedWB = workbook;
            excelMan.xlApp.Visible = true;
            // Subscribes only when the workbook object changed, so repeated calls against the same
            // workbook do not stack SheetChange handlers.
            if (globalWB != excelMan.xlWorkbook)
            {
                globalWB = excelMan.xlWorkbook;
                globalWB.SheetChange += OnSheetChange;
            }
            excelOpened = true;
            ExcelInitialized = true;
            // Stored so the next OnDocumentOpen decides whether to reattach on its own.
            initExcelAutomatically = initOnOpen;
        }

        /// <summary>
        /// Saving the workbook happens during the save event, but reattaching is deferred to
        /// OnIdleEvent and the 500 ms timer, so it runs after the save has finished.
        /// </summary>
        public void OnSaveDocument(object sender, DocumentSaveEventArgs e)
        {
            // The wizard's Save As starts a new design whose workbook the wizard writes: the old one is not carried over.
            if (!ExcelInitialized || WizardSaveAsInProgress)
                return;
            if (excelMan.saveExcel(e))
                SaveAsCompleteFlag = true; // re-initialized for the new name after the debounce (OnIdleEvent)
        }

        /// <summary>
        /// Unsubscribes before closing so the closed workbook no longer calls OnSheetChange. The
        /// reset state makes GetFreshWingData return null until a workbook is attached again.
        /// </summary>
        public void OnDocumentClose(object sender, DocumentEventArgs e)
        {
            if (!excelOpened)
                return;
            if (globalWB != null)
                globalWB.SheetChange -= OnSheetChange;
            globalWB = null;
            excelMan.CloseExcel();
            excelOpened = false;
            ExcelInitialized = false;
            associatedWB = "";
        }

        /// <summary>
        /// Elapsed arrives on a thread-pool thread. The timer is stopped under the same lock that
        /// OnIdleEvent starts it with, and ExpireSolution, which touches Excel and the curve cache,
        /// is posted to the Rhino UI thread after a short delay.
        /// </summary>
        private void OnDebounceSaveAsElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (timerLock)
            {
                // Stop the timer after it elapses
                debounceTimer.Stop();
                debounceTimer.Enabled = false;

                // Queue the operation to run on the UI thread
                Task.Delay(10).ContinueWith((task) =>
                {
                    RhinoApp.InvokeOnUiThread(handler);
                });
            }
        }
        /// <summary>
        /// Same pattern as the save timer, posting ExpireSolutionOpenDoc to the UI thread.
        /// </summary>
        private void OnDebounceOpenDocElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (timerLockOpenDoc)
            {
                // Stop the timer after it elapses
                debounceTimerOpenDoc.Stop();
                debounceTimerOpenDoc.Enabled = false;

                // Queue the operation to run on the UI thread
                Task.Delay(10).ContinueWith((task) =>
                {
                    RhinoApp.InvokeOnUiThread(handlerOpenDoc);
                });
            }
        }

        /// <summary>
        /// Each flag is consumed once and turned into a timer start. For example, a save raises
        /// SaveAsCompleteFlag, the next idle starts the timer, and ExpireSolution runs about 500 ms
        /// later on the UI thread.
        /// </summary>
        public void OnIdleEvent(object sender, EventArgs e)
        {
            if (SaveAsCompleteFlag)
            {
                SaveAsCompleteFlag = false;
                lock (timerLock)
                {
                    debounceTimer.Start();
                }
            }
            if (DocumentOpenCompleteFlag)
            {
                DocumentOpenCompleteFlag = false;
                lock (timerLockOpenDoc)
                {
                    debounceTimerOpenDoc.Start();
                }
            }
        }

        /// <summary>
        /// Curve assignments are reset on every open. The open timer is armed only when
        /// InitializeExcel requested it, and disarming here means a later open does nothing until
        /// InitializeExcel arms it again.
        /// </summary>
        public void OnDocumentOpen(object sender, DocumentOpenEventArgs e)
        {
            initSelectedCurves();
            if (initExcelAutomatically == true)
            {
                DocumentOpenCompleteFlag = true;
                initExcelAutomatically = false;
            }
        }

        /// <summary>
        /// Returns as soon as any known token file exists. Otherwise it creates the common-data
        /// folder and lets the user pick a file to copy in as LicenceToken.lic.
        /// </summary>
        private void checkLicenceToken()
        {
            string commonDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The ?? chain probes the three candidates in order and stops at the first existing
            // file.
            string tokenPath = ProbeToken(commonDataPath, "Calleria", "LicenceToken.lic")
                            ?? ProbeToken(commonDataPath, "AlveNix", "LicenceToken.lic")
                            ?? ProbeToken(commonDataPath, "AlveNix", "LicenceToken.dll");

            if (tokenPath != null)
                return;

            // Only create the folder when we genuinely need to install a fresh token.
            // (Reaching here means no token was found in any known location — likely first run.)
            string calleriaFolder = Path.Combine(commonDataPath, "Calleria");
            // The destination is always named LicenceToken.lic, even when the chosen file is a
            // .dll.
            tokenPath = Path.Combine(calleriaFolder, "LicenceToken.lic");

            if (!Directory.Exists(calleriaFolder))
            {
                // If the folder cannot be created, the error is logged and no dialog is shown.
                try { Directory.CreateDirectory(calleriaFolder); }
                catch (Exception exc) { RhinoApp.WriteLine("Error creating directory: " + exc.Message); return; }
            }

            // Show user-friendly dialog
            DialogResult result = MessageBox.Show(
                "The Calleria plugin requires a licence token to run.\n\n" +
                "Please click 'OK' to browse and locate your LicenceToken file.\n\n" +
                "Click 'Cancel' if you want to skip this step (plugin will not function without the licence).",
                "Licence Token Required",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);

            // If user cancels, exit gracefully
            if (result != DialogResult.OK)
            {
                RhinoApp.WriteLine("Licence token setup cancelled by user.");
                return;
            }

            // Show file browser dialog
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Title = "Locate Licence Token DLL",
                Filter = "Licence files (*.lic;*.dll)|*.lic;*.dll|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true,
                CheckFileExists = true,
                CheckPathExists = true
            };

            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                string selectedFile = fileDialog.FileName;

                // Attempt to copy the selected file to the destination
                try
                {
                    // overwrite: true replaces any file already at the destination.
                    File.Copy(selectedFile, tokenPath, overwrite: true);
                    RhinoApp.WriteLine("Licence token successfully acquired.");

                    // Show success message to user
                    MessageBox.Show(
                        "Licence token successfully installed!\n\n" +
                        "The plugin is now ready to use.",
                        "Success",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                catch (UnauthorizedAccessException)
                {
                    // The permission message shows both paths so the user can copy the file by
                    // hand.
                    RhinoApp.WriteLine("Error: Administrator privileges may be required to copy the file to ProgramData folder.");
                    MessageBox.Show(
                        $"Could not copy the file due to permissions.\n\n" +
                        $"Please manually copy:\n{selectedFile}\n\n" +
                        $"To:\n{tokenPath}\n\n" +
                        $"You may need administrator privileges.",
                        "Permission Denied",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                catch (Exception exc)
                {
                    RhinoApp.WriteLine("Error copying licence token: " + exc.Message);
                    MessageBox.Show(
                        "Failed to copy licence token: " + exc.Message,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            else
            {
                RhinoApp.WriteLine("Licence token selection cancelled by user.");
            }
        }

        // Checks a single candidate licence token location. Returns the path if the file exists, null otherwise.
        private static string ProbeToken(string commonData, string folder, string filename)
        {
            string candidate = Path.Combine(commonData, folder, filename);
            return File.Exists(candidate) ? candidate : null;
        }

        /// <summary>
        /// Excel raises this for a change to any cell on any sheet of the workbook. The whole
        /// workbook is re-read and the wing recomputed on the threaded path.
        /// </summary>
        private void OnSheetChange(object Sh, Microsoft.Office.Interop.Excel.Range Target)
        {
            WingParameters = new ChannelData();
            WingParameters = excelMan.readFile(associatedWB, excelMan.xlApp);
            ComputeWing(true);
        }

        /// <summary>
        /// Reads the embedded build resource and needs at least two lines. For example,
        /// "name\nstamp" returns "name\nBuild date: stamp", while a single line or a missing
        /// resource returns "Build date not found".
        /// </summary>
        private string getBuildName()
        {
            // Get the current assembly
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Define the resource name (adjust based on your namespace and file location)
            string resourceName = "Calleria.Properties.BuildDate.txt";

            // Open the resource stream and read its content
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return "Build date not found";
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    // Stripping \r first makes CRLF and LF files split into the same lines. A
                    // trailing newline therefore yields an empty second line, so "name\n" returns
                    // "name\nBuild date: ".
                    string[] lines = reader.ReadToEnd().Replace("\r", "").Split('\n');
                    if (lines.Length > 1)
                    {
                        string l1 = lines[0];
                        string l2 = ("Build date: " + lines[1]);
                        string l3 = l1 + "\n" + l2;
                        return l3;
                    }
                    else
                    {
                        return "Build date not found";
                    }
                }
            }
        }

        public void ComputeWorker()
        {
        }

        /// <summary>
        /// The licence check gates everything. With threaded false the model is built and generated
        /// here. With threaded true the workbook is re-read, the shared TaskRunner is cancelled and
        /// generation is handed to it, and the status text is written once Start returns. All
        /// exceptions thrown in this method's own body become the status text.
        /// </summary>
        public void ComputeWing(bool threaded = false)
        {
            if (nativeUnrolligClassses.Utility.ValidateLicenceC(
                    out int LicTimeRemaining, out int allowContinuousLEStrutRaw))
            {
                // The raw value enables the continuous leading-edge strut only when it is
                // positive; for example, 0 gives false and 3 gives true.
                int deltaDays = allowContinuousLEStrutRaw;
                bool allowContinuousLEStrut = deltaDays > 0;
                try
                {
                    // setOffsets runs before either branch, so on the threaded path it uses
                    // WingParameters as they were before the re-read further down.
                    setOffsets();
                    string warningText = "";
                    if (!threaded)
                    {
                        // wingCalculator is replaced before the edge checks below. A missing edge
                        // therefore stops the compute while the field already holds a new,
                        // ungenerated model.
                        wingCalculator = new CanopyModel2(in WingParameters, globalPreviewConduit);

                        // Split-flap assignments are resolved before the cache becomes the model's
                        // base geometry.
                        selectedCurves.ResolveSplitFlapAssignments();
                        wingCalculator.BaseGeometry = selectedCurves;
                        if (selectedCurves.LEadingCurve != null)
                            wingCalculator.LeadingCurve = selectedCurves.LEadingCurve;

                        if (selectedCurves.LEadingCurve == null)
                            throw new Exception("Error: Leading edge curve is not assigned. Please assign leading edge curve and click Update.");
                        if (selectedCurves.TEdgeCurve == null)
                            throw new Exception("Error: Trailing edge is not assigned. Please assign trailing edge curve and click Update.");

                        // The cache's curves are wired to the model's inputs in these fixed pairs.
                        // The threaded branch repeats the same pairs, so the two must change
                        // together.
                        wingCalculator.LeadingCurveId = selectedCurves.MidStrutCurve;
                        wingCalculator.ReferenceCurve = selectedCurves.TEdgeCurve;
                        wingCalculator.ReferenceCurveId = selectedCurves.BottomEdge;
                        wingCalculator.ProfileCurve = selectedCurves.TopEdge;
                        wingCalculator.ProfileCurveId = selectedCurves.MiddleLeverPath;

                        // Preview flags are applied before Generate.
                        wingCalculator.ApplyPreview(previewPreferences);

                        // Apply user-chosen scaling reference captured before the recompute.
                        if (_pendingScalingReferenceFlatProfile != null)
                            wingCalculator.SetTrajectory(_pendingScalingReferenceFlatProfile);

                        // Passes a default token and no dispatcher, so this build cannot be
                        // cancelled and is not marshalled anywhere.
                        wingCalculator.Generate(allowContinuousLEStrut, mainViewModel, default, null);

                        // Refresh the canopy canvas preview curves against the freshly built wing.
                        RefreshCanopyCanvasPreviewQuietly();

                        // Only this branch refreshes the canopy canvas preview before the optional
                        // export.
                        if (mainViewModel.AutoUnroll == true)
                        {
                            wingCalculator.Export();
                        }
                    }
                    else
                    {
                        // The shared runner is cancelled before the new generation is started on
                        // it.
                        var task = TaskRunner.GetInstance();
                        // The dispatcher is taken here on the calling thread so the generation
                        // action can post its progress update through it.
                        System.Windows.Threading.Dispatcher dispatcher = mainViewModel.Dispatcher;
                        mainViewModel._ProgressStatus = 0;
                        task.Cancel();
                        // The edge checks below run before Start, so a missing edge is reported
                        // without any generation being started.
                        WingParameters = excelMan.readFile(associatedWB, excelMan.xlApp);
                        if (selectedCurves.LEadingCurve == null)
                            throw new Exception("Error: Leading edge curve is not assigned. Please assign leading edge curve and click Update.");
                        if (selectedCurves.TEdgeCurve == null)
                            throw new Exception("Error: Trailing edge is not assigned. Please assign trailing edge curve and click Update.");
                        // The action receives the runner's token and passes it, with the
                        // dispatcher, to Generate. Unlike the synchronous branch, it neither
                        // applies the pending scaling reference nor refreshes the canvas preview.
                        Action<System.Threading.CancellationToken> generate = new Action<System.Threading.CancellationToken>((cancellationToken) =>
                        {
                            wingCalculator = new CanopyModel2(in WingParameters, globalPreviewConduit);
                            selectedCurves.ResolveSplitFlapAssignments();
                            wingCalculator.BaseGeometry = selectedCurves;
                            if (selectedCurves.LEadingCurve != null)
                                wingCalculator.LeadingCurve = selectedCurves.LEadingCurve;

                            if (selectedCurves.LEadingCurve == null)
                                throw new Exception("Error: Leading edge curve is not assigned. Please assign leading edge curve and click Update.");
                            if (selectedCurves.TEdgeCurve == null)
                                throw new Exception("Error: Trailing edge is not assigned. Please assign trailing edge curve and click Update.");
                            wingCalculator.LeadingCurveId = selectedCurves.MidStrutCurve;
                            wingCalculator.ReferenceCurve = selectedCurves.TEdgeCurve;
                            wingCalculator.ReferenceCurveId = selectedCurves.BottomEdge;
                            wingCalculator.ProfileCurve = selectedCurves.TopEdge;
                            wingCalculator.ProfileCurveId = selectedCurves.MiddleLeverPath;

                            wingCalculator.ApplyPreview(previewPreferences);

                            wingCalculator.Generate(allowContinuousLEStrut, mainViewModel, cancellationToken, dispatcher);
                            // Progress is set to 100 through the dispatcher only after Generate
                            // returns.
                            dispatcher.Invoke((Action)(() => mainViewModel._ProgressStatus = 100), null);
                            if (mainViewModel.AutoUnroll == true)
                            {
                                wingCalculator.Export();
                            }
                        });
                        task.Start(generate);
                    }
                    // For example, a build text of "A\nBuild date: B" with 30 days left gives
                    // "A\nBuild date: B\n30 days remaining from licence\n" followed by the warning
                    // text.
                    string buildname = getBuildName();
                    mainViewModel.DisplayError = false;
                    string r0 = getBuildName();
                    string r1 = LicTimeRemaining.ToString() + " days remaining from licence";
                    string r = r0;
                    r += "\n";
                    r += r1;
                    r = r + "\n";
                    r += warningText;

                    // Any warning text raises DisplayError.
                    if (warningText.Count() > 0)
                    {
                        mainViewModel.DisplayError = true;
                    }
                    mainViewModel.ErrorText = r;
                }
                catch (Exception exc)
                {
                    // The exception message replaces the whole status, including the build and
                    // licence lines.
                    mainViewModel.DisplayError = true;
                    mainViewModel.ErrorText = exc.Message;
                }
            }
            else
            {
                // Nothing is computed, and wingCalculator keeps its previous model.
                mainViewModel.DisplayError = true;
                mainViewModel.ErrorText = "licence expired";
            }
        }

        //get stuff from excel wing wizzard etc
        private void setOffsets()
        {
            // Copies at most the first four samples into Offset1 to Offset4. For example, two
            // samples set Offset1 and Offset2 and leave Offset3 and Offset4 unchanged, and samples
            // past the fourth are ignored.
            for (int i = 0; i < WingParameters.Samples().Count; i++)
            {
                if (i == 0) mainViewModel.ToolpathsViewModel.Offset1 = WingParameters.Samples()[i];
                if (i == 1) mainViewModel.ToolpathsViewModel.Offset2 = WingParameters.Samples()[i];
                if (i == 2) mainViewModel.ToolpathsViewModel.Offset3 = WingParameters.Samples()[i];
                if (i == 3) mainViewModel.ToolpathsViewModel.Offset4 = WingParameters.Samples()[i];
            }
        }

        /// <summary>
        /// Reapplies the preview flags to the existing model without reading the workbook or
        /// recomputing.
        /// </summary>
        public void RedrawWing()
        {
            if (wingCalculator != null)
            {
                wingCalculator.ApplyPreview(previewPreferences);
                wingCalculator.RefreshPreview();
            }
        }
        /// <summary>Re-reads the workbook and computes the wing; true when a computed wing is there afterwards.
        /// forceCsRecalc: ScaleWingCommand passes false; it writes the CS summary itself (ApplyCsSummary), so the recompute is the same.</summary>
        public bool RecomputeWing(bool threaded = false, bool forceCsRecalc = false)
        {
            // Re-reads the workbook into the shared parameters before computing. The return value
            // only tells whether wingCalculator has a Result once ComputeWing returns.
            WingParameters = new ChannelData();
            WingParameters = excelMan.readFile(associatedWB, excelMan.xlApp);
            ComputeWing(threaded);
            return wingCalculator?.Result != null;
        }

        /// <summary>
        /// Recomputes the wing with a user-chosen scaling reference for adaptive spacing.
        /// </summary>
        public void RecomputeWingWithScalingReference(Rhino.Geometry.Curve oldFlatProfile)
        {
            // The field is set before the compute and cleared in finally, so a throw during the
            // recompute cannot leave the reference to affect a later compute.
            _pendingScalingReferenceFlatProfile = oldFlatProfile;
            try
            {
                RecomputeWing(false);
            }
            finally
            {
                _pendingScalingReferenceFlatProfile = null;
            }
        }

        /// <summary>
        /// Reads the workbook without storing or computing anything. It returns null until a
        /// workbook is attached.
        /// </summary>
        public ChannelData GetFreshWingData()
        {
            if (!ExcelInitialized || string.IsNullOrEmpty(associatedWB))
                return null;

            return excelMan.readFile(associatedWB, excelMan.xlApp);
        }

        /// <summary>
        /// Does nothing while no model exists.
        /// </summary>
        internal void BakeSelectedComponents()
        {
            if (wingCalculator != null)
            {
                wingCalculator.Result.BakeSelectedComponents(bakePreferences);
            }
        }

        /// <summary>
        /// Assigned by each run in ParameterStore.Simulation; AbortSimulation cancels whichever run
        /// stored it last.
        /// </summary>
        private CancellationTokenSource _simulationCts;

        /// <summary>
        /// Does nothing before any simulation has started.
        /// </summary>
        public void AbortSimulation()
        {
            _simulationCts?.Cancel();
        }

        /// <summary>
        /// Exports from the existing model without recomputing.
        /// </summary>
        public void UnrollLeadingEdge()
        {
            if (wingCalculator != null)
            {
                wingCalculator.Export();
            }
        }
        /// <summary>
        /// The null check looks at the old model, and the partial update then runs on whatever
        /// model the recompute left in wingCalculator.
        /// </summary>
        public void UnrollLEadingEdgeContinuous()
        {
            if (wingCalculator != null)
            {
                RecomputeWing();
                wingCalculator.ApplyPartialUpdate();
            }
        }
        public void UnrollMiddleStrut()
        {
            if (wingCalculator != null)
            {
                RecomputeWing();
                RecomputeWing();
                wingCalculator.ApplySpacingDefaults();
            }
        }
        /// <summary>
        /// After positioning, the canvas curves are rebuilt against the context the new layout
        /// gives.
        /// </summary>
        public void UnrollSailCanopy(bool reloft = false)
        {
            if (wingCalculator != null)
            {
                wingCalculator.PositionScene(reloft);
                RebuildCanopyCanvasCurves();
            }
        }

        // ── Canopy canvas ──
        private CanopyCanvas _canopyCanvas;
        /// <summary>
        /// Created lazily on first access and kept for the life of the store.
        /// </summary>
        public CanopyCanvas CanopyCanvas
        {
            get
            {
                if (_canopyCanvas == null)
                    _canopyCanvas = new CanopyCanvas();
                return _canopyCanvas;
            }
        }

        /// <summary>
        /// Returns the context for the current canopy captures — preferring a
        /// just-computed wing, falling back to a context restored from the
        /// document. Restored contexts are cached per document.
        /// </summary>
        private Canopy.CanopyModel _restoredCanvasContext;
        /// <summary>
        /// RuntimeSerialNumber of the document the cached context was read from, or 0 when there
        /// was no active document.
        /// </summary>
        private uint _restoredCanvasContextDoc;

        /// <summary>
        /// A context from the live wing is returned without being cached. The cache matters only
        /// when no computed wing supplies one.
        /// </summary>
        public Canopy.CanopyModel GetCanopyCanvasContext()
        {
            var fresh = wingCalculator?.Result?.GetCanopy()?.CanopyCanvasContext();
            if (fresh != null)
                return fresh;

            // For example, moving from document 5 to document 7 forces a re-read, while staying on
            // 7 reuses the cache. A null read is retried on every call.
            var docSerial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            if (_restoredCanvasContext == null || _restoredCanvasContextDoc != docSerial)
            {
                _restoredCanvasContext = Canopy.CanopyModel.ReadFromDocument();
                _restoredCanvasContextDoc = docSerial;
            }

            // Top up a restored context that has no canopy breps from the live wing.
            if (_restoredCanvasContext != null && _restoredCanvasContext.Patches.Count == 0)
            {
                // The breps are appended to the cached context itself. Later calls therefore see a
                // non-zero count and do not add them again, unless the wing had no breps.
                var wingBreps = wingCalculator?.Result?._builtCanopyBreps;
                if (wingBreps != null)
                    _restoredCanvasContext.Patches.AddRange(wingBreps);
            }

            return _restoredCanvasContext;
        }

        public bool RemoveCanopyCanvasCurveAt(int index)
        {
            return CanopyCanvas.RemoveCurveAt(index, GetCanopyCanvasContext(), globalPreviewConduit);
        }

        /// <summary>
        /// Needs one selected curve from the document. Everything, including the undo record, is
        /// wrapped so any exception becomes the status text.
        /// </summary>
        public void CaptureCanopyCanvasCurve(CanopyAnchor anchor)
        {
            try
            {
                var context = GetCanopyCanvasContext();
                if (!this.TryGetSelectedCurve(out var selectedCurve, out var sourceId) || selectedCurve == null)
                {
                    mainViewModel.ErrorText = "Canopy canvas: select a single drawn curve on the unrolled canopy, then assign it.";
                    return;
                }

                var doc = RhinoDoc.ActiveDoc;
                // Without a document the record id is 0, and the finally ends only a record that
                // was opened.
                uint undoRecord = doc?.BeginUndoRecord("Assign canopy canvas curve") ?? 0;
                try
                {
                    // The capture takes the drawn object's display colour, or DarkOrange when the
                    // object cannot be found.
                    if (CanopyCanvas.TryAddColoredCurve(selectedCurve, anchor, context, DrawColorOf(sourceId), out var error))
                    {
                        int refreshedCount = CanopyCanvas.Refresh(context, globalPreviewConduit);

                        // Remove the drawn original once every capture on the canvas has been refreshed.
                        bool replaceSource = CanopyCanvas.IsEnabled() &&
                                             refreshedCount == CanopyCanvas.Curves().Count &&
                                             sourceId != Guid.Empty &&
                                             doc != null &&
                                             doc.Objects.Delete(sourceId, quiet: true);
                        // replaceSource is true only when the delete itself ran and succeeded. The
                        // short-circuit && keeps Delete from running unless the canvas is enabled,
                        // every capture refreshed, the id is non-empty and a document exists.
                        if (replaceSource)
                            doc.Views.Redraw();

                        // For example, the third capture with its source removed reports "added
                        // <anchor> curve (3 total), replaced the drawn original."
                        mainViewModel.DisplayError = false;
                        mainViewModel.ErrorText = $"Canopy canvas: added {anchor} curve ({CanopyCanvas.Curves().Count} total)" +
                                                  (replaceSource ? ", replaced the drawn original." : ".");
                    }
                    else
                    {
                        mainViewModel.DisplayError = true;
                        mainViewModel.ErrorText = "Canopy canvas: " + error;
                    }
                }
                finally
                {
                    if (undoRecord != 0)
                        doc.EndUndoRecord(undoRecord);
                }
            }
            catch (Exception exc)
            {
                mainViewModel.DisplayError = true;
                mainViewModel.ErrorText = exc.Message;
            }
        }

        /// <summary>
        /// Guid.Empty or an id not in the document falls back to DarkOrange.
        /// </summary>
        private static Color DrawColorOf(Guid guid)
        {
            var doc = RhinoDoc.ActiveDoc;
            var obj = doc?.Objects.FindId(guid);
            if (obj == null)
                return Color.DarkOrange;

            return obj.Attributes.DrawColor(doc);
        }

        /// <summary>
        /// Refresh receives whatever GetCanopyCanvasContext returns, including null.
        /// </summary>
        public void RebuildCanopyCanvasCurves()
        {
            var context = GetCanopyCanvasContext();
            CanopyCanvas.Refresh(context, globalPreviewConduit);
        }

        /// <summary>
        /// Runs after a synchronous compute. Errors are only logged to the command line, so a
        /// canvas failure cannot overwrite the compute's status text.
        /// </summary>
        private void RefreshCanopyCanvasPreviewQuietly()
        {
            try
            {
                var context = GetCanopyCanvasContext();
                if (context == null)
                    return;

                CanopyCanvas.Redraw(context, globalPreviewConduit, false);
            }
            catch (Exception exc)
            {
                RhinoApp.WriteLine("[Canopy canvas] Preview refresh failed: " + exc.Message);
            }
        }

        /// <summary>
        /// Turning the preview on with no patterned polylines rebuilds the curves; every other case
        /// just redraws the views.
        /// </summary>
        public void SetCanopyCanvasPreviewVisible(bool visible)
        {
            if (globalPreviewConduit == null)
                return;

            globalPreviewConduit.PatternEnabled(visible);
            // The rebuild goes through RebuildCanopyCanvasCurves, which also refreshes the
            // captures against the current context.
            if (visible && globalPreviewConduit.PatternedPolylines().Count == 0)
                RebuildCanopyCanvasCurves();
            else
                RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public void BakeCanopyCanvasSpineDiagnostics()
        {
            CanopyCanvas.RebuildDocumentCurves(GetCanopyCanvasContext());
        }

        public void BakeCanopyCanvasFlattenedCheck()
        {
            CanopyCanvas.ExportCurves(GetCanopyCanvasContext());
        }

        /// <summary>
        /// Clears the canvas captures and their preview; the status is written only when a view
        /// model is attached.
        /// </summary>
        public void ClearCanopyCanvasCurves()
        {
            CanopyCanvas.Clear2(globalPreviewConduit);
            if (mainViewModel != null)
                mainViewModel.ErrorText = "Canopy canvas: cleared all curves.";
        }

        internal void UnrollInfillPanel()
        {
            if (wingCalculator != null)
            {
                wingCalculator.ClearResults();
            }
        }

        /// <summary>
        /// Reads the offset for this index from the shared samples and applies it to both offset
        /// calls. For example, samples [2.5, 4] give 4 for index 1 and 0 for index 5.
        /// </summary>
        public void OffsetCurve(int index)
        {
            double offset = 0;
            if (index < WingParameters.Samples().Count)
            {
                offset = WingParameters.Samples()[index];
            }
            BrepEdgeOffsetter crvOffset = new BrepEdgeOffsetter();
            // The two output lists are not used afterwards.
            crvOffset.BuildOffsetSides(offset, out List<Curve> newCrvs, out List<Curve> refCurves);
            crvOffset.OffsetSelectedBreps(offset);
        }
    }
}
