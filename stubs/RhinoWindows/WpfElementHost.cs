// Stand-in for RhinoWindows.Controls.WpfElementHost (Rhino's host of WPF panels, not served here): it keeps the element it hosts.
using System.Windows;

namespace RhinoWindows.Controls
{
    public class WpfElementHost
    {
        /// <param name="element">The WPF element shown in the panel.</param>
        /// <param name="owner">What Rhino passes along with it; the callers pass null.</param>
        public WpfElementHost(FrameworkElement element, object owner)
        {
            HostedElement = element;
            Owner = owner;
        }

        // Kept as object, so that the host class loads where WPF doesn't run (Mono); the element is only made where it does.
        public object HostedElement { get; }
        public object Owner { get; }
    }
}
