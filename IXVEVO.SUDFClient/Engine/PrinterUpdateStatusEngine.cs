/*
 * Runs a detect-only printer update status check on a background thread and relays its progress
 * and result as events. StartAsync records the start time and starts a BackgroundWorker whose
 * DoWork calls Scan. Scan raises four setup progress events at 0% and then runs a
 * DetectPrinterUpdateTask. The task's progress passes through
 * _detectUpdateTask_RunProgressChanged. Its completion reaches _detectUpdateTask_RunCompleted,
 * which wraps any error, reports 100%, stores the elapsed seconds in Session and raises
 * ScanCompleted. Cancel sets a one-way flag, forwards the call to the task, and the flag is copied
 * into the completion arguments.
 */
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.Task;
using System;
using System.ComponentModel;

namespace IXVEVO.SUDFClient.Engine
{
    /// <summary>
    /// Perform what actions to check out printer update status.
    /// </summary>
    internal class PrinterUpdateStatusEngine : IEngine
    {
        #region Members

        /// <summary>
        /// Set only by Cancel and never reset.
        /// </summary>
        private bool _isCancelled;
        private ITask _detectUpdateTask;
        /// <summary>
        /// Stays 0 because nothing in this class assigns it, so task percentages are not offset.
        /// </summary>
        private int pos;
        /// <summary>
        /// Stays 1, so task percentages are not scaled.
        /// </summary>
        private double weight = 1;
        /// <summary>
        /// Set in StartAsync on the calling thread, so the reported scan time also covers the setup
        /// progress events.
        /// </summary>
        private DateTime _startTime;

        #endregion

        #region Events

        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public PrinterUpdateStatusEngine()
        {
            _detectUpdateTask = new DetectPrinterUpdateTask();
            _detectUpdateTask.RunCompleted += _detectUpdateTask_RunCompleted;
            // The handlers are attached once per engine instance, in the constructor.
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

            // With pos 0 and weight 1, a task report of 40 becomes (int)(0 + 40 * 1) = 40.
            int percentage = (int)(pos + e.ProgressPercentage * weight);
            ReportProgressChanged(e.ScanEventDetails, percentage, e.UserState);
        }

        /// <summary>
        /// Scan cancel.
        /// </summary>
        public void Cancel()
        {
            // A repeated Cancel returns here, so the task's Cancel is called at most once.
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
        /// Start an aynchorous change.
        /// </summary>
        /// <param name="sudfParams">arguments passed</param>
        public void StartAsync(IParams sudfParams)
        {
            WebUtil.ClearWebProxy();
            _startTime = DateTime.Now;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            // The params object travels as the worker argument and is cast back in Worker_DoWork.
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
            // The "as" cast turns any non-IParams argument into null, and that null is passed on
            // to Scan.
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
        /// Scan the printer update status.
        /// </summary>
        /// <param name="sudfParams">parameter passed in</param>
        private void Scan(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("", DebugLog.IndentType.None);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------State scan for printer updates is starting--------------------", DebugLog.IndentType.None);
            }

            //perform the job to check SUDF updates.
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_ONE, 0, null);
            // This engine has no download step, so phases two to four are reported at 0% with
            // status true before detection starts.
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_TWO, 0, true);
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_THREE, 0, true);
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FOUR, 0, true);
            // The result arrives through the RunCompleted handler wired in the constructor.
            _detectUpdateTask.Run(sudfParams);
        }

        /// <summary>
        /// Publish the event to the upper client about complete information.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">arguments passed</param>
        private void _detectUpdateTask_RunCompleted(object sender,
                                                    ScanCompletedEventArgs e)
        {
            Exception error = null;
            if (e.Error != null)
            {
                // The inner error's text is folded into the message through ToString rather than
                // kept as InnerException.
                error = new Exception("Detection task failed." + e.Error?.ToString());
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------State Scan for printer updates Finished--------------------", DebugLog.IndentType.None);
            }
            // The last step's status is true only when the task reported no error.
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FIVE, 100, error == null);
            // Elapsed time is truncated to whole seconds, e.g. 12.9 s is stored as "12".
            Session.Instance.ScanTime = ((int)(DateTime.Now - _startTime).TotalSeconds).ToString();
            // The task's UserState is forwarded unfiltered as the result data.
            ScanCompletedEventArgs args = new ScanCompletedEventArgs(error, _isCancelled, e.UserState);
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
            // There is no cancellation check or delay here, so progress is still raised after
            // Cancel.
            if (ScanProgressChanged != null)
            {
                ScanProgressChanged(null, args);
            }
        }

        #endregion
    }
}
