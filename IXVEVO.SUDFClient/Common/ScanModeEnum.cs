/*
 * Whether a scan is manual or automatic; SharedCommon.ScanMode holds the current one.
 */
namespace IXVEVO.SUDFClient.Common
{
    internal enum ScanModeEnum
    {
        Manual,
        Auto
    }
}
