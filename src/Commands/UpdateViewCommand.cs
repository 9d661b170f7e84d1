/*
 * Implements ICommand directly rather than through CommandBase, holding the MainViewModel passed
 * at construction. CanExecute always returns true. The explicit CanExecuteChanged accessors keep
 * no subscribers, since that result never changes.
 */
using Calleria.UI.Stores;
using Calleria.UI.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace Calleria.UI.Commands
{
    public class UpdateViewCommand : ICommand
    {
        private MainViewModel viewModel;

        public UpdateViewCommand(MainViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        event EventHandler ICommand.CanExecuteChanged
        {
            add
            {
            }

            remove
            {
            }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return true;
        }

        void ICommand.Execute(object parameter)
        {
            if (parameter.ToString() == "PreviewSubWindow")
            {
            }
            else if (parameter.ToString() == "BakeSubWindow")
            {
            }
        }
    }
}
