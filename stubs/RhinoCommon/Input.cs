// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.Input. The command line is a queue of typed answers
// (RhinoGet.Answers, filled by the start), else a line of standard input; each prompt and its answer are echoed to standard output.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Option = 3 }

    public static class RhinoGet
    {
        /// <summary>What the user types at the next prompts, in order. When empty, a line is read from standard input;
        /// the end of input answers Escape.</summary>
        public static readonly Queue<string> Answers = new Queue<string>();
        /// <summary>Shows the prompt and takes the next answer (trimmed), or null for Escape.</summary>
        public static string ReadAnswer(string prompt)
        {
            Console.Write(prompt + ": ");
            string a = Answers.Count > 0 ? Answers.Dequeue() : Console.In.ReadLine();
            Console.WriteLine(a ?? "<Esc>");
            return a?.Trim();
        }
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }
        public int Index { get; }
        public string EnglishName { get; }
    }

    public class GetOption
    {
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        string _prompt = "";
        GetResult _result = GetResult.NoResult;
        CommandLineOption _option;
        public void SetCommandPrompt(string prompt) { _prompt = prompt ?? ""; }
        /// <summary>Adds an option; returns its index (1-based, as in Rhino).</summary>
        public int AddOption(string englishOption) { _options.Add(new CommandLineOption(_options.Count + 1, englishOption)); return _options.Count; }
        public CommandLineOption Option() { return _option; }
        public Rhino.Commands.Result CommandResult()
        {
            return _result == GetResult.Cancel ? Rhino.Commands.Result.Cancel : _result == GetResult.Option ? Rhino.Commands.Result.Success : Rhino.Commands.Result.Failure;
        }
        /// <summary>Takes answers until one names an option (its name or a start of it that fits one option only), or Escape/Enter
        /// (cancel); other answers are refused with Rhino's message.</summary>
        public GetResult Get()
        {
            _option = null;
            string shown = _prompt + " ( " + string.Join("  ", _options.Select(o => o.EnglishName)) + " )";
            while (true)
            {
                string a = RhinoGet.ReadAnswer(shown);
                if (string.IsNullOrEmpty(a)) return _result = GetResult.Cancel;   // Escape, or Enter without a default
                var fits = _options.Where(o => o.EnglishName.StartsWith(a, StringComparison.OrdinalIgnoreCase)).ToList();
                _option = _options.FirstOrDefault(o => string.Equals(o.EnglishName, a, StringComparison.OrdinalIgnoreCase)) ?? (fits.Count == 1 ? fits[0] : null);
                if (_option != null) return _result = GetResult.Option;
                RhinoApp.WriteLine("Unknown command option \"" + a + "\".");
            }
        }
    }
}
