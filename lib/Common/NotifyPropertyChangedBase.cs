using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Common
{
    /// <summary>Base of the bindable classes: raises PropertyChanged for a property name.</summary>
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        //---------------------------------------------------------------------------------------------
        /// <summary>Raises PropertyChanged; an empty name means every property changed.</summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
