/*
 * Cancels the running simulation by passing Execute to ParameterStore.AbortSimulation. The command
 * parameter is ignored, and CanExecute stays true.
 */
namespace Calleria.UI.Commands
{
    public class AbortSimulationCommand : CommandBase
    {
        readonly Stores.ParameterStore _parameterStore;
        public AbortSimulationCommand(Stores.ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
        }

        public override void Execute(object parameter)
        {
            _parameterStore.AbortSimulation();
        }
    }
}
