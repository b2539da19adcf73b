// Stand-in for the event aggregator of Microsoft.Practices.Composite (Composite Application Library),
// which no package registry serves. Written only from how this program calls it.

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Microsoft.Practices.Composite.Events;

namespace Microsoft.Practices.Composite.Presentation.Events
{
    /// <summary>
    /// The thread a subscriber is called on.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>Synchronously, on the thread that publishes.</summary>
        PublisherThread,
        /// <summary>Posted to the UI synchronization context; synchronously if there is none.</summary>
        UIThread,
        /// <summary>On a thread-pool thread.</summary>
        BackgroundThread,
    }

    /// <summary>
    /// An event carrying a payload of type <typeparamref name="TPayload"/> to its subscribers.
    /// </summary>
    public class CompositePresentationEvent<TPayload> : EventBase
    {
        private readonly List<Subscription> mSubscriptions = new List<Subscription>();

        //----------------------------------------------------------------------------------------

        /// <summary>Subscribes on the publisher's thread, holding the subscriber weakly.</summary>
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false);
        }

        /// <summary>Subscribes on the given thread, holding the subscriber weakly.</summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false);
        }

        /// <summary>Subscribes on the publisher's thread.</summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);
        }

        /// <summary>
        /// Subscribes <paramref name="action"/>. Unless <paramref name="keepSubscriberReferenceAlive"/>
        /// is true, the action's target is held weakly and the subscription ends when it is collected.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var subscription = new Subscription(action, threadOption, keepSubscriberReferenceAlive);
            lock (mSubscriptions)
            {
                mSubscriptions.Add(subscription);
            }
            return subscription.Token;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Ends the subscription made with <paramref name="action"/> (the first one, if several).</summary>
        public void Unsubscribe(Action<TPayload> action)
        {
            if (action == null)
            {
                return;
            }

            lock (mSubscriptions)
            {
                int index = mSubscriptions.FindIndex(s => s.Matches(action));
                if (index >= 0)
                {
                    mSubscriptions.RemoveAt(index);
                }
            }
        }

        /// <summary>Ends the subscription <paramref name="token"/> names.</summary>
        public void Unsubscribe(SubscriptionToken token)
        {
            lock (mSubscriptions)
            {
                mSubscriptions.RemoveAll(s => s.Token == token);
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Delivers <paramref name="payload"/> to every live subscriber, each on its thread option.
        /// Subscribers whose target has been collected are dropped.
        /// </summary>
        public void Publish(TPayload payload)
        {
            var targets = new List<KeyValuePair<Action<TPayload>, ThreadOption>>();
            lock (mSubscriptions)
            {
                int i = 0;
                while (i < mSubscriptions.Count)
                {
                    Action<TPayload> action = mSubscriptions[i].GetAction();
                    if (action == null)
                    {
                        mSubscriptions.RemoveAt(i);
                    }
                    else
                    {
                        targets.Add(new KeyValuePair<Action<TPayload>, ThreadOption>(action, mSubscriptions[i].ThreadOption));
                        i++;
                    }
                }
            }

            foreach (KeyValuePair<Action<TPayload>, ThreadOption> target in targets)
            {
                Deliver(target.Key, target.Value, payload);
            }
        }

        /// <summary>
        /// Calls one subscriber. Kept apart from <see cref="Publish"/> so that a queued call holds
        /// only its own subscriber, not every subscriber of that publication.
        /// </summary>
        private void Deliver(Action<TPayload> action, ThreadOption threadOption, TPayload payload)
        {
            SynchronizationContext uiContext = UiContext;
            switch (threadOption)
            {
                case ThreadOption.BackgroundThread:
                    ThreadPool.QueueUserWorkItem(_ => action(payload));
                    break;
                case ThreadOption.UIThread when uiContext != null:
                    uiContext.Post(_ => action(payload), null);
                    break;
                default:
                    action(payload);
                    break;
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// One subscriber: the action, held strongly or through a weak reference to its target.
        /// </summary>
        private sealed class Subscription
        {
            private readonly Action<TPayload> mStrongAction;
            private readonly WeakReference mWeakTarget;
            private readonly MethodInfo mMethod;

            public Subscription(Action<TPayload> action, ThreadOption threadOption, bool keepAlive)
            {
                ThreadOption = threadOption;
                Token = new SubscriptionToken();
                mMethod = action.Method;
                if (keepAlive || action.Target == null || action.GetInvocationList().Length > 1)
                {
                    mStrongAction = action;
                }
                else
                {
                    mWeakTarget = new WeakReference(action.Target);
                }
            }

            public ThreadOption ThreadOption { get; }

            public SubscriptionToken Token { get; }

            /// <summary>The action to call, or null once its target has been collected.</summary>
            public Action<TPayload> GetAction()
            {
                if (mStrongAction != null)
                {
                    return mStrongAction;
                }

                object target = mWeakTarget.Target;
                return target == null
                    ? null
                    : (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), target, mMethod);
            }

            public bool Matches(Action<TPayload> action)
            {
                if (mStrongAction != null)
                {
                    return mStrongAction == action;
                }
                return mMethod == action.Method && ReferenceEquals(mWeakTarget.Target, action.Target);
            }
        }
    }
}
