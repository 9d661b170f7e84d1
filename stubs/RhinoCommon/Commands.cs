// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.Commands and Rhino.PlugIns. Commands register themselves
// when created (Rhino creates one of each command class when it loads the plug-in); Command.RunCommand(name, doc, mode) runs one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Failure = 3, UnknownCommand = 4 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class CustomUndoEventArgs : EventArgs
    {
        internal CustomUndoEventArgs(RhinoDoc doc, string description, object tag, bool createdByRedo) { Document = doc; ActionDescription = description; Tag = tag; CreatedByRedo = createdByRedo; }
        public RhinoDoc Document { get; }
        public string ActionDescription { get; }
        public object Tag { get; }
        /// <summary>True when the handler is called to redo, false to undo.</summary>
        public bool CreatedByRedo { get; }
    }

    public abstract class Command
    {
        static readonly List<Command> s_commands = new List<Command>();
        protected Command() { s_commands.RemoveAll(c => c.GetType() == GetType()); s_commands.Add(this); }
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>Runs a registered command on the document (the active one when null), as typing its name does.</summary>
        public static Result RunCommand(string englishName, RhinoDoc doc, RunMode mode)
        {
            var c = s_commands.FirstOrDefault(x => string.Equals(x.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
            if (c == null) { RhinoApp.WriteLine("Unknown command: " + englishName); return Result.UnknownCommand; }
            return c.RunCommand(doc ?? RhinoDoc.ActiveDoc, mode);
        }
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}
