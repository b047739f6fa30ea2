using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SwyftBrowser.Models
{
    // Raises PropertyChanged when a property really changes (tab chips and the downloads panel redraw on it).
    public abstract class ObservableModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
