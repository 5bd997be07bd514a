using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Detector;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Task;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace IXVEVO.SUDFClient.Engine
{
    /// <summary>
    /// Custom engine to get current device's update status, and get some report information.
    /// Used for client or Telemetry.
    /// </summary>
    internal class SUDFCustomEngine : IEngine
    {
        #region Members

        private bool _isCancelled = false;
        private ITask _detectUpdateTask;
        private int pos;
        private double weight = 1;

        #endregion

        #region Events

        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public SUDFCustomEngine()
        {
            _detectUpdateTask = new DetectSUDFUpdateTask();
            _detectUpdateTask.RunCompleted += _detectUpdateTask_RunCompleted;
            _detectUpdateTask.RunProgressChanged += _detectUpdateTask_RunProgressChanged;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Progress report routing
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">arguments passed</param>
        private void _detectUpdateTask_RunProgressChanged(object sender,
                                                          ScanProgressChangedEventArgs e)
        {
            int percentage = (int)(pos + e.ProgressPercentage * weight);
            ReportProgressChanged(e.ScanEventDetails, percentage, e.UserState);
        }

        /// <summary>
        /// Cancel the scan by the user.
        /// </summary>
        public void Cancel()
        {
            if (_isCancelled)
            {
                return;
            }
            _isCancelled = true;

            if (_detectUpdateTask != null)
            {
                _detectUpdateTask.Cancel();
            }
        }

        /// <summary>
        /// Start an asynchronous scan.
        /// </summary>
        /// <param name="sudfParams">parameters to be passed.</param>
        public void StartAsync(IParams sudfParams)
        {
            WebUtil.ClearWebProxy();
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerAsync(sudfParams);
        }

        /// <summary>
        /// Scan worker
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">arguments passed</param>
        private void Worker_DoWork(object sender,
                                   DoWorkEventArgs e)
        {
            IParams sudfParams = e.Argument as IParams;
            try
            {
                Scan(sudfParams);
            }
            catch (Exception ex)
            {
                ScanCompleted?.Invoke(null, new ScanCompletedEventArgs(ex, _isCancelled, null));
            }
        }

        /// <summary>
        /// Scan the custom update on client box.
        /// </summary>
        /// <param name="sudfParams">parameter to pass in.</param>
        private void Scan(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("", DebugLog.IndentType.None);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Custom scan for updates is starting--------------------", DebugLog.IndentType.None);
            }

            //perform the job to check SUDF updates.
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_ONE, 0, null);
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_TWO, 0, true);
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_THREE, 0, true);
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FOUR, 0, true);
            _detectUpdateTask.Run(sudfParams);
        }

        /// <summary>
        ///  Publish the result event.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">arguments passed</param>
        private void _detectUpdateTask_RunCompleted(object sender,
                                                    ScanCompletedEventArgs e)
        {
            // fire completed event
            Exception error = null;
            if (e.Error != null)
            {
                error = new Exception("Detection task failed." + e.Error?.ToString());
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for updates Finished--------------------", DebugLog.IndentType.None);
            }
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FIVE, 100, error == null);

            // Only shows 'Available' results
            List<IScanResult> results = e.UserState as List<IScanResult>;
            List<IScanResult> availableUpdatesList = new List<IScanResult>();
            if (results != null)
            {
                availableUpdatesList = results.FindAll(o => ((SUDFUpdateResult)o).Status == (int)InstallStatus.Available) ?? new List<IScanResult>();
            }

            // Create and fire customized event
            ScanCompletedEventArgs args = new ScanCompletedEventArgs(error, _isCancelled, availableUpdatesList);
            ScanCompleted?.Invoke(null, args);
        }

        /// <summary>
        /// Create and fire the progress change event
        /// </summary>
        /// <param name="details">change details</param>
        /// <param name="progressPercentage">progress percentage</param>
        /// <param name="lastStepStatus">last step status</param>
        private void ReportProgressChanged(string details,
                                           int progressPercentage,
                                           object lastStepStatus)
        {
            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage, lastStepStatus);
            if (ScanProgressChanged != null)
            {
                ScanProgressChanged(null, args);
            }
        }

        #endregion
    }
}
