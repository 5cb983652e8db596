/*
 * Stand-in for the outside EplusE MVVM library: a command with a title, run through delegates.
 */
using System;
using System.Windows.Input;

namespace EplusE.UI.MVVM
{
    public class RelayCommand : INPCBase, ICommand
    {
        private readonly Action<object> _Execute;
        private readonly Func<object, bool> _CanExecute;
        private string _Title;

        public RelayCommand(string title, Action<object> execute, Func<object, bool> canExecute = null)
        {
            _Title = title;
            _Execute = execute;
            _CanExecute = canExecute;
        }

        public string Title { get { return _Title; } set { Set(ref _Title, value); } }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _CanExecute == null || _CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _Execute(parameter);
        }
    }
}
