/*
 * Runs detection over the update list that the download task saved, loading it from the
 * program-files device directory under the same file name constant. StartDetect casts the
 * parameters to CustomScanParams and validates either every update or only the listed GUIDs
 * through UpdateDetector. Each update's Status is overwritten with the validation result and
 * wrapped in SUDFUpdateResult. Progress and completion go out through events, while errors and the
 * count of Status 0 results go into Session. Cancel sets a flag checked before each update and
 * raises the completion event itself, so StartDetect then suppresses its own.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Detector;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Report;
using static IXVEVO.SUDFClient.Common.DebugLog;

namespace IXVEVO.SUDFClient.Task
{
    internal class DetectSUDFUpdateTask : ITask
    {
        public event EventHandler<ScanCompletedEventArgs> RunCompleted;
        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

        /// <summary>
        /// Both flags start false; _isCancelled is never cleared, so after one cancel every later
        /// run on this instance detects nothing and raises no completion event.
        /// </summary>
        private bool _isRunning = false;
        private bool _isCancelled = false;

        //Cancel DetectSUDFUpdateTask
        public void Cancel()
        {
            // Acts only while a run is active and only once; it raises RunCompleted with no error
            // and no result on the caller's thread, and the detection loop stops at its next
            // update.
            if (_isRunning && !_isCancelled)
            {
                if (IsDebug)
                    LogDebugMessage($"[Update]Cancel SUDF update detect task.", IndentType.None);
                _isCancelled = true;
                ScanCompletedEventArgs scanCompletedEventArgs = new ScanCompletedEventArgs(null, _isCancelled, null);
                RunCompleted?.Invoke(this, scanCompletedEventArgs);
            }
        }

        public List<IScanResult> StartDetect(IParams scanParams)
        {
            if (IsDebug)
                LogDebugMessage($"**********Detect SUDF update task starts to run.**********", IndentType.None);

            this._isRunning = true;
            Exception error = null;
            // Any other IParams type, including a plain SUDFParams, gives null here and ends the
            // run with a parameter error instead of throwing.
            CustomScanParams param = scanParams as CustomScanParams;
            List<IScanResult> scanResult = new List<IScanResult>();
            ReportProgressChanged(LocalConstants.START_DETECT_SUDF_UPDATES, 0);
            try
            {
                if (param != null)
                {
                    FileLoadResult metaLoadResult = FileLoadResult.Successful;
                    GetUpdatesBySysIdResponse updatesResponse = FileHelper.LoadJsonFile<GetUpdatesBySysIdResponse>(Path.Combine(SharedCommon.ProgramFilesDeviceDirectory, LocalConstants.SUDF_UPDATE_FILE_NAME), ref metaLoadResult);
                    // The load result and the response are checked separately: a missing or
                    // unreadable file records its own error code, while a null response sets the
                    // 'content is empty' error.
                    if (metaLoadResult == FileLoadResult.NotExist)
                    {
                        Session.Instance.Error.Add(LocalConstants.ERROR_CODE_NO_UPDATE_META);
                    }
                    if (metaLoadResult == FileLoadResult.LoadFailed)
                    {
                        Session.Instance.Error.Add(LocalConstants.ERROR_CODE_LOAD_UPDATE_META);
                    }
                    if (updatesResponse != null)
                    {
                        List<SUDFUpdate> updateLibrary = updatesResponse.Updates;
                        List<SUDFUpdate> results;
                        SharedCommon.SysId = param.SysId;

                        // A null list means all updates with duplicate filtering; any non-null
                        // list, even an empty one, goes by GUID without filtering, and an empty
                        // list yields no results.
                        if (param.GUIDList == null)
                        {
                            results = DetectAllUpdates(updateLibrary);
                        }
                        else
                        {
                            results = DetectUpdatesByGUID(updateLibrary, param.GUIDList);
                        }

                        // Skipped after a cancel, so a run cancelled even after detection finished
                        // returns an empty list.
                        if (!_isCancelled)
                        {
                            foreach (var r in results)
                            {
                                if (IsDebug)
                                    LogDebugMessage($"[Update]Detect result " + r.Title, IndentType.None);
                                if (IsDebug)
                                    LogDebugMessage($"[Update]GUID= " + r.Guid, IndentType.None);
                                if (IsDebug)
                                    LogDebugMessage($"[Update]Status= " + r.Status.ToString(), IndentType.None);
                                scanResult.Add(new SUDFUpdateResult(r));
                            }
                        }    
                    }
                    else
                    {
                        error = new Exception("Update content is empty.");
                    }
                }
                else
                {
                    error = new Exception("Detect SUDF update param error.");
                }
            }
            catch (Exception e)
            {
                // The raw exception message is stored with the same U_8 prefix the download task
                // uses.
                Session.Instance.Error.Add($"U_8:{e.Message}");
                if (IsDebug)
                    LogDebugMessage("Detection SUDF updates failed: " + e.Message, IndentType.None);
                error = new Exception("Detection SUDF updates failed.", e);
            }
            if (IsDebug)
                LogDebugMessage($"[Update]Error in detect SUDF update task is " + ((error == null) ? "none" : error.Message), IndentType.None);
            if (IsDebug)
                LogDebugMessage($"[Update]Detect SUDF update task finished", IndentType.None);
            this._isRunning = false;
            ReportProgressChanged(LocalConstants.END_DETECT_SUDF_UPDATES, 100);
            // The cast holds because only SUDFUpdateResult objects are added; the count is stored
            // whether or not an error occurred.
            var validSUDF = scanResult.FindAll(o => ((SUDFUpdateResult)o).Status == 0) ?? new List<IScanResult>();
            Session.Instance.UpdCount = validSUDF.Count.ToString();

            // Cancel has already raised RunCompleted, so raising it here would report the run
            // twice.
            if (!_isCancelled)
            {
                ScanCompletedEventArgs scanCompletedEventArgs = new ScanCompletedEventArgs(error, _isCancelled, scanResult);
                RunCompleted?.Invoke(this, scanCompletedEventArgs);
            }
            return scanResult;
        }

        /// <summary>
        /// Results reach the caller only through RunCompleted, since the returned list is dropped
        /// here.
        /// </summary>
        public void Run(IParams scanParams)
        {
            StartDetect(scanParams);          
        }

        private List<SUDFUpdate> DetectAllUpdates(List<SUDFUpdate> updateLibrary)
        {
            if (IsDebug)
                LogDebugMessage($"[Update]Start detecting all updates.", IndentType.None);
            List<SUDFUpdate> results = new List<SUDFUpdate>();
            if (updateLibrary != null && updateLibrary.Count > 0)
            {
                UpdateDetector detector = new UpdateDetector();
                // Progress is index*100/count in integer math: with 3 updates it reports 33, 66
                // and 100.
                int index = 1;
                foreach (var update in updateLibrary)
                {
                    // A cancel discards all partial results, not just the remaining updates.
                    if (_isCancelled)
                        return new List<SUDFUpdate>();

                    InstallStatus status = detector.ValidateSUDFUpdate(update);

                    update.Status = status;
                    results.Add(update);
                    ReportProgressChanged(update.Title, (index * 100) / (updateLibrary.Count));
                    index++;
                }
            }
            else
            {
                if (IsDebug)
                    LogDebugMessage($"[Update]No updates need to be detected.", IndentType.None);
            }

            return FilterResult(results);
        }

        /// <summary>
        /// Results follow GUIDList order; each id is trimmed and matched case-insensitively against
        /// the first library entry, unknown ids are only reported as progress, and a repeated id
        /// adds the same update object again.
        /// </summary>
        private List<SUDFUpdate> DetectUpdatesByGUID(List<SUDFUpdate> updateLibrary, List<string> GUIDList)
        {
            if (IsDebug)
                LogDebugMessage($"[Update]Start detecting these updates:", IndentType.None);
            List<SUDFUpdate> results = new List<SUDFUpdate>();
            if(GUIDList != null && GUIDList.Count > 0)
            {
                UpdateDetector detector = new UpdateDetector();
                int index = 1;
                foreach (var guid in GUIDList)
                {
                    if (_isCancelled)
                        return new List<SUDFUpdate>();

                    var id = guid.Trim();
                    if (IsDebug)
                        LogDebugMessage($"[Update]Guid="+id, IndentType.None);
                    var currentUpdate = updateLibrary.Find(o => o.Guid.Equals(id, StringComparison.InvariantCultureIgnoreCase));
                    if (currentUpdate != null)
                    {
                        var status = detector.ValidateSUDFUpdate(currentUpdate);
                        currentUpdate.Status = status;
                        results.Add(currentUpdate);
                    }
                    var progressDetails = currentUpdate == null ? id : currentUpdate.Title;
                    ReportProgressChanged(progressDetails, (index * 100) / (GUIDList.Count));
                    index++;
                }
            }
            else
            {
                if (IsDebug)
                    LogDebugMessage($"[Update]No updates need to be detected.", IndentType.None);
            } 
            
            return results;
        }

        private void ReportProgressChanged(string details, int progressPercentage)
        {
            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage, null);
            RunProgressChanged?.Invoke(this, args);
        }

        //Only generate one record with same Title and Status and find the latest version
        private List<SUDFUpdate> FilterResult(List<SUDFUpdate> scanResult)
        {
            // Sorts in place by Title, then by Code read as a number after lowercasing and
            // removing 'sp', highest first; e.g. 'SP12' and 'sp9' compare as 12 and 9, so SP12
            // comes first. When either Code is not a number the pair compares equal, and List.Sort
            // is unstable, so their order is not fixed.
            scanResult.Sort(delegate (SUDFUpdate a, SUDFUpdate b)
            {
                if (a.Title != b.Title)
                    return string.Compare(a.Title,b.Title);
                else
                {
                    bool isANumber = int.TryParse(a.Code.ToLower().Replace("sp",""), out int aNum);
                    bool isbNumber = int.TryParse(b.Code.ToLower().Replace("sp", ""), out int bNum);
                    if (isANumber && isbNumber)
                        return bNum.CompareTo(aNum);//DESC
                    else
                        return 0;
                }
            });

            var tmpResult = new List<SUDFUpdate>();
            // Keeps an update only when no earlier kept entry has the same Title and Status, so
            // after the sort the highest numeric Code of each pair survives; the same Title with
            // different statuses keeps one of each.
            foreach (var update in scanResult)
            {
                List<SUDFUpdate> currPkgs = new List<SUDFUpdate>();
                foreach (var res in tmpResult)
                {
                    if (res.Title == update.Title && res.Status == update.Status)
                    {
                        currPkgs.Add(res);
                    }
                }
                if (currPkgs.Count == 0)
                    tmpResult.Add(update);
                else
                {
                    if (IsDebug)
                        LogDebugMessage($"[Info]Update has been removed: "+update.Title, IndentType.None);
                }
            }
            return tmpResult;
        }
    }
}
