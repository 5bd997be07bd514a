/*
 * Lists the five outcomes a file load can report, success first.
 */
namespace IXVEVO.SUDFClient.Common
{
    public enum FileLoadResult
    {
        Successful,
        NotExist,
        LoadFailed,
        WrongSignature,
        ExtractFailed
    }
}
