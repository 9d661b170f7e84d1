using System.Windows.Controls;

namespace Calleria.UI.Views
{
    // The content of the CalleriaPanel host (TestPanelHost): an empty panel.
    public class TestControl : UserControl
    {
    }
}
