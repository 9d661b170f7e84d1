/*
 * Base for the UI commands. CanExecute returns true unless a subclass overrides it, and subclasses
 * call OnCanExecuteChanged to raise CanExecuteChanged when that answer may change.
 */
using System;
using System.Windows.Input;

namespace Calleria.UI.Commands
{
    public abstract class CommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        public abstract void Execute(object parameter);

        protected void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }
}
