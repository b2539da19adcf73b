namespace ToolControlSystem.Interfaces
{
    /// <summary>The XML namespace of the service's contracts, shared by the device and the service.</summary>
    public static class ServiceContractNames
    {
        public const string Namespace = "urn:toolcontrol:service";
    }
}
