/*
 * Supplies change notification for the view models: OnPropertyChanged raises PropertyChanged, and
 * SetProperty stores a value and notifies only when it changes.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DigitalniZapisnik.App.ViewModels
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the value changed, and derived setters use that result to raise
        /// their dependent properties. The comparison uses Equals, so strings compare by value.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

}
