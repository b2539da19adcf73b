// Stand-in for the event aggregator of Microsoft.Practices.Composite (Composite Application Library),
// which no package registry serves. Written only from how this program calls it.

using System.Threading;

namespace Microsoft.Practices.Composite.Events
{
    /// <summary>
    /// Base of every event an <see cref="IEventAggregator"/> hands out.
    /// </summary>
    public abstract class EventBase
    {
        internal EventBase()
        {
            UiContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Where UI-thread subscribers are called; null calls them on the publisher's thread.
        /// </summary>
        internal SynchronizationContext UiContext { get; set; }
    }

    /// <summary>
    /// Identifies one subscription to an event.
    /// </summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken()
        {
        }
    }
}
