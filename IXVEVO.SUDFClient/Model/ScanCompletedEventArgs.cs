/*
 * Carries the outcome of a finished scan to event handlers: an error if one occurred, whether the
 * scan was cancelled, and a user-state object that may hold the results. Error, Cancelled and
 * UserState are fixed at construction. StopRunning is the only value a handler can change.
 */
namespace IXVEVO.SUDFClient.Model
{
    using System;
    using System.Collections.Generic;
    using System.Security.Permissions;
    using IXVEVO.SUDFClient.ScanResult;

    /// <summary>
    /// Scan complete event arguments
    /// </summary>
    [HostProtection(SecurityAction.LinkDemand, SharedState = true)]
    [Serializable]
    public class ScanCompletedEventArgs : EventArgs
    {
        private Exception _error;

        private bool _cancelled;

        private object _userState;

        public ScanCompletedEventArgs(Exception error, bool cancelled, object userState)
        {
            _error = error;
            _cancelled = cancelled;
            _userState = userState;
        }

        public Exception Error
        {
            get { return _error; }
        }

        public bool Cancelled
        {
            get { return _cancelled; }
        }

        /// <summary>
        /// A plain settable flag with no logic in this class; it starts as false.
        /// </summary>
        public bool StopRunning { get; set; }

        public object UserState
        {
            get { return _userState; }
        }

        public List<IScanResult> ScanResult
        {
            get
            {
                // Returns the user state itself when it is a List<IScanResult>, as the same
                // instance rather than a copy; null or any other type gives null.
                var results = _userState as List<IScanResult>;
                if (results != null)
                {
                    return results;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
