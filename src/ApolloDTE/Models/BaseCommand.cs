/*
 * Adapts a parameterless Action to ICommand so it can be bound to controls; the command is always
 * enabled and ignores the command parameter.
 */
using System;
using System.Windows.Input;

namespace ApolloDTE.Models
{
    /// <summary>
    /// Command that runs an action
    /// </summary>
    public class BaseCommand : ICommand
    {
        private Action action;

        public BaseCommand(Action action)
        {
            this.action = action;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            action();
        }
    }
}
