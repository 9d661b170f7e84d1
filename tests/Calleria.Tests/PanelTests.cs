using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Xml.Linq;
using Calleria.UI.ViewModels;
using Rhino.Commands;
using Rhino.Input;
using Rhino.UI;

namespace Calleria.Tests
{
    public class PanelTests
    {
        // The inspector panel command, run scripted, shows, hides and toggles its panel by the option answered.
        [Fact]
        public void InspectorPanelCommandFollowsItsOption()
        {
            new CalleriaPlugIn();
            new ParameterPanelCommand();
            var id = typeof(ParameterPanelHost).GUID;
            Panels.ClosePanel(id);
            bool Run(string option)
            {
                RhinoGet.Answers.Enqueue(option);
                Assert.Equal(Result.Success, Command.RunCommand("CalleriaInspectorPanel", RhinoDoc.ActiveDoc, RunMode.Scripted));
                return Panels.IsPanelVisible(id);
            }
            Assert.False(Run("Hide"));
            Assert.True(Run("Toggle"));
            Assert.True(Run("Show"));
            Assert.False(Run("Toggle"));
        }

        // The panel's XAML (WPF doesn't load under Mono): every binding names a member of MainViewModel, and every command
        // (with each parameter its Execute handles) and every preview and bake flag is bound to a control.
        [Fact]
        public void PanelBindsEveryCommandAndFlag()
        {
            var controls = XDocument.Load(Path.Combine(Host.Root, "src/Calleria/UI/Dialogs/MainView.xaml")).Descendants().ToList();
            var paths = controls.SelectMany(e => e.Attributes()).Select(a => Regex.Match(a.Value, @"^\{Binding (\w+)")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();
            Assert.All(paths, p => Assert.NotNull(typeof(MainViewModel).GetProperty(p)));
            var parameters = new Dictionary<string, string[]>
            {
                ["SelectCommand"] = new[] { "LeadingEdge", "TrailingEdge", "MiddleProfile", "StroutTop", "StroutBottomCurve", "StrutRibLine", "InfillPanelEdges", "CurvesOnCanopy" },
                ["UnrollCommand"] = new[] { "LeadingEdge", "MiddleStrut", "SailCanopy", "SailCanopyReloft", "InfillPanel", "ContinuousLeadingEdge" },
                ["OffsetCommand"] = new[] { "1", "2", "3", "4" },
                ["UpdateViewCommand"] = new[] { "PreviewSubWindow", "BakeSubWindow" },
            };
            foreach (var command in typeof(MainViewModel).GetProperties().Where(p => p.PropertyType == typeof(ICommand)).Select(p => p.Name))
            {
                var bound = controls.Where(e => (string)e.Attribute("Command") == "{Binding " + command + "}").Select(e => (string)e.Attribute("CommandParameter")).ToList();
                Assert.True(bound.Count > 0, command + " is bound to no control");
                parameters.TryGetValue(command, out var handled);
                Assert.Empty((handled ?? new string[0]).Except(bound));
            }
            Assert.Empty(typeof(MainViewModel).GetProperties().Where(p => p.PropertyType == typeof(bool) && (p.Name.StartsWith("Draw") || p.Name.StartsWith("Bake"))).Select(p => p.Name).Except(paths));
        }
    }
}
