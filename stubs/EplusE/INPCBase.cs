/*
 * Stand-in for the EplusE framework's INotifyPropertyChanged base class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EplusE
{
    public abstract class INPCBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged for the property and for each name in
        /// alsoChanged. Returns whether the value changed; notifyAlways raises the notifications
        /// even when it did not.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null, bool notifyAlways = false, params string[] alsoChanged)
        {
            bool changed = !EqualityComparer<T>.Default.Equals(field, value);
            if (!changed && !notifyAlways) return false;
            field = value;
            NotifyPropertyChanged(propertyName);
            foreach (string name in alsoChanged) NotifyPropertyChanged(name);
            return changed;
        }
    }
}
