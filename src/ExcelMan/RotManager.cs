/*
 * Finds live COM objects in the Windows running object table whose moniker display name contains
 * the class ID of one of the given ProgIDs. The string-array overload with display names does the
 * work: it maps each ProgID to an upper-case GUID string, walks the table one moniker at a time,
 * and collects each matching object and its display name into two parallel lists. The other
 * overloads call it and discard the names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Calleria.ExcelMan
{
    public static class RotManager
    {
        #region  COM interop

        [DllImport("ole32.dll")]
        static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

        [DllImport("ole32.dll")]
        static extern int GetRunningObjectTable(uint reserved, out IRunningObjectTable pprot);

        #endregion  COM interop

        public static List<object> GetRunningInstances(string progId)
        {
            return GetRunningInstances(new string[] { progId }, out _);
        }
        public static List<object> GetRunningInstances(string[] progIds)
        {
            return GetRunningInstances(progIds, out _);
        }
        public static List<object> GetRunningInstances(string[] progIds, out List<string> displayNames)
        {
            // The running object table is a Windows COM service: elsewhere (Mono on Linux) no instance is running.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { displayNames = new List<string>(); return new List<object>(); }
            ////
            ////  Convert ProgIds to Guid strings
            ////
            var guids = new List<string>();
            // ProgIDs that GetTypeFromProgID cannot resolve are skipped silently. If none
            // resolves, the loop below matches nothing and empty lists are returned.
            foreach (string progid in progIds)
            {
                var t = Type.GetTypeFromProgID(progid);
                if (t != null)
                    guids.Add(t.GUID.ToString().ToUpper());
            }

            IRunningObjectTable rot;

            GetRunningObjectTable(0, out rot);
            // A null table here, or a null enumerator below, yields null for both the result and
            // displayNames. Off Windows the method returns empty lists instead, so callers must
            // handle both cases.
            if (rot == null)
            {
                displayNames = null;
                return null;
            }

            IEnumMoniker monikerEnumerator;
            rot.EnumRunning(out monikerEnumerator);
            if (monikerEnumerator == null)
            {
                displayNames = null;
                return null;
            }

            var instances = new List<object>();
            var instanceNames = new List<string>();
            monikerEnumerator.Reset();
            IntPtr numFetched = IntPtr.Zero;
            IMoniker[] monikers = new IMoniker[1];
            // Next returns 0 while it has fetched a moniker into monikers[0]. The fetched-count
            // pointer is zero, so that count is not reported.
            while (monikerEnumerator.Next(1, monikers, numFetched) == 0)
            {
                IBindCtx ctx;
                // A fresh bind context is made for each moniker, and the moniker is skipped if
                // none is created.
                CreateBindCtx(0, out ctx);

                if (ctx != null)
                {
                    string runningObjectName;
                    monikers[0].GetDisplayName(ctx, null, out runningObjectName);

                    foreach (string guid in guids)
                    {
                        // The GUID string has no braces and both sides are upper-cased, so the
                        // match ignores case. An index of 0 does not count, so the GUID must
                        // appear after the first character.
                        if (runningObjectName.ToUpper().IndexOf(guid) > 0)
                        {
                            object runningObjectVal;
                            rot.GetObject(monikers[0], out runningObjectVal);
                            if (runningObjectVal != null)
                            {
                                instances.Add((object)runningObjectVal);
                                instanceNames.Add(runningObjectName);
                                // Stopping at the first match adds an object once even if it
                                // matches several GUIDs. If GetObject gives null, the remaining
                                // GUIDs are still tried.
                                break;
                            }
                        }
                    }
                }
            }

            // Each entry in displayNames is the display name of the object at the same index in
            // the returned list.
            displayNames = instanceNames;
            return instances;
        }
    }
}
