using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>
    /// Base class for view models and rows: raises PropertyChanged for bound properties.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns the field and raises the change only when the value really changed; returns
        /// whether it did.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(propertyName);
            return true;
        }

        protected void Raise(params string[] propertyNames)
        {
            var handler = PropertyChanged;
            if (handler == null || propertyNames == null) return;
            foreach (var name in propertyNames) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
