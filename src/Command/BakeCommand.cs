/*
 * Bakes the chosen wing components by passing Execute to ParameterStore.BakeSelectedComponents.
 * The command parameter is ignored, and CanExecute stays true.
 */
namespace Calleria.UI.Commands
{
    public class BakeCommand : CommandBase
    {
        Stores.ParameterStore _parameterStore;

        public BakeCommand(Stores.ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
        }

        public override void Execute(object parameter)
        {
            _parameterStore.BakeSelectedComponents();
        }
    }
}
