/*
 * Tells the shared ParameterStore to initialize Excel from "test.xlsx" with the argument true,
 * ignoring the command parameter. Several other commands here refuse to run until the store's
 * ExcelInitialized flag is set.
 */
using Calleria.UI.Stores;
using Rhino.FileIO;
using System.Windows;

namespace Calleria.UI.Commands
{
    public class InitializeExcelCommand : CommandBase
    {

        public Stores.ParameterStore parameterStore;
        public InitializeExcelCommand(ParameterStore parameterStore)
        {
            this.parameterStore = parameterStore;
        }
        public override void Execute(object parameter)
        {
           

            parameterStore.InitializeExcel("test.xlsx", true);
        }
    }
}
