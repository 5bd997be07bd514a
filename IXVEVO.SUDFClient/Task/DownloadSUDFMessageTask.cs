/*
 * Fetches message metadata from the GetMessages web API and stores the raw JSON response as
 * MessagesMeta.json in the device data folder. Run builds the request from SUDFParams and records
 * the call time, response code and service errors on the Session. It then sorts the response into
 * empty, faulted, unreadable or valid, and saves only a valid one. Cancel just flags the task and
 * raises RunCompleted without stopping a call in progress; Run then skips the save if it has not
 * reached it yet, and skips its own completion event.
 */
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using System;
using IXVEVO.SUDFClient.ScanParams;

namespace IXVEVO.SUDFClient.Task
{
    /// <summary>
    /// The task which downloads SUDF measage.
    /// </summary>
    public class DownloadSUDFMessageTask : ITask
    {
        #region Private Fields

        /// <summary>
        /// Is task running.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Is user cancel the task.
        /// </summary>
        private bool _isCancelled;

        #endregion

        #region Public events

        /// <summary>
        /// Occurs when [run completed].
        /// </summary>
        public event EventHandler<ScanCompletedEventArgs> RunCompleted;

        /// <summary>
        /// Occurs when [run progress changed].
        /// </summary>
        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

        #endregion

        #region Task interface Methods

        /// <summary>
        /// Cancel this task.
        /// </summary>
        public void Cancel()
        {
            // Acts only once while running: it sets the flag and reports a cancelled completion at
            // once, while Run carries on in its own thread.
            if (this._isRunning && !this._isCancelled)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]Cancel SUDF message download task.", DebugLog.IndentType.None);
                }

                this._isCancelled = true;
                ScanCompletedEventArgs args = new ScanCompletedEventArgs(null, this._isCancelled, null);
                this.RunCompleted?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Runs download SUDF message task.
        /// </summary>
        /// <param name="sudfParams">The SUDF parameters.</param>
        public void Run(IParams sudfParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Download SUDF message task starts to run.**********", DebugLog.IndentType.None);
            }

            this._isRunning = true;
            Exception runException = null;
            // Any other params type, or null, skips the request, and the run completes with no
            // error and an empty result string.
            var scanParamObj = sudfParams as SUDFParams;

            // The result of downloading message
            string result = string.Empty;

            this.ReportProgressChanged("Start download SUDF message files.", 0);

            try
            {
                if (scanParamObj != null)
                {
                    // Build query parameters
                    GetMessagesRequest request = new GetMessagesRequest();

                    request.UseCase = SharedCommon.GetUseCaseOverride(ScanTypeEnum.Message);

                    // The optional text fields are trimmed and set only when non-empty, so unset
                    // ones keep the request's defaults.
                    if (!string.IsNullOrEmpty(scanParamObj.ProductLine))
                    {
                        request.PL = scanParamObj.ProductLine.Trim();
                    }

                    if (!string.IsNullOrEmpty(scanParamObj.Country))
                    {
                        request.CountryCd = scanParamObj.Country.Trim();
                    }

                    if (!string.IsNullOrEmpty(scanParamObj.Language))
                    {
                        request.Language = scanParamObj.Language.Trim();
                    }

                    if (!string.IsNullOrEmpty(scanParamObj.SysId))
                    {
                        // SysId goes to shared state rather than to the request, so it stays set
                        // for later calls and is not cleared when empty.
                        SharedCommon.SysId = scanParamObj.SysId;
                    }

                    // The cache key joins the four request values with no separator: PL "A", use
                    // case "B", country "C" and language "D" give "ABCD", and a null field adds
                    // nothing.
                    var cacheKeyPattern = request.PL + request.UseCase + request.CountryCd + request.Language;
                    int iTotalMilliSeconds = 0;
                    string sMessageRes = string.Empty;
                    // The elapsed time and a response code come back through the ref parameters
                    // and are stored on the Session below.
                    result = WebUtil.CallWebAPI<GetMessagesRequest>(request, "GetMessages", cacheKeyPattern, ref iTotalMilliSeconds,ref sMessageRes);

                    // Each error collected by WebUtil is recorded as M_17, whether or not a result
                    // came back.
                    foreach (var error in WebUtil.ErrorList)
                    {
                        // Network connection error
                        Session.Instance.Error.Add(string.Format("M_17:{0}", error));
                    }
                    Session.Instance.MsgTime = iTotalMilliSeconds.ToString();
                    Session.Instance.MsgRes = sMessageRes;

                    // Get SUDF download message result.
                    GetMessagesResponse sudfDownloadResult = SerializeUtil.Deserialize<GetMessagesResponse>(result);

                    this.ReportProgressChanged("Start Save SUDF files.", 50);

                    // The checks run in this order: empty text, service faults, unreadable
                    // response, then success, and only the success branch saves anything.
                    if (string.IsNullOrEmpty(result))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]The web service returns null.", DebugLog.IndentType.None);
                        }

                        runException = new Exception("The web service returns null.");
                    }
                    else if (sudfDownloadResult != null && sudfDownloadResult.FaultItemList != null && sudfDownloadResult.FaultItemList.Count > 0)
                    {
                        // When the service returned faults, this fixed value replaces the response
                        // code from the call.
                        Session.Instance.MsgRes = "6";
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]The web service returns error below:", DebugLog.IndentType.None);
                        }

                        string error = string.Empty;
                        // Each fault adds ReturnCode(FieldName) with no separator, so codes X and
                        // Y on fields PL and Language give X(PL)Y(Language).
                        foreach (var fault in sudfDownloadResult.FaultItemList)
                        {
                            error += string.Format("{0}({1})", fault.ReturnCode, fault.FieldName);

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Exception]" + fault.ToString(), DebugLog.IndentType.None);
                            }
                        }

                        // message/service error.
                        Session.Instance.Error.Add(string.Format("M_16:{0}", error));
                        runException = new Exception("The web service returns error: " + error);
                    }
                    else if (sudfDownloadResult == null)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]The web service returns an invalid response.", DebugLog.IndentType.None);
                        }

                        runException = new Exception("The web service returns an invalid response.");
                    }
                    else
                    {
                        // MsgRec is set only when a message list came back. The raw response text,
                        // not the parsed object, is what gets saved, and a failed save adds M_14
                        // but leaves runException null.
                        if (sudfDownloadResult.Messages != null)
                        {
                            Session.Instance.MsgRec = sudfDownloadResult.Messages.Count.ToString();
                        }

                        // Save SUDF file, ignore save failed situation.
                        if (!this._isCancelled && !FileHelper.SaveFile(result, SharedCommon.ProgramDataDeviceDirectory, "MessagesMeta.json"))
                        {
                            // Failed to Save SUDF file
                            Session.Instance.Error.Add("M_14"); 
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown above is recorded as M_17 with its message and wrapped as
                // the run error.
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Download SUDF message failed: " + ex.Message, DebugLog.IndentType.None);
                }

                runException = new Exception("Download SUDF message failed.", ex);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Error in download SUDF message task is " + (runException == null ? "none" : runException.Message), DebugLog.IndentType.None);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Download SUDF message task finished.", DebugLog.IndentType.None);
            }

            // _isRunning is cleared before the final progress report and completion, so a Cancel
            // from those handlers has no effect.
            this._isRunning = false;

            this.ReportProgressChanged("End download SUDF message files.", 100);

            if (!this._isCancelled)
            {
                // The raw response text goes with the completion even when runException is set, so
                // handlers get it in every outcome that was not cancelled.
                ScanCompletedEventArgs args = new ScanCompletedEventArgs(runException, this._isCancelled, result);
                this.RunCompleted?.Invoke(this, args);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reports the progress changed.
        /// </summary>
        /// <param name="details">The details.</param>
        /// <param name="progressPercentage">The progress percentage.</param>
        private void ReportProgressChanged(string details, int progressPercentage)
        {
            // Handlers run synchronously on the thread that called Run, and the third argument is
            // always null.
            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage, null);
            this.RunProgressChanged?.Invoke(this, args);
        }

        #endregion
    }
}
