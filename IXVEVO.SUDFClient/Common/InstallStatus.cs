namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Detection result of an update on this device.
    /// </summary>
    public enum InstallStatus
    {
        Available = 0,
        Installed,
        NotApplicable
    }
}
