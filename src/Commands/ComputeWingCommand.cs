/*
 * Forwards execution to ComputeWing(false) on the ParameterStore given at construction and ignores
 * the command parameter.
 */
using Calleria.UI.Stores;
using System.Windows;

namespace Calleria.UI.Commands
{
    public class ComputeWingCommand : CommandBase
    {
        Stores.ParameterStore parameterStore;
        public ComputeWingCommand(Stores.ParameterStore parameterStore)
        {
            this.parameterStore = parameterStore;
        }

        public override void Execute(object parameter)
        {

            parameterStore.ComputeWing(false);

        }
    }
}
