using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SuiteSetup.App.Mvvm
{
    /// <summary>Base dei ViewModel: notifica delle proprietà e dei comandi.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>True, e PropertyChanged, solo se il valore cambia davvero.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Ricalcola CanExecute di ogni comando (proprietà RelayCommand) del ViewModel.</summary>
        protected void RefreshCommands()
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.PropertyType == typeof(RelayCommand))
                    (property.GetValue(this) as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
}
