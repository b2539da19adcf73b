/*
 * Nests a composite presentation event whose payload is a list of integers.
 */
using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlDevice.Hardware.Locker
{
    public class Events
    {
        public class ReturnVerificationNeededForOtherUsersToolsEvent : CompositePresentationEvent<System.Collections.Generic.List<int>>
        {
        }
    }
}
