/*
 * Fetches the update list for one product from a web API and saves the raw response to the file
 * the detect task later loads. Run casts the parameters to SUDFParams and fills a
 * GetUpdatesBySysIdRequest from them and from shared state. It calls WebUtil.CallWebAPI with a
 * cache key built from the request fields and copies timing, result code and web errors into
 * Session. The reply is then sorted into empty, fault list, null parse or success, and only
 * success is saved. Progress is reported at 0, 50 and 100, and Cancel follows the same
 * flag-and-event pattern as the detect task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Detector;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Report;
using static IXVEVO.SUDFClient.Common.DebugLog;

namespace IXVEVO.SUDFClient.Task
{
    public class DownloadSUDFUpdateTask : ITask
    {
        public event EventHandler<ScanCompletedEventArgs> RunCompleted;
        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

        private bool _isRunning = false;
        /// <summary>
        /// _isCancelled is never cleared, so after one cancel a later run on this instance skips
        /// saving and raises no completion event.
        /// </summary>
        private bool _isCancelled = false;

        //Cancel DownloadSUDFUpdateTask
        public void Cancel()
        {
            // Only sets the flag and raises completion; an in-flight web call continues, and the
            // flag only prevents the file save and the final event.
            if (_isRunning && !_isCancelled)
            {
                if (IsDebug)
                    LogDebugMessage($"[Info]Cancel SUDF update download task.", IndentType.None);
                _isCancelled = true;
                ScanCompletedEventArgs scanCompletedEventArgs = new ScanCompletedEventArgs(null, _isCancelled, null);
                RunCompleted?.Invoke(this, scanCompletedEventArgs);
            }
        }

        /// <summary>
        /// Create a task to Run
        /// Download updates meta data according to product information.
        /// </summary>
        /// <param name="sudfParams">Used to identify one product. This class includes many fields. Such as SysId.</param>
        public void Run(IParams sudfParams)
        {
            if (IsDebug)
                LogDebugMessage($"**********Download SUDF update task starts to run.**********", IndentType.None);

            this._isRunning = true;
            Exception error = null;
            // CustomScanParams also passes this cast; any other type skips all work yet still ends
            // with a completion event carrying no error and empty text.
            SUDFParams param = sudfParams as SUDFParams;
            string metaData = string.Empty;
            ReportProgressChanged(LocalConstants.START_DOWNLOAD_SUDF_UPDATE_FILES, 0);
            try
            {
                if (param != null)
                {
                    GetUpdatesBySysIdRequest webServiceRequest = new GetUpdatesBySysIdRequest();
                    webServiceRequest.UseCase = param.Client;
                    // The trimmed SysId goes in the request but the untrimmed one is stored
                    // globally; an empty SysId reuses the stored value from an earlier call.
                    if (!string.IsNullOrEmpty(param.SysId))
                    {
                        webServiceRequest.SysId = param.SysId.Trim();
                        SharedCommon.SysId = param.SysId;
                    }
                    else
                    {
                        webServiceRequest.SysId = SharedCommon.SysId;
                    }

                    // Empty country or language leaves the request field unassigned rather than
                    // sending an empty string.
                    if (!string.IsNullOrEmpty(param.Country))
                    {
                        webServiceRequest.Country = param.Country.Trim();
                    }
                    if (!string.IsNullOrEmpty(param.Language))
                    {
                        webServiceRequest.Language = param.Language.Trim();
                    }
                    // Without an OS value the first string from OSParamsCreator is used, or null
                    // when no rule produces one.
                    webServiceRequest.OS = string.IsNullOrEmpty(param.OS)
                                           ? new OSParamsCreator().Create().FirstOrDefault()
                                           : param.OS;
                    // Only Manual mode sends '0'; every other mode sends '1'.
                    webServiceRequest.Auto = SharedCommon.ScanMode == ScanModeEnum.Manual ? "0" : "1";

                    // Fields are joined with no separator in a fixed order; a null field adds
                    // nothing.
                    string cacheKey = webServiceRequest.SysId + webServiceRequest.UseCase + webServiceRequest.OS + webServiceRequest.Auto + webServiceRequest.Country + webServiceRequest.Language;
                    int timeCost = 0;
                    string resultCode = string.Empty;
                    metaData = WebUtil.CallWebAPI(webServiceRequest, "GetUpdatesBySysId", cacheKey, ref timeCost, ref resultCode);
    
                    // Each WebUtil error is added with the U_8 prefix.
                    foreach (var e in WebUtil.ErrorList)
                        Session.Instance.Error.Add($"U_8:{e}");

                    Session.Instance.UpdTime = timeCost.ToString(); 
                    Session.Instance.UpdRes = resultCode;
                    GetUpdatesBySysIdResponse resp = SerializeUtil.Deserialize<GetUpdatesBySysIdResponse>(metaData);
                    ReportProgressChanged(LocalConstants.START_SAVE_SUDF_FILES, 50);
                    // Order matters: empty text is checked first, then a fault list, which also
                    // overwrites the result code with '6', then a null parse; only the last branch
                    // saves.
                    if (string.IsNullOrEmpty(metaData))
                    {
                        if (IsDebug)
                            LogDebugMessage($"[Exception]The web service returns null.", IndentType.None);
                        error = new Exception("The web service returns null.");
                    }
                    else if (resp != null && resp.FaultItemList != null && resp.FaultItemList.Count > 0)
                    {
                        Session.Instance.UpdRes = "6";
                        if (IsDebug)
                            LogDebugMessage($"[Exception]The web service returns error below:", IndentType.None);
                        string errorMsg = string.Empty;
                        foreach (var fault in resp.FaultItemList)
                        {
                            // Faults are joined without separators, e.g. two faults give
                            // 'E1(SysId)E2(Country)'.
                            errorMsg += $"{fault.ReturnCode}({fault.FieldName})";
                            if (IsDebug)
                                LogDebugMessage($"[Exception]" + fault.ToString(), IndentType.None);
                        }
                        Session.Instance.Error.Add($"U_7:{errorMsg}");
                        error = new Exception($"The web service returns error: {errorMsg}");
                    }
                    else if (resp == null)
                    {
                        if (IsDebug)
                            LogDebugMessage($"[Exception]The web service returns an invalid response.", IndentType.None);
                        error = new Exception("The web service returns an invalid response.");
                    }
                    else
                    {
                        if (resp.Updates != null)
                        {
                            Session.Instance.UpdRec = resp.Updates.Count.ToString();
                        }

                        // The raw response text is saved, not a re-serialized object; a failed
                        // save only adds an error code, so the completion event still reports no
                        // error.
                        if (!_isCancelled && !FileHelper.SaveFile(metaData, SharedCommon.ProgramFilesDeviceDirectory, LocalConstants.SUDF_UPDATE_FILE_NAME))
                        {
                            Session.Instance.Error.Add(LocalConstants.ERROR_CODE_SAVE_UPDATE_META);
                        }
                    }
                }
                
            }
            catch (Exception e)
            {
                if (IsDebug)
                    LogDebugMessage("Download SUDF update failed: " + e.Message, IndentType.None);
                Session.Instance.Error.Add($"U_8:{e.Message}");
                error = new Exception("Download SUDF update failed.", e);
            }

            if (IsDebug)
                LogDebugMessage($"[Info]Error in download SUDF update task is " + ((error == null) ? "none" : error.Message), IndentType.None);
            if (IsDebug)
                LogDebugMessage($"[Info]Download SUDF update task finished.", IndentType.None);

            this._isRunning = false;
            ReportProgressChanged(LocalConstants.END_DOWNLOAD_SUDF_UPDATE_FILES, 100);
            // Skipped after Cancel, which has already raised the event.
            if (!_isCancelled)
            {
                ScanCompletedEventArgs scanCompletedEventArgs = new ScanCompletedEventArgs(error, _isCancelled, metaData);
                RunCompleted?.Invoke(this, scanCompletedEventArgs);
            }
        }

        private void ReportProgressChanged(string details, int progressPercentage)
        {
            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage, null);
            if (RunProgressChanged != null)
            {
                RunProgressChanged(this, args);
            }
        }
    }
}
