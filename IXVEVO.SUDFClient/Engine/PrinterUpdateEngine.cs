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
    /// Perform what actions to scan for printer update.
    /// </summary>
    internal class PrinterUpdateEngine : IEngine
    {
        #region Members

        private bool _isCancelled = false;
        private Exception _downloadError;
        private ITask _detectUpdateTask;
        private ITask _downloadUpdateTask;
        private int _pos;
        private DateTime _startTime;
        // Store scan parameters
        private IParams _params;
        private readonly string[] _samsungProductLines = new string[]{
            "E0",
            "E4",
            "E5",
            "ED",
            "EE",
            "EO",
            "F2",
            "F4",
            "F7",
            "F8",
            "FO",
            "GW",
            "GX",
            "GZ"};
        private double _weight = 0.05;

        #endregion

        #region Events

        public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public PrinterUpdateEngine()
        {
            _detectUpdateTask = new DetectPrinterUpdateTask();
            _downloadUpdateTask = new DownloadPrinterUpdateTask();
            _downloadUpdateTask.RunCompleted += _downloadUpdateTask_RunCompleted;
            _detectUpdateTask.RunCompleted += _detectUpdateTask_RunCompleted;
            _downloadUpdateTask.RunProgressChanged += _task_RunProgressChanged;
            _detectUpdateTask.RunProgressChanged += _task_RunProgressChanged;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Router for the RunProgressChanged event of the background tasks.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">progress changed event args.</param>
        private void _task_RunProgressChanged(object sender,
                                              ScanProgressChangedEventArgs e)
        {
            int percentage = (int)(_pos + e.ProgressPercentage * _weight);
            ReportProgressChanged(e.ScanEventDetails, percentage, e.UserState);
        }

        /// <summary>
        /// Begins an asynchronous scan.
        /// </summary>
        /// <param name="sudfParams">parameter to pass in.</param>
        public void StartAsync(IParams sudfParams)
        {
            WebUtil.ClearWebProxy();
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerAsync(sudfParams);
        }

        /// <summary>
        /// Cancel the scan and returns the default/empty ScanResult.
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
            _params = e.Argument as IParams;
            try
            {
                Scan(_params);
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
                DebugLog.LogDebugMessage("--------------------Scan for printer updates is starting--------------------", DebugLog.IndentType.None);
            }
            _startTime = DateTime.Now;

            //perform the job to check SUDF updates.
            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_ONE, 0, null);
            _pos = 5;
            _weight = 0.10;

            ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_TWO, 10, true);
            PrinterParams printerParams = sudfParams as PrinterParams;

            bool isSamsung = false;
            if (0 == string.Compare(printerParams.ProductFeature, "samsung", true))
            {
                isSamsung = true;
            }

            //Samsung printers are not scanned for updates.
            if (!string.IsNullOrEmpty(printerParams.ProductLine))
            {
            foreach (string productLine in _samsungProductLines)
            {
                    if (0 == string.Compare(printerParams.ProductLine, productLine, true))
                {
                    isSamsung = true;
                    break;
                }
            }
            }

            if (!isSamsung)
            {
                _downloadUpdateTask.Run(sudfParams);
            }
            else
            {
                FireCompletedEvent(null, new List<IScanResult>());
            }
        }

        /// <summary>
        /// Start detecting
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
                _detectUpdateTask.Run(_params);
            }
            else
            {
                FireCompletedEvent(_downloadError, e.UserState);
            }
        }

        /// <summary>
        /// Perform the finaling operation of checking detection and if any error occur.
        /// Because SUDF engine provide the similar interface for Telemetry to call, We dispatch the process from IE.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">arguments passed</param>
        private void _detectUpdateTask_RunCompleted(object sender,
                                                    ScanCompletedEventArgs e)
        {

            Exception error = null;
            string message = string.Empty;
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

            List<IScanResult> resultList = e.UserState as List<IScanResult>;
            FireCompletedEvent(error, resultList);
        }

        /// <summary>
        /// Create and fire the scan completed event
        /// </summary>
        /// <param name="finalError">error message</param>
        /// <param name="data">updates list</param>
        private void FireCompletedEvent(Exception finalError, object data)
        {
            Thread.Sleep(200);
            Session.Instance.ScanTime = ((int)(DateTime.Now - _startTime).TotalSeconds).ToString();
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("--------------------Scan for printer updates Finished--------------------", DebugLog.IndentType.None);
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
