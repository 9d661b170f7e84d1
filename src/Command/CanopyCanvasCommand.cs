/*
 * Opens the canopy canvas window for the shared ParameterStore. It keeps one form instance and
 * builds a new one only when none exists yet or the old one has been disposed.
 */
using Rhino;
using Rhino.DocObjects;
using Calleria.UI.Stores;
using Calleria.UI.Views;

namespace Calleria.UI.Commands
{
    public class CanopyCanvasCommand : CommandBase
    {
        private readonly ParameterStore parameterstore;
        private CanopyCanvasForm form;

        public CanopyCanvasCommand(ParameterStore parameterstore)
        {
            this.parameterstore = parameterstore;
        }

        public override void Execute(object parameter)
        {
            if (form == null || form.IsDisposed)
                form = new CanopyCanvasForm(parameterstore);

            // Show followed by BringToFront raises a window that is already open instead of
            // opening a second copy.
            form.Show();
            form.BringToFront();
        }
    }
}
