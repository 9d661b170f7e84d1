using Calleria.UI.Stores;
using System.Windows;

namespace Calleria.UI.Commands
{
    public class RecomputeWingCommand : CommandBase
    {
        Stores.ParameterStore parameterStore;
        //creator of the command
        public RecomputeWingCommand(Stores.ParameterStore parameterStore)
        {
            
            this.parameterStore = parameterStore;
        }
        //performs what the command wants to do when the button to which it is assigned is pressed
        public override void Execute(object parameter)
        {
            // Recompute is refused until the store reports Excel as initialized. The user gets a
            // message box instead.
            if (!parameterStore.ExcelInitialized)
            {
                System.Windows.Forms.MessageBox.Show("Calleria hasn't been initialized. Please use the initialize button first");
                return;
            }
            // Passes false, the same flag ComputeWingCommand uses.
            parameterStore.RecomputeWing(false);

        }

    }
}
