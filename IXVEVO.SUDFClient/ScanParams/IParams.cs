namespace IXVEVO.SUDFClient.ScanParams
{
    /// <summary>
    /// Marker of the parameters that a scan takes.
    /// </summary>
    public interface IParams
    {
    }
}
