/*
 * Downloads one remote file to a local path, first through a BITS job and otherwise through
 * WebClient, and reports the outcome through events. DownloadFileAsync creates the BITS manager,
 * then DownloadFileStarterThread either creates and resumes a job polled every 500 ms by
 * jobTimer_Elapsed, or goes straight to DownloadByWebClient; a BITS job that errors, or stays
 * stalled past a tick threshold, is cancelled and the transfer restarts through WebClient. Every
 * normal end goes through RaiseCompletionEvent, which stops the timer, checks the file's
 * signature, deletes a cancelled or failed file and raises exactly one event. The static manager
 * and the static force-WebClient flag are shared by all instances, and CloseBITS releases the
 * manager.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices; // COMImports
using System.Threading;

using System.Timers;
using System.Net;
using IXVEVO.SUDFClient.Report;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    ///  This class handles downloading files via background transfer service (BITS),
    ///  falling back to WebClient when BITS is not available or does not progress.
    /// </summary>
    internal class WebDownloader : IDisposable
    {
        #region Events

        /// <summary>
        /// Raised from SetDownloadProgress with the bytes transferred and a whole-number percentage
        /// of the known total size.
        /// </summary>
        internal event EventHandler<DownloadProgress> OnDownloadProgress;
        /// <summary>
        /// Raised the first time a positive total size other than ulong.MaxValue is seen since the
        /// last start.
        /// </summary>
        internal event EventHandler OnDownloadSizeRetrieved;
        /// <summary>
        /// Raised from RaiseCompletionEvent when the status is Cancelled, after the local file has
        /// been deleted; the args are null.
        /// </summary>
        internal event EventHandler OnDownloadCancel;
        /// <summary>
        /// Raised from RaiseCompletionEvent for any non-success status, and also directly from
        /// DownloadByWebClient when starting the WebClient transfer throws.
        /// </summary>
        internal event EventHandler OnDownloadError;
        /// <summary>
        /// Raised for both Downloaded and SignatureError, so a handler cannot tell them apart from
        /// the event alone; DownloadFileSync returns the status that separates them.
        /// </summary>
        internal event EventHandler OnDownloadComplete;
        #endregion

        #region Private Members
        /// <summary>
        /// Passed to SetMinimumRetryDelay only when greater than zero; zero leaves the BITS
        /// default.
        /// </summary>
        private uint _retryDelay;
        /// <summary>
        /// Passed to SetNoProgressTimeout only when greater than zero; zero leaves the BITS
        /// default.
        /// </summary>
        private uint _noProgressTimeout;

        /// <summary>
        /// Written by the caller's thread, timer ticks and WebClient callbacks without a lock;
        /// YieldedDelay reads it every 10 ms to notice cancellation.
        /// </summary>
        private DownloadStatusType _downloadStatus;
        /// <summary>
        /// Guid.Empty means no job is attached; a non-empty id makes DownloadFileStarterThread
        /// reattach with GetJob instead of creating a new job.
        /// </summary>
        private Guid DownloadJobId = Guid.Empty;
        private string _remoteFileUrl;
        private string _localfilePath;
        /// <summary>
        /// Zero means the total size is not known yet; it is reset on each start and set once by
        /// SetDownloadProgress.
        /// </summary>
        private ulong _downloadSize;
        private DateTime _downloadStart;
        /// <summary>
        /// Holds "0" while running, "-2" after a cancellation, an HTTP status code or BITS error
        /// code as a string on failure, and an empty string just before a WebClient fallback.
        /// </summary>
        private string _errorCode = string.Empty;

        /// <summary>0 = BITS 1 = WebClient</summary>
        private short _transferType;  
        /// <summary>
        /// Created only on the WebClient path; CancelDownload calls CancelAsync on it and Dispose
        /// disposes it.
        /// </summary>
        private WebClient _webclient;

        //store the reference to an instance of the BackgroundCopyManager service
        //Since the caller could maintain a reference to this class in an event handler
        //we need to make sure that we release the BackgroundCopyManager service when we are done.
        private static IBackgroundCopyManagerSUDF _bcm = null;
        /// <summary>
        /// The BITS job COM object; each path that drops it calls Marshal.ReleaseComObject and sets
        /// it to null, which the timer reads as the job having ended.
        /// </summary>
        private IBackgroundCopyJob _downloadJob;

        /// <summary>
        /// Created only on the BITS path and polled every 500 ms; CancelDownload shortens it to 5
        /// ms so the next poll runs almost at once.
        /// </summary>
        private System.Timers.Timer _jobTimer;
        /// <summary>
        /// Counts timer ticks since the job started, including ticks skipped by the reentrancy
        /// guard; at 500 ms a tick, 360 ticks is about three minutes and 720 about six.
        /// </summary>
        private int _BITSCount = 0;
        /// <summary>
        /// Static, so once stall detection sets it, every later download in any instance goes
        /// straight to WebClient; the shown code only ever sets it to true.
        /// </summary>
        private static bool _forceWebClient = false;
        /// <summary>
        /// Shared by two limits in jobTimer_Elapsed: more than 60 failed GetState calls force the
        /// error state, and more than 300 timer exceptions fail the download.
        /// </summary>
        private int _errorCount = 0;
        /// <summary>
        /// Counts BITS polls so the job state is logged only on every 60th tick, about every 30
        /// seconds.
        /// </summary>
        private int _eventCount = 0;
        private object _objLock = new object();

        /// <summary>
        /// True from start until completion, a start failure or a cancellation seen by
        /// YieldedDelay; DownloadFileSync waits on it.
        /// </summary>
        private bool _isDownloading = false;
        /// <summary>
        /// Set only by DownloadFileSync from the scan mode; true halves the stall threshold from
        /// 720 to 360 ticks.
        /// </summary>
        private bool _isManual = false;

        /// <summary>
        /// Reentrancy guard for jobTimer_Elapsed, read and written under _objLock; setting it
        /// before stopping the timer makes any tick already queued return at once.
        /// </summary>
        private bool _timerSync = false;
        private bool TimerSync
        {
            get { lock (_objLock) { return _timerSync; } }
            set { lock (_objLock) { _timerSync = value; } }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Construct a WebDownloader object.
        /// </summary>
        /// <param name="remotePath">Remote path of the file to download.</param>
        /// <param name="localPath">The local path to store the downloaded file.</param>
        /// <param name="retryDelay">Download retry interval in seconds.</param>
        /// <param name="noProgressTimeout">Download time out wait in seconds.</param>
        internal WebDownloader(string remotePath, string localPath, uint retryDelay, uint noProgressTimeout)
        {
            // Only stores the settings; nothing is contacted until DownloadFileAsync or
            // DownloadFileSync is called.
            this._retryDelay = retryDelay;
            this._noProgressTimeout = noProgressTimeout;
            this._remoteFileUrl = remotePath;
            this._localfilePath = localPath;
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Cancel the current download.  Only works if called from a separate thread.
        /// </summary>
        internal void CancelDownload()
        {
            // Set first so any YieldedDelay loop on another thread, including the wait in
            // DownloadFileSync, exits within about 10 ms.
            this._downloadStatus = DownloadStatusType.Cancelled;
            _BITSCount = 0;

            if (_downloadJob != null)
            {
                try
                {
                    // A successful cancel leaves the job null, and the next timer tick maps a null
                    // job with Cancelled status to the cancelled state and raises completion.
                    _downloadJob.Cancel();
                    Marshal.ReleaseComObject(_downloadJob);
                    _downloadJob = null;
                }
                catch
                {
                    // If cancelling or releasing the job throws, completion is raised here
                    // instead; with status Cancelled it deletes the local file and raises
                    // OnDownloadCancel.
                    this.RaiseCompletionEvent();
                }
            }

            if (_webclient != null)
            {
                _errorCode = "-2";
                // CancelAsync ends the transfer through DownloadFileCompleted, where
                // OnFileDownloadComplete sees e.Cancelled and reports Cancelled.
                _webclient.CancelAsync();
            }

            if (_jobTimer != null)
            {
                // A 5 ms interval makes the next poll see the cancellation almost immediately
                // instead of up to 500 ms later.
                _jobTimer.Interval = 5;
            }
        }
        
        /// <summary>
        /// Starts the file download asynchronously using BITS if possible, or HTTP if BITS
        /// is not likely to work.
        /// </summary>
        internal void DownloadFileAsync()
        {
            InitializeAndStartDownloadAsync();
        }

        /// <summary>
        /// Starts a file download and waits until it has finished or was cancelled.
        /// </summary>
        /// <returns></returns>
        internal DownloadStatusType DownloadFileSync()
        {
            // Read before starting because the timer's stall threshold depends on it;
            // DownloadFileAsync alone leaves it unchanged.
            _isManual = SharedCommon.ScanMode == ScanModeEnum.Manual;
            DownloadFileAsync();
            // Polls every 100 ms until completion clears _isDownloading; YieldedDelay returns
            // false on cancellation, which ends the wait early.
            while (_isDownloading)
            {
                if (!YieldedDelay(100))
                    break;
            }
            // Can be Downloaded, SignatureError, Cancelled or Failed once a completion path has
            // run.
            return _downloadStatus;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// WebClient completion handler; it decides the final status and then hands off to
        /// RaiseCompletionEvent.
        /// </summary>
        private void OnFileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // A file that is missing or fails the signature check leaves the status at
                // Downloading, which RaiseCompletionEvent reports as Failed; isValidLocalFile has
                // already deleted a file that exists but fails verification.
                if (this.isValidLocalFile())
                {
                    this._downloadStatus = DownloadStatusType.Downloaded;
                }
            }
            else
            {
                System.Net.WebException ex = e.Error as System.Net.WebException;
                //This will snag the 401 and the 401.2 error codes
                if (ex != null)
                {
                    // An HTTP error keeps its numeric status, so a 404 response stores "404".
                    System.Net.HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response != null)
                    {
                        _errorCode = ((Int32)response.StatusCode).ToString();
                        response.Close();
                    }
                }
                this._downloadStatus = DownloadStatusType.Failed;
                // A cancelled transfer overrides the failure with Cancelled and code "-2", so the
                // cancel branch of RaiseCompletionEvent runs instead of the error branch.
                if (e.Cancelled)
                {
                    this._downloadStatus = DownloadStatusType.Cancelled;
                    _errorCode = "-2";
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]OnFileDownloadComplete: " + e.Error.Message);
                }
            }

            this.RaiseCompletionEvent();
        }

        /// <summary>
        /// Common end of a download on both transports: it releases the job, stops the timer, then
        /// raises one event based on the final status.
        /// </summary>
        private void RaiseCompletionEvent()
        {
            try
            {
                _BITSCount = 0;

                if (_downloadJob != null)
                {
                    Marshal.ReleaseComObject(_downloadJob);
                    _downloadJob = null;
                }

                DownloadJobId = Guid.Empty;

                if (_jobTimer != null)
                {
                    // Stops multiple threads calling the same scope of code for a particular object by placing a lock on the object independent of session state.
                    this.TimerSync = true;

                    _jobTimer.Stop();
                    _jobTimer.Dispose();
                }
                _jobTimer = null;
            }
            catch
            {
            }

            #region Time taken

            // Measured from _downloadStart, which DownloadByWebClient resets, so after a fallback
            // only the WebClient part is timed.
            Double msDiff = (DateTime.Now - _downloadStart).TotalMilliseconds;

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]Total time taken for " + _remoteFileUrl + " is: " + msDiff);
            }
            #endregion

            // Downloaded is checked again here because the BITS path sets it without checking the
            // signature; on the WebClient path this is a second check of the same file.
            if (this._downloadStatus == DownloadStatusType.Downloaded && !this.isValidLocalFile())
            {
                this._downloadStatus = DownloadStatusType.SignatureError;
            }

            switch (this._downloadStatus)
            {
                case DownloadStatusType.Cancelled:
                    // With status Cancelled, each YieldedDelay inside GetFileInfo and
                    // AttemptToDeleteFile returns false at once, so each wait loop stops after its
                    // first failed attempt instead of retrying.
                    this.AttemptToDeleteFile(GetFileInfo());
                    if (this.OnDownloadCancel != null)
                    {
                        this.OnDownloadCancel(this, null);
                    }
                    break;
                case DownloadStatusType.Downloaded:
                    if (this.OnDownloadComplete != null)
                    {
                        this.OnDownloadComplete(this, null);
                    }
                    break;
                case DownloadStatusType.SignatureError:
                    //Fire the event but don't delete the file.
                    if (this.OnDownloadComplete != null)
                    {
                        this.OnDownloadComplete(this, null);
                    }
                    break;
                default:
                    //Status is pending/downloading/active/paused/failed.
                    this.AttemptToDeleteFile(GetFileInfo());
                    // Covers every other status, such as Downloading left after a failed check,
                    // and normalizes it to Failed before the error event.
                    this._downloadStatus = DownloadStatusType.Failed;
                    if (this.OnDownloadError != null)
                    {
                        this.OnDownloadError(this, null);
                    }
                    break;
            }
            // Cleared last so DownloadFileSync returns only after the event handlers have run.
            _isDownloading = false;
        }

        private void OnFileDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Progress arriving after a cancellation or completion is ignored, and any exception
            // from reporting it is swallowed.
            if (this._downloadStatus == DownloadStatusType.Downloading)
            {
                try
                {
                    this.SetDownloadProgress((ulong)e.TotalBytesToReceive, (ulong)e.BytesReceived, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shared by both transports; size is the total and transferred the bytes so far, and
        /// updateProgress false records the size without raising progress.
        /// </summary>
        private void SetDownloadProgress(ulong size, ulong transferred, bool updateProgress)
        {
            try
            {
                if (size > 0)
                {
                    // An unknown total appears as ulong.MaxValue (WebClient's -1 cast to ulong),
                    // so it is skipped and the first real size is kept for the rest of the
                    // download.
                    if (_downloadSize == 0 && size != ulong.MaxValue)
                    {
                        _downloadSize = size;
                        if (OnDownloadSizeRetrieved != null)
                        {
                            this.OnDownloadSizeRetrieved(this, null);
                        }
                    }

                    if (updateProgress && transferred > 0)
                    {
                        int fileProgress = 0;

                        #region Progress

                        // Integer percentage of the stored size: 2,500 of 10,000 bytes gives
                        // 250,000 / 10,000 = 25.
                        fileProgress = (int)(((transferred * 100) / _downloadSize));

                        #endregion

                        if (OnDownloadProgress != null)
                        {
                            this.OnDownloadProgress(this, new DownloadProgress(transferred, fileProgress));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to the session error list with the prefix M_17 and are not rethrown,
                // so progress reporting never ends a download.
                IXVEVO.SUDFClient.Report.Session.Instance.Error.Add(string.Format("{0}{1}","M_17:",ex.Message));
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]Exception in SetDownloadProgress(size=" + size + ", trans=" + transferred + ", updateProgress=" + updateProgress + "): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the cached size if one is known, otherwise asks the server, which is the only
        /// source of hasSSLError; returns WebUtil.HasMoreDiskSpace for that size.
        /// </summary>
        private bool CheckDiskSpace(out ulong size, out bool hasSSLError)
        {
            size = 0;
            hasSSLError = false;
            if (_downloadSize != 0)
                size = _downloadSize;
            else
                size = WebUtil.GetFileSizeFromServer(this._remoteFileUrl, out hasSSLError, true);

            return WebUtil.HasMoreDiskSpace(size);
        }

        /// <summary>
        /// Creates the static BITS manager only once, so later instances reuse it until CloseBITS
        /// or a WebClient fallback releases it.
        /// </summary>
        private void InitializeAndStartDownloadAsync()
        {
            
            try
            {
                #region Instantiate the BITS COM Service
                //Only create the background file download job if the COM object....
                //a) is currently null (not a paused download that we are attempting to resume) and
                //b) is not Active or Transferring status
                //Note that the BackgroundCopyManagerSUDF is wrapped in a try/catch so as to view any unexpected errors that may occur.
                if (_bcm == null)
                {
                    _bcm = new BackgroundCopyManagerSUDF() as IBackgroundCopyManagerSUDF;
                }
                #endregion
            }
            catch (Exception ex)
            {
                _bcm = null;
                // Without a manager this instance can only use WebClient.
                _transferType = 1;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager instantiation exception: " + ex.Message);
                }
                IXVEVO.SUDFClient.Report.Session.Instance.Error.Add(string.Format("{0}{1}", "M_17:", ex.Message));
            }

            // Runs on the caller's thread; it returns once the BITS job has been resumed or the
            // WebClient transfer has been started.
            DownloadFileStarterThread();
        }

        /// <summary>
        /// Resets the per-download state, then tries BITS while _transferType is 0; every BITS step
        /// that fails sets _transferType to 1, which sends control to DownloadByWebClient at the
        /// end.
        /// </summary>
        private void DownloadFileStarterThread()
        {
            this._isDownloading = true;
            _errorCode = "0";
            this._downloadStatus = DownloadStatusType.Downloading;
            this._downloadSize = 0;

            // Read once here; when it is not empty, it overrides the proxy on the BITS job.
            string proxyServer = WebUtil.GetIEProxyForCurrentUser();
            if (_forceWebClient)
            {
                this._transferType = 1;
            }

            if (this._transferType == 0)
            {
                // Build a BITS job if no exist
                if (DownloadJobId == Guid.Empty)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]CreateJob");
                    }

                    _downloadStart = DateTime.Now;
                    try
                    {
                        #region Create the file transfer job
                        // First create the job to manage the download.  If BITS is not responding, download via HTTP
                        _bcm.CreateJob("Application Update",
                                            BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD,
                                            out DownloadJobId,
                                            out _downloadJob);

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]Finish CreateJob");
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        IXVEVO.SUDFClient.Report.Session.Instance.Error.Add(string.Format("{0}{1}", "M_17:", ex.Message));
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager CreateJob exception: " + ex.Message);
                        }
                    }

                    // A failed CreateJob leaves the job null, which selects WebClient for this
                    // download.
                    if (_downloadJob == null)
                    {
                        this._transferType = 1;
                    }
                    else
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(proxyServer))
                            {
                                _downloadJob.SetProxySettings(BG_JOB_PROXY_USAGE.BG_JOB_PROXY_USAGE_OVERRIDE, proxyServer, null);
                            }
                            // The job carries this single remote file to the local path; BITS
                            // writes the final file only after Complete is called on the job.
                            _downloadJob.AddFile(this._remoteFileUrl, this._localfilePath);

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Info]Finish AddFile");
                            }
                        }
                        catch(Exception ex)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager AddFile exception: " + ex.Message);
                            }
                            this._transferType = 1;
                        }
                    }
                }
                else
                {
                    if(DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]Exist job= "+ DownloadJobId);
                    }
                    try
                    {
                        // Reattaches to the job with the stored id; if that fails the download
                        // moves to WebClient.
                        _bcm.GetJob(ref DownloadJobId, out _downloadJob);
                    }
                    catch (Exception exi)
                    {
                        IXVEVO.SUDFClient.Report.Session.Instance.Error.Add(string.Format("{0}{1}", "M_17:", exi.Message));
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]BackgroundCopyManager GetJob exception: " + exi.Message);
                         }
                        this._transferType = 1;
                    }
                }
                //Resume download
                if (_downloadJob != null)
                {
                    try
                    {
                        // Foreground priority, plus any nonzero retry delay and no-progress
                        // timeout, are set before Resume because a new BITS job does not transfer
                        // until it is resumed.
                        _downloadJob.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);

                        if (_retryDelay > 0)
                        {
                            _downloadJob.SetMinimumRetryDelay(_retryDelay);
                        }

                        if (_noProgressTimeout > 0)
                        {
                            _downloadJob.SetNoProgressTimeout(_noProgressTimeout);
                        }

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]Resume job");
                        }
                        _downloadJob.Resume();
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]Exception resuming download job: " + ex.Message);
                        }
                        this._transferType = 1;
                    }

                    //We need to track both when the file has downloaded (BITS_JOB_STATUS_TRANSFERRED) or when it is complete
                    //Modify the timer to fire the OnTimerEvent event when the timer elapses
                    _jobTimer = new System.Timers.Timer(500);
                    _jobTimer.Elapsed += new ElapsedEventHandler(jobTimer_Elapsed);
                    _jobTimer.Start();
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]TransferType = " + this._transferType);
                }
            }
            // Reached when manager creation, CreateJob, AddFile, GetJob or Resume failed, or when
            // _forceWebClient is set.
            if (this._transferType == 1)
            {
                this.DownloadByWebClient();
            }
        }

        /// <summary>
        /// Restarts the whole transfer over HTTP; it also serves as the fallback target from the
        /// timer after a BITS error or stall.
        /// </summary>
        private void DownloadByWebClient()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Info]TransferType = " + this._transferType);
            }
            if (this._transferType == 1)
            {
                try
                {
                    this._downloadStatus = DownloadStatusType.Downloading;
                    _downloadStart = DateTime.Now;

                    // Releases the job and the shared static manager, so the next BITS download in
                    // any instance creates a new manager.
                    if (_downloadJob != null)
                    {
                        Marshal.ReleaseComObject(_downloadJob);
                        _downloadJob = null;
                    }

                    DownloadJobId = Guid.Empty;
                    if (_bcm != null)
                    {
                        Marshal.ReleaseComObject(_bcm);
                        _bcm = null;
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]Webclient Download URL = " + this._remoteFileUrl);
                    }
                    // A malformed URL throws here and is handled by the general catch, which
                    // raises OnDownloadError without going through RaiseCompletionEvent.
                    System.Uri downloadUri = new Uri(_remoteFileUrl);

                    _webclient = new WebClient();

                    string proxyServer = WebUtil.GetIEProxyForCurrentUser();
                    if (!string.IsNullOrEmpty(proxyServer))
                    {
                        // The true argument makes the proxy bypass local addresses.
                        _webclient.Proxy = new System.Net.WebProxy(proxyServer, true);
                    }

                    // Handlers are attached before starting so progress and completion for this
                    // transfer reach OnFileDownloadProgressChanged and OnFileDownloadComplete.
                    _webclient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnFileDownloadProgressChanged);
                    _webclient.DownloadFileCompleted += new AsyncCompletedEventHandler(OnFileDownloadComplete);
                    // Returns immediately; the rest of the transfer is handled by the two handlers
                    // attached above.
                    _webclient.DownloadFileAsync(downloadUri, this._localfilePath);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]Start Webclient Download");
                    }
                }
                catch (WebException wex)
                {
                    var response = (HttpWebResponse)wex.Response;
                    _errorCode = response.StatusCode.ToString();
                    response.Close();
                }
                catch (Exception ex)
                {
                    IXVEVO.SUDFClient.Report.Session.Instance.Error.Add(string.Format("{0}{1}", "M_17:", ex.Message));
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Exception]Exception initiating download: " + ex.Message);
                    }
                    // A start failure ends the download here: status Failed, the error event
                    // raised and the wait in DownloadFileSync released.
                    this._downloadStatus = DownloadStatusType.Failed;
                    if (this.OnDownloadError != null)
                    {
                        this.OnDownloadError(this, null);
                    }
                    _isDownloading = false;
                }
            }
        }

        /// <summary>
        /// Polls the BITS job every 500 ms on a thread-pool thread; it finishes, fails, falls back
        /// to WebClient or waits, depending on the job state.
        /// </summary>
        private void jobTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Counted before the guard, so ticks skipped while a previous tick is still running
            // still move the stall threshold closer.
            _BITSCount++;

            lock (_objLock)
            {
                if (_timerSync)
                    return;

                _timerSync = true;
            }

            try
            {
                if (_transferType == 0)
                {
                    // QUEUED is the default, so a GetState call that throws is treated as still
                    // waiting until the error limit is passed.
                    BG_JOB_STATE jobState = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                    _BG_JOB_PROGRESS downloadJobProgress = new _BG_JOB_PROGRESS();
                    try
                    {
                        if (_downloadJob != null)
                        {
                            _downloadJob.GetState(out jobState);
                        }
                        else
                        {
                            // A released job means CancelDownload or a completion has run; the
                            // status chooses between the cancelled and error branches.
                            jobState = _downloadStatus == DownloadStatusType.Cancelled ? BG_JOB_STATE.BG_JOB_STATE_CANCELLED : BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        }
                            
                    }
                    catch (Exception exc)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Exception]Exception in OnTimerCheck for GetState: " + exc.Message + exc.StackTrace);
                        }
                        _errorCount++;
                        // More than 60 failed GetState calls, about 30 seconds of ticks, are
                        // treated as a job error, which leads to the WebClient fallback.
                        if (_errorCount > 60)
                        {
                            jobState = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        }
                    }

                    bool fallBackToWebClient = false;
                    _eventCount++;
                    if (DebugLog.IsDebug && _eventCount % 60 == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("downloadState= " + jobState);
                    }
                    // Completion releases the job, so the switch below is skipped, and the
                    // fallback check does not run because the status is Cancelled, not Failed.
                    if (jobState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    {
                        _errorCode = "-2";
                            _downloadStatus  = DownloadStatusType.Cancelled;
                        this.RaiseCompletionEvent();
                    }
                    else if (_downloadJob != null)
                    {                        
                        switch (jobState)
                        {
                            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                                try
                                {
                                    // Reports the total as fully transferred, so listeners see 100
                                    // percent before Complete makes the file available at the
                                    // local path.
                                    _downloadJob.GetProgress(out downloadJobProgress);
                                    SetDownloadProgress(downloadJobProgress.BytesTotal, downloadJobProgress.BytesTotal, true);
                                    _downloadJob.Complete();
                                    this._downloadStatus = DownloadStatusType.Downloaded;
                                }
                                catch (Exception exj)
                                {
                                    this._downloadStatus = DownloadStatusType.Failed;
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Exception]Exception completing download job: " + exj.Message);
                                    }
                                }
                                finally
                                {
                                    // Runs on success and failure, so RaiseCompletionEvent checks
                                    // the signature of a completed file or reports the failure.
                                    this.RaiseCompletionEvent();
                                }
                                break;
                            case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                                {
                                    try
                                    {
                                        // The job is cancelled and its error code kept; the
                                        // fallback check below then restarts the transfer through
                                        // WebClient.
                                        _downloadJob.Cancel();
                                        this.GetErrorCode();
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("[Info] Download job error, error code=" + _errorCode);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    break;
                                }
                            case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                                {
                                    if (_downloadStatus != DownloadStatusType.Downloading)
                                    {
                                        break;
                                    }
                                    _downloadJob.GetProgress(out downloadJobProgress);
                                    this.SetDownloadProgress(downloadJobProgress.BytesTotal, downloadJobProgress.BytesTransferred, true);

                                    // Manual scans wait 360 ticks, about three minutes, and others
                                    // 720, about six; the count runs from the job start, not from
                                    // the last progress.
                                    int webClientThreshold = _isManual ? 360 : 720;
                                    // Example: in automatic mode at tick 720 with 80 bytes moved,
                                    // the job is cancelled, WebClient is forced for all later
                                    // downloads, and this download falls back now.
                                    if (_BITSCount >= webClientThreshold && downloadJobProgress.BytesTransferred <= 100)
                                    {
                                        _forceWebClient = true;
                                        this._downloadJob.Cancel();
                                        fallBackToWebClient = true;
                                        if(DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("[Info]Downloading without change for " + (_BITSCount/2));
                                        }
                                    }

                                    break;
                                }
                            case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                                {
                                    // GetProgress is not called in this state, so BytesTransferred
                                    // is always 0 here and only the tick count decides the
                                    // fallback.
                                    int webClientThreshold = _isManual ? 360 : 720;
                                    if (_BITSCount >= webClientThreshold && downloadJobProgress.BytesTransferred <= 100)
                                    {
                                        _forceWebClient = true;
                                        this._downloadJob.Cancel();
                                        fallBackToWebClient = true;
                                        if (DebugLog.IsDebug)
                                        {
                                            DebugLog.LogDebugMessage("[Info]Download job is canceled due to it is in BG_JOB_STATE_QUEUED status for a minute");
                                        }
                                    }
                                    break;
                                }
                        }
                    }
                    // Entered for any terminal state or a requested fallback; a TRANSFERRED or
                    // CANCELLED job has already been completed above.
                    if (jobState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || jobState == BG_JOB_STATE.BG_JOB_STATE_ERROR || jobState == BG_JOB_STATE.BG_JOB_STATE_CANCELLED || fallBackToWebClient)
                    {
                        // The BITS error details are read only in debug mode and only logged, so
                        // they never change the outcome.
                        if (_downloadJob != null && DebugLog.IsDebug)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Info]Download job finished, downloadState=" + jobState);
                            }
                            try
                            {
                                uint count = 0;
                                _downloadJob.GetErrorCount(out count);
                                if (count > 0)
                                {
                                    IBackgroundCopyError downloadError;
                                    _downloadJob.GetError(out downloadError);
                                    BG_ERROR_CONTEXT ctx;
                                    Int32 errorCode;
                                    downloadError.GetError(out ctx, out errorCode);
                                    if (DebugLog.IsDebug)
                                    {
                                        DebugLog.LogDebugMessage("[Info]Download job finished, BITSErrorCount=" + errorCode);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        // A BITS error, a failed completion or a stall fallback restarts the
                        // download through WebClient instead of ending it.
                        if (jobState == BG_JOB_STATE.BG_JOB_STATE_ERROR || _downloadStatus == DownloadStatusType.Failed || fallBackToWebClient)
                        {
                            if (_jobTimer != null)
                            {
                                
                                // Stops multiple threads calling the same scope of code for a particular object by placing a lock on the object independent of session state.
                                TimerSync = true;
                                
                                // This tick is itself a timer callback; stopping and dropping the
                                // timer here keeps later ticks from polling a job that
                                // DownloadByWebClient releases.
                                _jobTimer.Stop();
                                _jobTimer.Dispose();
                                _jobTimer = null;
                            }

                            // Cleared so an error code from the abandoned BITS job is not reported
                            // for the new WebClient transfer.
                            _errorCode = "";
                            this._transferType = 1;
                            this.DownloadByWebClient();

                        }
                    }
                }
            }
            catch (Exception exm)
            {
                // An exception in the polling logic is logged and tolerated; after more than 300
                // of them, about 150 seconds of ticks, the download is failed.
                IXVEVO.SUDFClient.Report.Session.Instance.Error.Add(string.Format("{0}{1}", "M_17:", exm.Message));
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]Exception in OnTimerCheck: " + exm.Message);
                }
                _errorCount++;
                if (_errorCount > 300)
                {
                    this._downloadStatus = DownloadStatusType.Failed;
                    this.RaiseCompletionEvent();
                }
            }
            finally
            {
                // Disables the lock
                TimerSync = false;
            }
        }

        /// <summary>
        /// Stores the job's BITS error code as a decimal string, unless the status is already
        /// Failed.
        /// </summary>
        private void GetErrorCode()
        {
            if (this._downloadStatus != DownloadStatusType.Failed)
            {
                IBackgroundCopyError copyError;
                _downloadJob.GetError(out copyError);
                BG_ERROR_CONTEXT ctx;
                Int32 errorCodeValue;
                copyError.GetError(out ctx, out errorCodeValue);
                _errorCode = errorCodeValue.ToString();
            }
        }


        /// <summary>
        /// Waits up to 300 slices of 100 ms, about 30 seconds, for the file to accept writes, then
        /// retries creating FileInfo for up to about as long; it returns null if every attempt
        /// fails.
        /// </summary>
        private FileInfo GetFileInfo()
        {
            #region Wait for file to become writeable
            int waitCount = 0;
            while (!isFileWriteable(this._localfilePath))
            {
                if (!YieldedDelay(100))
                    break;
                waitCount++;
                if (waitCount > 300)
                {
                    break;
                }
            }
            #endregion
            FileInfo fileInfo = null;
            waitCount = 0;
            do
            {
                try
                {
                    //get an instance of the fileinfo object to get the file length, date/time
                    fileInfo = new FileInfo(this._localfilePath);
                    break;
                }
                catch
                {
                }
                if (!YieldedDelay(100))
                    break;
                waitCount++;
            } while (waitCount <= 300);

            return fileInfo;
        }

        /// <summary>
        /// Checks to load the file to see if it is writeable.
        /// This function tells us if the file is done being downloaded
        /// so that we can move on to the next step of validation.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private bool isFileWriteable(string filePath)
        {
            try
            {
                // Append mode creates the file if it does not exist, so this also returns true for
                // a missing file in a writable folder.
                StreamWriter writer = new StreamWriter(filePath, true);
                writer.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Has a side effect: a file that exists but fails the signature check is deleted before
        /// false is returned.
        /// </summary>
        private bool isValidLocalFile()
        {
            //Gets a value indicating whether a file or directory exists.
            bool isValid = false;
            if (File.Exists(this._localfilePath))
            {
                //Validate the file against the code signing cert.
                if (FileHelper.VerifySignature(this._localfilePath))
                {
                    isValid = true;
                }
                else
                {
                    FileInfo fileInfo = GetFileInfo();
                    //Remove the file.
                    AttemptToDeleteFile(fileInfo);
                }
            }
            return isValid;
        }

        /// <summary>
        /// Clears attributes such as read-only before deleting, then waits until the file is gone;
        /// it makes up to 30 attempts 100 ms apart, about three seconds, and swallows every
        /// exception.
        /// </summary>
        private void AttemptToDeleteFile(FileInfo fileInfo)
        {
            int waitCount = 0;
            do
            {
                try
                {
                    fileInfo.Attributes = FileAttributes.Normal;
                    fileInfo.Delete();
                    
                    // Also stops as soon as a cancellation is seen by YieldedDelay.
                    while (File.Exists(this._localfilePath))
                    {
                        if (!YieldedDelay(100))
                            break;
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]File deleted: " + fileInfo.Name);
                    }
                    break;
                }
                catch
                {
                }
                if (!YieldedDelay(100))
                    break;
                waitCount++;
            } while (waitCount < 30);
        }

        /// <summary>
        /// Sleeps in 10 ms slices, for example 100 ms as 10 slices, and returns false with
        /// _isDownloading cleared as soon as the status is Cancelled; under 10 ms it returns true
        /// without sleeping.
        /// </summary>
        private bool YieldedDelay(int milliSecondsTimeout)
        {
            for (int y = 1; y <= (milliSecondsTimeout / 10); y++)
            {
                System.Threading.Thread.Sleep(10);
                if (this._downloadStatus == DownloadStatusType.Cancelled)
                {
                    this._isDownloading = false;
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Dispose
        ///<summary>
        ///Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        ///</summary>
        ///<filterpriority>2</filterpriority>
        public void Dispose()
        {
            // Only stops the timer and disposes the WebClient; the BITS job and the shared manager
            // are not released here.
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// The disposing flag is not read, so both Dispose paths do the same work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Start dispose");
            }
            if (_jobTimer != null)
            {
                
                // Stops multiple threads calling the same scope of code for a particular object by placing a lock on the object independent of session state.
                this.TimerSync = true;
                
                _jobTimer.Stop();
                _jobTimer.Dispose();
                _jobTimer = null;
            }

            if (_webclient != null)
            {
                _webclient.Dispose();
                _webclient = null;
            }
        }

        /// <summary>
        /// Releases the manager shared by all instances; the next download creates a new one in
        /// InitializeAndStartDownloadAsync.
        /// </summary>
        public static void CloseBITS()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Start CloseBITS");
            }
            if (_bcm != null)
            {
                try
                {
                    Marshal.ReleaseComObject(_bcm);
                }
                catch
                {
                }
                _bcm = null;
            }
        }
    }
}
