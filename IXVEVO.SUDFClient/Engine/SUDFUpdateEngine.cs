using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Task;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace IXVEVO.SUDFClient.Engine
{
    /// <summary>
    /// Perform what actions to scan for SUDFC update.
    /// </summary>
    internal class SUDFUpdateEngine : IEngine
    {
        #region Members

        private bool _isCancelled = false;
        private Exception _downloadError;
        private ITask _detectUpdateTask;
        private ITask _downloadUpdateTask;
        private int _pos;
        private DateTime _startTime;
        private double _weight = 0.05;

        #endregion

        #region Events
        /// <summary>
        /// Event to indicate the progress of Scan
        /// </summary>
        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        /// <summary>
        /// Evnet fired when complete with retrived ScanEventDetails
        /// </summary>
        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public SUDFUpdateEngine()
        {
            _detectUpdateTask = new DetectSUDFUpdateTask();
            _downloadUpdateTask = new DownloadSUDFUpdateTask();
            _downloadUpdateTask.RunCompleted += _downloadUpdateTask_RunCompleted;
            _detectUpdateTask.RunCompleted += _detectUpdateTask_RunCompleted;
            _downloadUpdateTask.RunProgressChanged += _task_RunProgressChanged;
            _detectUpdateTask.RunProgressChanged += _task_RunProgressChanged;
        }

        #endregion

        #region Methods

        private void _task_RunProgressChanged(object sender,
                                              ScanProgressChangedEventArgs e)
        {
            int percentage = (int)(_pos + e.ProgressPercentage * _weight);
            ReportProgressChanged(e.ScanEventDetails, percentage, e.UserState);
        }

        /// <summary>
        /// Start an aynchorous scan.
        /// </summary>
        /// <param name="sudfParams">scan parameter to pass in.</param>
        public void StartAsync(IParams sudfParams)
        {
            WebUtil.ClearWebProxy();
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerAsync(sudfParams);
        }

        /// <summary>
        /// Cancel current scan task, and fire the complete event.
        /// </summary>
        public void Cancel()
        {
            if (_isCancelled)
            {
                return;
            }
            _isCancelled = true;
            if (_downloadUpdateTask != null)
            {
                _downloadUpdateTask.Cancel();
            }

            if (_detectUpdateTask != null)
            {
                _detectUpdateTask.Cancel();
            }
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
                FireCompletedEvent(ex, null);
            }
        }

        /// <summary>
        /// Start a scan, including download files for comparison and detecting current device's info.
        /// </summary>
        /// <param name="sudfParams">Scan Parameters.</param>
        private void Scan(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("", DebugLog.IndentType.None);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for updates is starting--------------------", DebugLog.IndentType.None);
            }
            _startTime = DateTime.Now;

            //perform the job to check SUDF updates.
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_ONE, 0, null);
            _pos = 5;
            _weight = 0.10;
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_TWO, 10, true);

            _downloadUpdateTask.Run(sudfParams);
        }

        /// <summary>
        /// Finish download operation and start to detect current image.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">arguments passed</param>
        private void _downloadUpdateTask_RunCompleted(object sender,
                                                      ScanCompletedEventArgs e)
        {
            _pos = 15;
            _weight = 0.85;
            _downloadError = e.Error;
            if (!_isCancelled)
            {
                ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_THREE, 15, _downloadError == null);
                ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FOUR, 15, true);
                CustomScanParams customParams = new CustomScanParams();
                customParams.SysId = SharedCommon.SysId;
                _detectUpdateTask.Run(customParams);
            }
            else
            {
                FireCompletedEvent(_downloadError, e.UserState);
            }
        }

        /// <summary>
        /// Task complete operation, dispatch the result to upper client.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">arguments passed</param>
        private void _detectUpdateTask_RunCompleted(object sender,
                                                    ScanCompletedEventArgs e)
        {
            var error = default(Exception);
            var message = string.Empty;

            //here, handle two exception construct one superset exception should be passed up.
            if (_downloadError != null)
            {
                message = "Download tasks failed.";
                error = new Exception(message, _downloadError);
            }
            if (e.Error != null)
            {
                message += "Detection tasks failed.";
                error = new Exception(message, e.Error);
            }
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FIVE, 100, e.Error == null);

            var resultList = e.UserState as List<IScanResult>;
            FireCompletedEvent(error, resultList);
        }

        /// <summary>
        /// Create and fire the scan completed event
        /// </summary>
        /// <param name="finalError">error message</param>
        /// <param name="data">updates list</param>
        private void FireCompletedEvent(Exception finalError,
                                        object data)
        {
            Thread.Sleep(200);
            Session.Instance.ScanTime = ((int)(DateTime.Now - _startTime).TotalSeconds).ToString();
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for updates Finished--------------------", DebugLog.IndentType.None);
            }
            ScanCompletedEventArgs args = new ScanCompletedEventArgs(finalError, _isCancelled, data);
            ScanCompleted?.Invoke(null, args);
        }

        /// <summary>
        /// Create and fire the progress change event
        /// </summary>
        /// <param name="details">change details</param>
        /// <param name="percentage">progress percentage</param>
        /// <param name="lastStepStatus">last step status</param>
        private void ReportProgressChanged(string details,
                                           int percentage,
                                           object lastStepStatus)
        {
            if (!_isCancelled)
            {
                //Add 0.2 seconds delay, in order to resonable demonstrate the top picture in UI envirments
                Thread.Sleep(200);
                ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, percentage, lastStepStatus);
                ScanProgressChanged?.Invoke(null, args);
            }
        }

        #endregion
    }
}
