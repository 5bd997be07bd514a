using System;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;

namespace IXVEVO.SUDFClient.Engine
{
    /// <summary>
    /// A scan that runs its tasks in the background.
    /// </summary>
    internal interface IEngine
    {
        event EventHandler<ScanCompletedEventArgs> ScanCompleted;
        event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        void StartAsync(IParams sudfParams);

        void Cancel();
    }
}
