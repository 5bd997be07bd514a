/*
 * Downloads one cabinet archive per message from a resource server, unpacks it into the SUDF
 * directory, and records the resulting set in DownloadedResource.json for the next run to compare
 * against. Run reads MessagesMeta.json and the earlier record, and GetDownloadList splits the
 * messages into those to fetch and those already current. Each fetch then runs on a long-running
 * task that Run waits on, one item at a time. Run and Cancel share the list of active
 * WebDownloader objects under a static lock, and results go out through RunProgressChanged and
 * RunCompleted.
 */
namespace IXVEVO.SUDFClient.Task
{
    using IXVEVO.SUDFClient.Common;
    using IXVEVO.SUDFClient.Model;
    using IXVEVO.SUDFClient.Report;
    using IXVEVO.SUDFClient.ScanParams;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.Threading.Tasks;

    /// <summary>
    /// Cancel has effect only while Run has set _isRunning, so a caller may cancel an item while
    /// Run is blocked waiting on it.
    /// </summary>
    internal class DownloadResourcesTask : ITask, IDisposable
    {
        /// <summary>
        /// Set by Cancel. Run's loop checks it before each item, and Run skips its normal
        /// RunCompleted when it is set, because Cancel has already raised one.
        /// </summary>
        private bool _isCancelled;
        private bool _isRunning;
        /// <summary>
        /// Downloaders in flight. Run adds each one before starting its task and removes it after
        /// the wait, so Cancel can reach the active download. Run creates a new list on each call.
        /// </summary>
        private List<WebDownloader> _currentDownloaderCache;

        /// <summary>
        /// Static, so one lock is shared by every instance of this task.
        /// </summary>
        private static object _objLock = new object();
        /// <summary>
        /// Set from the download task when a common resource fails. It makes Run raise RunCompleted
        /// with StopRunning set, even if the run was also cancelled.
        /// </summary>
        private bool _stopRunning;

        public event EventHandler<ScanCompletedEventArgs> RunCompleted;

        public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

        public void Cancel()
        {
            if (_isRunning)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Cancel SUDF message resource download task.", DebugLog.IndentType.None);
                }

                // A repeated call returns here, so Cancel raises RunCompleted at most once while
                // _isCancelled stays set.
                if (_isCancelled)
                {
                    return;
                }

                _isCancelled = true;
                if (_currentDownloaderCache != null)
                {
                    // The lock stops Run from adding or removing entries while this loop
                    // enumerates the list, which would otherwise throw.
                    lock (_objLock)
                    {
                        foreach (WebDownloader current in _currentDownloaderCache)
                        {
                            current.CancelDownload();
                            current.Dispose();
                        }
                    }
                }

                // Cancel reports completion with no error and with the cancelled flag set.
                ScanCompletedEventArgs args = new ScanCompletedEventArgs(null, _isCancelled);
                RunCompleted?.Invoke(this, args);
            }
        }

        public void Run(IParams param)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Download SUDF resources task starts to run.**********", DebugLog.IndentType.None);
            }

            _currentDownloaderCache = new List<WebDownloader>();
            _isRunning = true;
            Exception error = null;
            ReportProgressChanged("Start download SUDF resources files.", 0);
            // Stays null until GetDownloadList runs, which is why the catch block checks it before
            // saving a partial record.
            List<SUDFMessageDownloadResource> noNeedDownloadList = null;
            List<SUDFMessageDownloadResource> downloadedList = new List<SUDFMessageDownloadResource>();

            try
            {
                FileLoadResult loadFileResult = FileLoadResult.Successful;
                // If this result is null or has no messages, GetDownloadList returns two empty
                // lists and only an empty record is saved.
                GetMessagesResponse getMessageResponse = FileHelper.LoadJsonFile<GetMessagesResponse>(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "MessagesMeta.json"), ref loadFileResult);

                object lastRunValue = RegistryHelper.GetLMSoftwareKeyValue("IXVEVO\\HPActiveSupport\\HPHC", "LastRun");
                // If the LastRun registry value is missing or empty, any earlier record is ignored
                // and an empty list is used, so every message in MessagesMeta.json is downloaded.
                // Otherwise DownloadedResource.json supplies the earlier record.
                List<SUDFMessageDownloadResource> downloadedResource = lastRunValue == null || lastRunValue != null && string.IsNullOrEmpty(lastRunValue.ToString()) ? new List<SUDFMessageDownloadResource>() : FileHelper.LoadJsonFile<List<SUDFMessageDownloadResource>>(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json"), ref loadFileResult);
                List<SUDFMessageDownloadResource> downloadList = this.GetDownloadList(downloadedResource, getMessageResponse, out noNeedDownloadList);
                // Used for progress: item i of count reports i * 100 / count, so item 3 of 8
                // reports 37 after integer division.
                int count = downloadList.Count;
                int i = 1;

                List<SUDFMessageDownloadResource> newDownloadResource = new List<SUDFMessageDownloadResource>();
                if (downloadList != null && count > 0)
                {
                    if (!Directory.Exists(SharedCommon.SUDFDirectory))
                    {
                        Directory.CreateDirectory(SharedCommon.SUDFDirectory);
                    }

                    // Archives download into a new GUID-named subfolder that is deleted after the
                    // loop, while extraction targets SUDFDirectory itself.
                    string tempDirPath = Path.Combine(SharedCommon.SUDFDirectory, Guid.NewGuid().ToString());
                    if (!Directory.Exists(tempDirPath))
                    {
                        Directory.CreateDirectory(tempDirPath);
                    }

                    foreach (SUDFMessageDownloadResource downloadItem in downloadList)
                    {
                        // Checked only between items. An item already in progress is stopped
                        // through Cancel's CancelDownload instead.
                        if (_isCancelled)
                        {
                            break;
                        }

                        bool isCommonFailed = false;
                        // For a Guid of abc this gives messages/abc/Detections.cab.
                        string urlRelativePath = string.Format("messages/{0}/Detections.cab", downloadItem.Guid);
                        if (urlRelativePath.StartsWith("/"))
                        {
                            urlRelativePath = urlRelativePath.Substring(1);
                        }

                        // The Uri is turned back into a string and concatenated with the relative
                        // path, so ResourcesServerURL must end with a slash to form a separate
                        // path segment.
                        string resourcesFileURL = new Uri(SharedCommon.ResourcesServerURL) + urlRelativePath;
                        string localFilePath = Path.Combine(tempDirPath, downloadItem.Guid + ".cab");
                        // The lambda below captures this final value, so extraction reads the same
                        // file the downloader writes.
                        localFilePath = FileHelper.GetDownloadFileName(localFilePath);

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Start download URL: " + resourcesFileURL, DebugLog.IndentType.None);
                        }

                        WebDownloader tmpDownloader = new WebDownloader(resourcesFileURL, localFilePath, 10u, 600u);
                        // Registered before the task starts, so a Cancel issued during the
                        // download can reach this downloader.
                        lock (_objLock)
                            _currentDownloaderCache.Add(tmpDownloader);
                        // The downloader goes in as task state. The lambda also writes error,
                        // isCommonFailed and downloadedList, which Run reads after the wait.
                        Task task = Task.Factory.StartNew(delegate (object downloaderObj)
                        {
                            WebDownloader downloader = downloaderObj as WebDownloader;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Start download message: " + downloadItem.Title, DebugLog.IndentType.None);
                            }

                            bool unCompressResult = false;
                            // DownloadFileSync blocks this task, and the downloader is disposed
                            // right after, whatever the result.
                            DownloadStatusType downloadResult = downloader.DownloadFileSync();
                            if (downloader != null)
                            {
                                downloader.Dispose();
                                downloader = null;
                            }

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]End download: " + downloadResult, DebugLog.IndentType.None);
                            }

                            FileLoadResult unCompressResultComplete = FileLoadResult.Successful;
                            // Only a Downloaded status leads to extraction, and the item counts as
                            // fetched only if Uncompress succeeds. A SignatureError is mapped to
                            // WrongSignature so it is reported through the same checks below.
                            if (downloadResult == DownloadStatusType.Downloaded)
                            {
                                unCompressResult = FileHelper.Uncompress(localFilePath, SharedCommon.SUDFDirectory, out unCompressResultComplete);
                                if (unCompressResult)
                                {
                                    downloadedList.Add(downloadItem);
                                }
                            }
                            else if (downloadResult == DownloadStatusType.SignatureError)
                            {
                                unCompressResultComplete = FileLoadResult.WrongSignature;
                            }

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Download and uncompress result: " + unCompressResult.ToString(), DebugLog.IndentType.None);
                            }

                            // Failures split on whether the item is a common resource: a common
                            // failure ends the whole loop, while any other failure only skips this
                            // item.
                            if (!unCompressResult)
                            {
                                if (SharedCommon.IsCommonResource(downloadItem))
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]Common message download fail, stop download others. ", DebugLog.IndentType.None);
                                    }

                                    // With no earlier record file, failing a common resource adds
                                    // M_15 and sets error, so RunCompleted carries an exception.
                                    // With a record file present, only the status code is added.
                                    _stopRunning = true;
                                    if (!File.Exists(Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json")))
                                    {
                                        Session.Instance.Error.Add("M_15");
                                        error = new Exception("Download SUDF messages common resource failed.");
                                    }
                                    else
                                    {
                                        // This range check relies on the declared order of
                                        // DownloadStatusType, from Downloading through TooSmall.
                                        if (downloadResult >= DownloadStatusType.Downloading && downloadResult <= DownloadStatusType.TooSmall)
                                        {
                                            Session.Instance.Error.Add("M_3");
                                        }
                                    }

                                    if (unCompressResultComplete == FileLoadResult.WrongSignature)
                                    {
                                        Session.Instance.Error.Add("M_5");
                                    }

                                    if (unCompressResultComplete == FileLoadResult.ExtractFailed)
                                    {
                                        Session.Instance.Error.Add("M_4");
                                    }

                                    // Read by Run after the wait to break out of the loop.
                                    // Returning here skips the non-common error codes below.
                                    isCommonFailed = true;
                                    return;
                                }

                                // A failed non-common item is left out of downloadedList and so
                                // out of the saved record. The next run will not find it there and
                                // will download it again.
                                if (downloadResult >= DownloadStatusType.Downloading && downloadResult <= DownloadStatusType.TooSmall)
                                {
                                    Session.Instance.Error.Add("M_2");
                                }

                                if (unCompressResultComplete == FileLoadResult.WrongSignature)
                                {
                                    Session.Instance.Error.Add("M_7");
                                }

                                if (unCompressResultComplete == FileLoadResult.ExtractFailed)
                                {
                                    Session.Instance.Error.Add("M_6");
                                }


                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Error]Download and uncompress error： " + downloadItem.Title, DebugLog.IndentType.None);
                                }
                            }
                        }, tmpDownloader, TaskCreationOptions.LongRunning);

                        try
                        {
                            // Waits up to 60000 ms. On timeout it cancels the download and allows
                            // one more minute before disposing. An exception thrown inside the
                            // task surfaces from Wait as an AggregateException.
                            bool isTimeout = !task.Wait(60000);
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Download and decompress cab isTimeout= " + isTimeout.ToString(), DebugLog.IndentType.None);
                            }

                            if (isTimeout)
                            {
                                tmpDownloader.CancelDownload();
                                task.Wait(60000);
                                tmpDownloader.Dispose();
                            }
                        }
                        catch (AggregateException e)
                        {
                            // Returning true for every inner exception marks them all as handled,
                            // so a faulted item is logged and the loop goes on to the next one.
                            e.Handle(x =>
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]Exception when run download resource task: " + e.Message, DebugLog.IndentType.None);
                                }

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]" + e.StackTrace, DebugLog.IndentType.None);
                                }

                                return true;
                            });
                        }

                        // Removed after the wait, so a later Cancel does not touch a finished
                        // downloader.
                        lock (_objLock)
                            _currentDownloaderCache.Remove(tmpDownloader);
                        if (isCommonFailed)
                        {
                            break;
                        }

                        // Reported only for items that did not stop the loop. With count 4 the
                        // values are 25, 50, 75 and 100.
                        ReportProgressChanged("Download resource" + downloadItem.Title, i * 100 / count);
                        i++;
                    }

                    try
                    {
                        // A failed cleanup is swallowed, so it cannot turn a finished run into an
                        // error.
                        Directory.Delete(tempDirPath, true);
                    }
                    catch
                    {
                    }

                    // The saved record lists items extracted in this run first, then items that
                    // were already current. Failed items are omitted so they are retried.
                    newDownloadResource.AddRange(downloadedList);
                    newDownloadResource.AddRange(noNeedDownloadList);
                }
                else
                {
                    newDownloadResource.AddRange(noNeedDownloadList);
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Save DownloadedResource： " + downloadedList.Count, DebugLog.IndentType.None);
                }

                // Reached from both branches, so the record is rewritten even when nothing needed
                // downloading.
                FileHelper.SaveFile(SerializeUtil.Serialize(newDownloadResource), SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json");
            }
            catch (Exception exception)
            {
                // Any exception outside the per-item handling adds M_17 with its message and
                // becomes the reported error. The partial record is still saved if GetDownloadList
                // had finished.
                Session.Instance.Error.Add($"M_17:{exception.Message}");
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Download SUDF messages resource failed: " + exception.ToString(), DebugLog.IndentType.None);
                }

                error = new Exception("Download SUDF messages resource failed.", exception);
                if (noNeedDownloadList != null)
                {
                    List<SUDFMessageDownloadResource> needSaveList = new List<SUDFMessageDownloadResource>();
                    needSaveList.AddRange(downloadedList);
                    needSaveList.AddRange(noNeedDownloadList);
                    FileHelper.SaveFile(SerializeUtil.Serialize(needSaveList), SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json");
                }
            }

            // The final 100 percent report is sent even after an error or a cancel.
            ReportProgressChanged("End download SUDF resources files.", 100);
            _isRunning = false;
            // A common-resource failure always raises RunCompleted with StopRunning. Otherwise
            // completion is raised here only if Cancel has not already raised it.
            if (_stopRunning)
            {
                ScanCompletedEventArgs errorArgs = new ScanCompletedEventArgs(error, _isCancelled)
                {
                    StopRunning = true
                };
                RunCompleted?.Invoke(this, errorArgs);
            }
            else
            {
                if (!_isCancelled)
                {
                    ScanCompletedEventArgs scanCompletedMessage = new ScanCompletedEventArgs(error, _isCancelled);
                    RunCompleted?.Invoke(this, scanCompletedMessage);
                };
            }
        }

        /// <summary>
        /// Sorts messageData.Messages in place so that common resources come first, and a common
        /// failure in Run then stops before the others are fetched. Each message is matched to the
        /// earlier record by Guid, ignoring case, and goes to the download list if it is new, has a
        /// higher version, or is non-common and its detection executable fails signature
        /// verification.
        /// </summary>
        private List<SUDFMessageDownloadResource> GetDownloadList(List<SUDFMessageDownloadResource> previousMessageData, GetMessagesResponse messageData, out List<SUDFMessageDownloadResource> noNeedDownloadList)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Start create download list.", DebugLog.IndentType.None);
            }

            List<SUDFMessageDownloadResource> downloadList = new List<SUDFMessageDownloadResource>();
            noNeedDownloadList = new List<SUDFMessageDownloadResource>();
            if (messageData != null && messageData.Messages != null && messageData.Messages.Count > 0)
            {
                List<SUDFMessage> currentResource = messageData.Messages;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Sort messages list. Move common message to the front.", DebugLog.IndentType.None);
                }

                // Common before non-common, and equal within each group. List.Sort is not stable,
                // so order within a group may change.
                currentResource.Sort(delegate (SUDFMessage x, SUDFMessage y)
                {
                    bool isXCommon = SharedCommon.IsCommonResource(x);
                    bool isYCommon = SharedCommon.IsCommonResource(y);
                    if (isXCommon && !isYCommon)
                    {
                        return -1;
                    }

                    if ((isXCommon && isYCommon) || (!isXCommon && !isYCommon))
                    {
                        return 0;
                    }

                    return 1;
                });
                // With no earlier record, every message is downloaded and noNeedDownloadList stays
                // empty.
                if (previousMessageData == null || previousMessageData.Count == 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Message]There is no content in DownloadedResource, download all in MessagesMeta.", DebugLog.IndentType.None);
                    }

                    downloadList = currentResource.ConvertAll(o => new SUDFMessageDownloadResource(o));
                }
                else
                {
                    // A copy, so matched entries can be removed without changing the caller's
                    // list. If two messages share a Guid, the second finds nothing here and is
                    // downloaded.
                    List<SUDFMessageDownloadResource> compareVersion = previousMessageData.ToList();
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Message]Start compare version.", DebugLog.IndentType.None);
                    }

                    foreach (SUDFMessage currentMessage in currentResource)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Compare messge: " + currentMessage.Title, DebugLog.IndentType.None);
                        }

                        SUDFMessageDownloadResource currentResourceMessageItem = new SUDFMessageDownloadResource(currentMessage);
                        SUDFMessageDownloadResource previousResourceMessageItem = compareVersion.Find(o => o.Guid.Equals(currentMessage.Guid, StringComparison.InvariantCultureIgnoreCase));
                        if (previousResourceMessageItem != null)
                        {
                            // Carries the earlier file status forward onto the new entry built
                            // from the current metadata.
                            currentResourceMessageItem.MessageFileStatus = previousResourceMessageItem.MessageFileStatus;
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Found the message in DownloadedResource", DebugLog.IndentType.None);
                            }

                            string signatureVerifyPath = Path.Combine(SharedCommon.SUDFDirectory, currentMessage.DetectExe);
                            // An earlier version 3 against a metadata version 4 goes to download.
                            // At equal versions, a non-common message still downloads again if its
                            // DetectExe in SUDFDirectory fails verification, while a common
                            // message downloads only on a version increase.
                            if (currentMessage.Version > previousResourceMessageItem.Version || (!SharedCommon.IsCommonResource(currentMessage) && !FileHelper.VerifySignature(signatureVerifyPath)))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]MessageMeta version=" + currentMessage.Version, DebugLog.IndentType.None);
                                }

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]DownloadedResource version=" + previousResourceMessageItem.Version, DebugLog.IndentType.None);
                                }

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]Version in messagsMeta is higher or detection exe doesn't exist, add to download list.", DebugLog.IndentType.None);
                                }

                                // A Downloaded status is reset to Required because the file is
                                // about to be replaced. Other statuses are kept.
                                if (currentResourceMessageItem.MessageFileStatus == MessageFileStatusType.Downloaded)
                                {
                                    currentResourceMessageItem.MessageFileStatus = MessageFileStatusType.Required;
                                }

                                downloadList.Add(currentResourceMessageItem);
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]Add to no need download list.", DebugLog.IndentType.None);
                                }

                                noNeedDownloadList.Add(currentResourceMessageItem);
                            }

                            compareVersion.Remove(previousResourceMessageItem);
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Can't found the message in DownloadedResource, add to download list.", DebugLog.IndentType.None);
                            }

                            // Entries not in the earlier record keep whatever status the
                            // SUDFMessageDownloadResource constructor assigns.
                            downloadList.Add(currentResourceMessageItem);
                        }
                    }
                }
            }

            return downloadList;
        }

        private void ReportProgressChanged(string details, int progressPercentage)
        {
            // Raised on the calling thread, which is Run's thread for every call in this class.
            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage);
            RunProgressChanged?.Invoke(this, args);
        }

        public void Dispose()
        {
            // Cancels and disposes any downloaders still listed. It does not raise RunCompleted or
            // set _isCancelled.
            if (_currentDownloaderCache != null)
            {
                foreach (WebDownloader current in _currentDownloaderCache)
                {
                    current.CancelDownload();
                    current.Dispose();
                }
            }
        }
    }
}
