// Stand-in for the event aggregator of Microsoft.Practices.Composite (Composite Application Library),
// which no package registry serves. Written only from how this program calls it.

using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Practices.Composite.Events
{
    /// <summary>
    /// Hands out one shared event object per event type.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Returns the single instance of <typeparamref name="TEventType"/> kept by this aggregator,
        /// creating it on first request.
        /// </summary>
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Thread-safe <see cref="IEventAggregator"/>. The synchronization context current when the
    /// aggregator is constructed (the WPF dispatcher's, when built on the UI thread) is the one
    /// UI-thread subscribers are called on.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> mEvents = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext mUiContext = SynchronizationContext.Current;

        /// <inheritdoc/>
        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (mEvents)
            {
                if (!mEvents.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType();
                    if (mUiContext != null)
                    {
                        existing.UiContext = mUiContext;
                    }
                    mEvents.Add(typeof(TEventType), existing);
                }
                return (TEventType)existing;
            }
        }
    }
}
