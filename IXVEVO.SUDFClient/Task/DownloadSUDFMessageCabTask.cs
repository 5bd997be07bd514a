/*
 * Downloads the message cab archives a scan needs and unpacks them into the solution folder, one
 * archive at a time. Run reads the stored resource list from DownloadedResource.json and asks
 * GetDownloadList for the pending entries, with common resources put first. Each cab is fetched
 * into a per-run temp folder on a worker task that Run blocks on, and the statuses are written
 * back to the same JSON file at the end. Cancel can run on another thread while Run waits; both
 * touch the downloader cache under a shared lock, and Run normally skips its own RunCompleted once
 * Cancel has raised one.
 */
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace IXVEVO.SUDFClient.Task
{
    /// <summary>
    /// Keeps the downloaders still in flight in a cache so Cancel and Dispose can stop them. The
    /// lock is static, so all instances share it, and it guards each add and remove on the cache
    /// plus the loop in Cancel. _isCancelled is set only by Cancel and is never cleared.
    /// </summary>
    internal class DownloadSUDFMessageCabTask : ITask, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// The lock object.
        /// </summary>
        private static object _objLock = new object();

        /// <summary>
        /// Is user cancel the task.
        /// </summary>
        private bool _isCancelled;

        /// <summary>
        /// The downloader cache.
        /// </summary>
        private List<WebDownloader> _currentDownloaderCache;

        /// <summary>
        /// Is task running.
        /// </summary>
        private bool _isRunning;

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
            // Acts only between Run setting and clearing _isRunning, and a second call returns
            // early, so this path cancels downloaders and raises RunCompleted at most once.
            if (this._isRunning)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Message]Cancel SUDF message cab download task.", DebugLog.IndentType.None);
                }

                if (this._isCancelled)
                {
                    return;
                }

                this._isCancelled = true;

                // Cancel all download tasks.
                if (this._currentDownloaderCache != null)
                {
                    // Each cached downloader is stopped and disposed while holding the lock, so
                    // Run cannot add or remove one in the middle of this loop.
                    lock (_objLock)
                    {
                        foreach (var downloader in this._currentDownloaderCache)
                        {
                            downloader.CancelDownload();
                            downloader.Dispose();
                        }
                    }
                }

                // Reports completion with no error and the cancelled flag set; Run later sees
                // _isCancelled and normally skips its own RunCompleted.
                ScanCompletedEventArgs args = new ScanCompletedEventArgs(null, this._isCancelled, null);
                this.RunCompleted?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Runs download SUDF message task.
        /// </summary>
        /// <param name="scanParams">The scan parameters.</param>
        public void Run(IParams scanParams)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("**********Download SUDF message cab task starts to run.**********", DebugLog.IndentType.None);
            }

            // A fresh cache for each run. Before the first Run it is null, which both Cancel and
            // Dispose check for.
            this._currentDownloaderCache = new List<WebDownloader>();

            this._isRunning = true;
            Exception runException = null;

            this.ReportProgressChanged("Start download SUDF message cab files.", 0);
            // Any other params type, or null, skips all work: the run still reports 0 and 100
            // percent and completes with no error.
            var scanParamObj = scanParams as DownloadMessageCabParams;

            try
            {
                if (scanParamObj != null)
                {
                    List<string> messageGUIDList = scanParamObj.GUIDList;
                    FileLoadResult fileLoadResult = FileLoadResult.Successful;

                    // The full resource list with a status for each item is read from this file,
                    // and the same list with updated statuses is saved back to it after the loop.
                    string localMessagePath = Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json");

                    List<SUDFMessageDownloadResource> previousMessageData = FileHelper.LoadJsonFile<List<SUDFMessageDownloadResource>>(localMessagePath, ref fileLoadResult);

                    // Get the message which need to be downloaded.
                    List<SUDFMessageDownloadResource> downloadList = this.GetDownloadList(messageGUIDList, previousMessageData);

                    // Loop to download each message cab file.
                    int totalCount = downloadList.Count;
                    // Starts at 1 because progress is reported after each item, so with 4 items
                    // the reports are 25, 50, 75 and 100. With an empty list the loop never runs,
                    // so the division never sees a zero total.
                    int downloadedCount = 1;
                    // Each run gets its own GUID-named folder under the SUDF directory, deleted
                    // after the loop; cabs are unpacked into a different folder, so only the
                    // archives go away.
                    string baseDownLoadFullPath = Path.Combine(SharedCommon.SUDFDirectory, Guid.NewGuid().ToString());

                    if (!Directory.Exists(baseDownLoadFullPath))
                    {
                        Directory.CreateDirectory(baseDownLoadFullPath);
                    }

                    foreach (var downloadItem in downloadList)
                    {
                        // Cancel is checked only between items; a cancel during a download stops
                        // that file through its downloader, and the loop ends here on the next
                        // pass.
                        if (this._isCancelled)
                        {
                            break;
                        }

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Start download message cab: " + downloadItem.Title, DebugLog.IndentType.None);
                        }

                        string relativeURL = string.Format("messages/{0}/Message.cab", downloadItem.Guid);
                        if (relativeURL.StartsWith("/"))
                        {
                            relativeURL = relativeURL.Substring(1);
                        }

                        // The message GUID forms the path messages/{guid}/Message.cab, which is
                        // joined by plain string concatenation onto the server URL as Uri formats
                        // it.
                        string messageFileURL = new Uri(SharedCommon.ResourcesServerURL) + relativeURL;

                        string localFilePath = Path.Combine(baseDownLoadFullPath, downloadItem.Guid + ".cab");
                        // Whatever path GetDownloadFileName returns is the one the download writes
                        // and Uncompress reads.
                        localFilePath = FileHelper.GetDownloadFileName(localFilePath);

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Start download URL: " + messageFileURL, DebugLog.IndentType.None);
                        }

                        // Added to the cache under the lock before its task starts, so a Cancel
                        // from another thread can reach this download too.
                        WebDownloader downloader = new WebDownloader(messageFileURL, localFilePath, 10, 600);
                        lock (_objLock)
                            this._currentDownloaderCache.Add(downloader);

                        // The download runs on a long-running task that receives the downloader as
                        // its state, while this thread blocks on it below, so items are still
                        // handled one after another. The lambda sets the item status and
                        // runException, which Run reads once the wait ends.
                        System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Factory.StartNew(
                            downloaderObj =>
                            {
                                WebDownloader downloaderDel = downloaderObj as WebDownloader;
                                bool uncompressSuccess = false;

                                DownloadStatusType downloadStatus = downloaderDel.DownloadFileSync();

                                if (downloaderDel != null)
                                {
                                    downloaderDel.Dispose();
                                    downloaderDel = null;
                                }

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]End download: " + downloadStatus, DebugLog.IndentType.None);
                                }

                                FileLoadResult fileLoadResultDel = FileLoadResult.Successful;
                                // Only a Downloaded status leads to unpacking, and only a
                                // successful unpack marks the item Downloaded; any other outcome
                                // leaves its status as it was.
                                if (downloadStatus == DownloadStatusType.Downloaded)
                                {
                                    uncompressSuccess = FileHelper.Uncompress(localFilePath, SharedCommon.HPSASolutionFolder, out fileLoadResultDel);

                                    if (uncompressSuccess)
                                    {
                                        downloadItem.MessageFileStatus = MessageFileStatusType.Downloaded;
                                    }
                                }
                                else if (downloadStatus == DownloadStatusType.SignatureError)
                                {
                                    // A signature failure from the downloader is mapped onto the
                                    // file result so that the M_13 check below records it.
                                    fileLoadResultDel = FileLoadResult.WrongSignature;
                                }

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]Download and uncompress result: " + uncompressSuccess.ToString(), DebugLog.IndentType.None);
                                }

                                // Any failure sets runException, so the whole run reports an error
                                // even when later items succeed. The three codes are checked
                                // independently of one another.
                                if (!uncompressSuccess)
                                {
                                    // Download/Uncompress message failed!
                                    if (downloadStatus < DownloadStatusType.RequestTimedOut)
                                    {
                                        // Network connection error
                                        Session.Instance.Error.Add("M_11");
                                    }

                                    if (fileLoadResultDel == FileLoadResult.WrongSignature)
                                    {
                                        // CAB signature error
                                        Session.Instance.Error.Add("M_13");
                                    }

                                    if (fileLoadResultDel == FileLoadResult.ExtractFailed)
                                    {
                                        // SUDF extraction error
                                        Session.Instance.Error.Add("M_12");
                                    }

                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Error]Download and uncompress error： " + downloadItem.Title, DebugLog.IndentType.None);
                                    }

                                    runException = new Exception("[Message]Download and uncompress error");
                                }
                            },
                            downloader,
                            TaskCreationOptions.LongRunning);

                        // Waits up to 60 seconds. On timeout the download is cancelled and the
                        // task gets another 60 seconds, so one item can hold up the loop for up to
                        // two minutes.
                        try
                        {
                            //// By default, wait for one minute, then stop the download and wait for its task to end.
                            bool isCompleted = task.Wait(60000);
                            if (!isCompleted)
                            {
                                downloader.CancelDownload();
                                isCompleted = task.Wait(60000);
                            }

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Message]Download and decompress cab timeout= " + !isCompleted, DebugLog.IndentType.None);
                            }

                            // The downloader is disposed here only when its task ended; if both
                            // waits timed out, the still-running task disposes it itself after
                            // DownloadFileSync returns.
                            if (isCompleted)
                            {
                                // dispose the downloader
                                downloader.CancelDownload();
                                downloader.Dispose();
                            }
                        }
                        catch (AggregateException ae)
                        {
                            // An exception thrown inside the task reaches Wait wrapped in an
                            // AggregateException. Handle returns true for each one, so they are
                            // logged and swallowed, and the loop moves on without setting
                            // runException.
                            ae.Handle(
                                x =>
                                {
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]Exception when run download message cab task: " + ae.Message, DebugLog.IndentType.None);
                                    }

                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Message]" + ae.StackTrace, DebugLog.IndentType.None);
                                    }

                                    return true;
                                });
                        }

                        // Removed whether or not the wait completed, so a later Cancel no longer
                        // reaches this downloader.
                        lock (_objLock)
                            this._currentDownloaderCache.Remove(downloader);

                        this.ReportProgressChanged("Download message cab " + downloadItem.Title, downloadedCount * 100 / totalCount);
                        downloadedCount++;

                        //// If first download failed
                        if (SharedCommon.IsCommonResource(downloadItem))
                        {
                            // Common items are sorted to the front. If one of them still has the
                            // Return status after its attempt, all remaining items are skipped.
                            if (downloadItem.MessageFileStatus == MessageFileStatusType.Return)
                            {
                                break;
                            }
                        }
                    }

                    // Remove the temp dir
                    try
                    {
                        // Deletes the per-run folder recursively; any failure is ignored so it
                        // cannot turn a finished run into an error.
                        Directory.Delete(baseDownLoadFullPath, true);
                    }
                    catch
                    {
                    }

                    // Mark the downloaded messages in the previous message data.
                    foreach (var previousMsg in previousMessageData)
                    {
                        // Matches on Guid and copies the Downloaded status into the list that gets
                        // saved. The download list holds the same objects taken from that list, so
                        // failed items keep their old status.
                        foreach (var downloadItem in downloadList)
                        {
                            if (downloadItem.Guid == previousMsg.Guid && downloadItem.MessageFileStatus == MessageFileStatusType.Downloaded)
                            {
                                previousMsg.MessageFileStatus = MessageFileStatusType.Downloaded;
                            }
                        }
                    }

                    // Save the message download result.
                    FileHelper.SaveFile(SerializeUtil.Serialize(previousMessageData), SharedCommon.ProgramDataDeviceDirectory, "DownloadedResource.json");
                }
            }
            catch (Exception ex)
            {
                // Any exception outside a download task, for example from creating the temp
                // folder, ends the work here and is recorded as M_17 with its message.
                Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]Download SUDF messages cab failed: " + ex.ToString(), DebugLog.IndentType.None);
                }

                runException = new Exception("Download SUDF messages cab failed.", ex);
            }

            // Progress reaches 100 and _isRunning is cleared before completion is raised, so a
            // Cancel from a RunCompleted handler does nothing.
            this.ReportProgressChanged("End download SUDF message cab files.", 100);
            this._isRunning = false;

            if (!this._isCancelled)
            {
                ScanCompletedEventArgs args = new ScanCompletedEventArgs(runException, this._isCancelled, null);
                this.RunCompleted?.Invoke(this, args);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the download list.
        /// </summary>
        /// <param name="messageGUIDs">The message guids.</param>
        /// <param name="previousMessageData">The previous message data.</param>
        /// <returns>The downlaod list.</returns>
        private List<SUDFMessageDownloadResource> GetDownloadList(List<string> messageGUIDs, List<SUDFMessageDownloadResource> previousMessageData)
        {
            // An entry qualifies when its GUID was requested, it is a common resource, or forced
            // download is on, and its status is Required or Return. Entries in any other status
            // are never added, even when forced, and requested GUIDs with no stored entry are
            // ignored.
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Get download list", DebugLog.IndentType.None);
            }

            // Get the download message list.
            List<SUDFMessageDownloadResource> downloadList = new List<SUDFMessageDownloadResource>();

            foreach (var prevSUDFMessageDownloadResource in previousMessageData)
            {
                // 1. [R102] MessagesMeta.json contains with required GUID.
                // 2. Message is common resource.
                // 3. Force to download message cab.
                if (messageGUIDs.Contains(prevSUDFMessageDownloadResource.Guid) ||
                    SharedCommon.IsCommonResource(prevSUDFMessageDownloadResource) ||
                    SharedCommon.ForceDownloadMessageCab)
                {
                    // Messages are required.
                    if (prevSUDFMessageDownloadResource.MessageFileStatus == MessageFileStatusType.Required ||
                        prevSUDFMessageDownloadResource.MessageFileStatus == MessageFileStatusType.Return)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Message]Add to download list: " + prevSUDFMessageDownloadResource.Guid + " " + prevSUDFMessageDownloadResource.Title, DebugLog.IndentType.None);
                        }

                        downloadList.Add(prevSUDFMessageDownloadResource);
                    }
                }
            }

            // Sort common message cab to the begining of download list. Make sure it's downloaded firstly.
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Sort messages list. Move common message cab to the front.", DebugLog.IndentType.None);
            }

            // The comparer returns -1 when only x is common, 1 when only y is, and 0 otherwise, so
            // common items come first; List.Sort is not stable, so the order inside each group may
            // change.
            downloadList.Sort((x, y) =>
            {
                bool xIsCommon = SharedCommon.IsCommonResource(x);
                bool yIsCommon = SharedCommon.IsCommonResource(y);
                if (xIsCommon && !yIsCommon)
                {
                    return -1;
                }
                else if ((xIsCommon && yIsCommon) || (!xIsCommon && !yIsCommon))
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            });

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Message]Download list count is " + downloadList.Count, DebugLog.IndentType.None);
            }

            return downloadList;
        }

        /// <summary>
        /// Reports the progress changed.
        /// </summary>
        /// <param name="details">The details.</param>
        /// <param name="progressPercentage">The progress percentage.</param>
        private void ReportProgressChanged(string details, int progressPercentage)
        {
            // Handlers run synchronously on the thread that called Run, and the third argument
            // here is always null.
            ScanProgressChangedEventArgs args = new ScanProgressChangedEventArgs(details, progressPercentage, null);
            this.RunProgressChanged?.Invoke(this, args);
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Cancels and disposes the cached downloaders.
        /// </summary>
        public void Dispose()
        {
            //// Dispose the download task
            if (this._currentDownloaderCache != null)
            {
                // Unlike Cancel, this takes no lock, sets no flag and raises no RunCompleted; it
                // only stops and disposes the downloaders still cached.
                foreach (var downloader in this._currentDownloaderCache)
                {
                    downloader.CancelDownload();
                    downloader.Dispose();
                }
            }
        }
        #endregion
    }
}
