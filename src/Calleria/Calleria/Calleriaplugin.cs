/*
 * Stores the most recently constructed plug-in in a static field that Instance() returns, and owns
 * the ParameterStore that the main view reads through it.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace Canopy
{
    public class CalleriaPlugIn : PlugIn
    {
        static CalleriaPlugIn g_plugin;
        public Calleria.UI.Stores.ParameterStore Store { get; set; } = new Calleria.UI.Stores.ParameterStore(); 
        public CalleriaPlugIn()
        {
            g_plugin = this;
        }

        public static CalleriaPlugIn Instance() => g_plugin;
    }
}
