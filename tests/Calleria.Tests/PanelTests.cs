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
    }
}
