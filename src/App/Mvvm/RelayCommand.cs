using System;
using System.Windows.Input;

namespace SuiteSetup.App.Mvvm
{
    /// <summary>
    /// ICommand da delegati. Solo l'iscrizione a CanExecuteChanged tocca WPF (CommandManager):
    /// i test, sotto Mono, eseguono e rinfrescano i comandi senza iscriversi.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<bool>? _canExecute;
        private EventHandler? _canExecuteChanged;

        public RelayCommand(Action<object?> execute) => _execute = execute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = _ => execute();
            _canExecute = canExecute;
        }

        /// <summary>Inoltrato anche a CommandManager.RequerySuggested, così WPF richiede dopo un clic.</summary>
        public event EventHandler? CanExecuteChanged
        {
            add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
