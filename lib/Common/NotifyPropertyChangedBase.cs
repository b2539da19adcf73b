using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Common
{
    /// <summary>
    /// Base of the bindable classes: raises PropertyChanged for a property name, and keeps the
    /// handlers it subscribed to other objects' property changes so they can be taken off again.
    /// </summary>
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        private readonly Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler> mPropertyChangeHandlers =
            new Dictionary<INotifyPropertyChanged, PropertyChangedEventHandler>();

        public event PropertyChangedEventHandler PropertyChanged;

        //---------------------------------------------------------------------------------------------
        /// <summary>Raises PropertyChanged; an empty name means every property changed.</summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Subscribes the handler to the source's property changes (one handler a source) until removed.</summary>
        protected void AddPropertyChangeHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (source == null || handler == null)
            {
                return;
            }
            lock (mPropertyChangeHandlers)
            {
                RemovePropertyChangeHandler(source);
                source.PropertyChanged += handler;
                mPropertyChangeHandlers[source] = handler;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the action on every property change of the source until removed.</summary>
        protected void AddPropertyChangeHandler(INotifyPropertyChanged source, Action handler)
        {
            if (handler == null)
            {
                return;
            }
            AddPropertyChangeHandler(source, (sender, e) => handler());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Unsubscribes the handler added for the source.</summary>
        protected void RemovePropertyChangeHandler(INotifyPropertyChanged source)
        {
            if (source == null)
            {
                return;
            }
            lock (mPropertyChangeHandlers)
            {
                if (mPropertyChangeHandlers.TryGetValue(source, out PropertyChangedEventHandler handler))
                {
                    source.PropertyChanged -= handler;
                    mPropertyChangeHandlers.Remove(source);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Unsubscribes every handler added.</summary>
        protected void RemoveAllPropertyChangeHandlers()
        {
            lock (mPropertyChangeHandlers)
            {
                foreach (var pair in mPropertyChangeHandlers)
                {
                    pair.Key.PropertyChanged -= pair.Value;
                }
                mPropertyChangeHandlers.Clear();
            }
        }
    }
}
