using System;
using ToolControlGUI.HardwareInterfaces;

namespace ToolControlDevice.Login
{
    /// <summary>
    /// Container class used to make a request to route log in scans
    /// to a custom callback.  Useful for things like registering PIV cards
    /// and temporary badges.
    /// </summary>
    public class LogInScanRouteRequest
    {
        public string SubscriberId { get; }
        public bool IsSubscribing { get; }
        public Action<UserScanData> Callback { get; }
        public string Description { get; }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="isSubscribing">Is this scan route request a subscription request?  If not, that means the
        /// instigator is canceling the request.</param>
        /// <param name="id">An id associated with the instigator of the scan route request</param>
        /// <param name="description">Description for this request, should be unique for a given id</param>
        /// <param name="callback">The callback to execute when the next scan received is received.  Should be null for cancel requests</param>
        public LogInScanRouteRequest(bool isSubscribing, string id, string description, Action<UserScanData> callback = null)
        {
            IsSubscribing = isSubscribing;
            SubscriberId = id;
            Description = description;
            Callback = callback;
        }

        /// <summary>
        /// Equality uses SubscriberId alone, and the remove/add in the permission checker depends
        /// on this. Two requests with the same id but a different description or callback count as
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            LogInScanRouteRequest request = obj as LogInScanRouteRequest;
            if (request == null)
                return false;

            return request.SubscriberId == SubscriberId;
        }

        public override int GetHashCode()
        {
            // Throws if SubscriberId is null.
            return SubscriberId.GetHashCode();
        }
    }
}
