/*
 * Whether a scan is an update scan or a custom one; SharedCommon.ScanType holds the current one.
 */
namespace IXVEVO.SUDFClient.Common
{
    internal enum ScanTypeEnum
    {
        Update,
        Custom
    }
}
