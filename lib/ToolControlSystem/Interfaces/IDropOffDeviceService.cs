using System;
using System.Collections.Generic;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// What a tool kiosk asks of the service: the tools in process (dropped off in a compartment,
    /// in a tracking bag, waiting for their employee), and the drop-off, pick-up, delivery and
    /// receipt steps that move them along.
    /// </summary>
    [ServiceContract(Namespace = ServiceContractNames.Namespace)]
    public interface IDropOffDeviceService
    {
        /// <summary>The tools in process at the kiosk location, or on their way to it.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> ToolsInProcessFilterByLocationIdOrDestLocationId(int locationId);

        /// <summary>
        /// The tools in process on their way to the location, each with its tool (displayTool) or,
        /// for an employee's own tool, its personal tool (displayTool null).
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<(WcfToolInProcess inProcess, WcfToolDisplay displayTool, WcfPersonalTool personalTool)> ToolsInProcessFilterByDestLocationId(int locationId);

        /// <summary>
        /// The tools in process at the location, each with its tool (Item2) or personal tool
        /// (Item3); the other one is null.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<Tuple<WcfToolInProcess, WcfToolDisplay, WcfPersonalTool>> ToolsInProcessWithToolFilterByLocationId(int locationId);

        /// <summary>Faults unless the tracking tag is known and not on a bag in use.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ValidateAvailableTag(string trackingTag);

        /// <summary>
        /// Puts the tools and personal tools in the compartment (or the tracking bag of the tag),
        /// applying the status changes; answers the in-process records made.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> DropOffTools(List<int> toolIds, List<int> personalToolIds, int compartment,
                                            List<WcfToolStatusUpdate> statusUpdates, string trackingTag);

        /// <summary>The personal tools of the employee that may be dropped off.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfPersonalTool> GetPersonalToolDropOffCandidatesList(int employeeId);

        /// <summary>Deletes the personal tools.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void DeletePersonalTools(List<WcfPersonalTool> personalTools);

        /// <summary>The employees who hold issued tools, for dropping off on someone's behalf.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfEmployee> GetEmployeesWithIssuedTools();

        /// <summary>The tracking bags waiting at the kiosk to be picked up, with their tools in process.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfTrackingBag> TrackingBagPickupListGet();

        /// <summary>The courier took the tools in process (ids), with the status changes found on pick-up.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void PickUpTools(List<int> toolInProcessIds, List<WcfToolStatusUpdate> statusUpdates);

        /// <summary>The employee took the tools and personal tools out of their compartments.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReceiveTools(List<int> toolIds, List<int> personalToolIds);

        /// <summary>The courier put the tools in process (ids) in the compartment for the employee.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ToolsWaitingToBeReceived(int compartment, int employeeId, List<int> toolInProcessIds);

        /// <summary>Ends the calling device's session of the employee that IAdminClientService.LogIn opened.</summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void LogOut();
    }
}
