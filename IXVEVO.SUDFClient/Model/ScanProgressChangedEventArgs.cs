/*
 * Reports scan progress to event handlers as a detail message, a percentage and a caller-supplied
 * state object, all set once in the constructor and exposed read-only.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System;
    using System.Security.Permissions;

    [HostProtection(SecurityAction.LinkDemand, SharedState = true)]
    [Serializable]
    public class ScanProgressChangedEventArgs : EventArgs
    {
        private string _scanEventDetails;

        private readonly int _progressPercentage;

        private readonly object _userState;

        public ScanProgressChangedEventArgs(string eventDetails, int progressPercentage, object userState)
        {
            _scanEventDetails = eventDetails;
            // Stores the percentage exactly as given, with no check that it lies between 0 and
            // 100.
            _progressPercentage = progressPercentage;
            _userState = userState;
        }

        public string ScanEventDetails
        {
            get { return _scanEventDetails; }
        }
        public int ProgressPercentage
        {
            get { return _progressPercentage; }
        }

        public object UserState
        {
            get { return _userState; }
        }
    }
}
