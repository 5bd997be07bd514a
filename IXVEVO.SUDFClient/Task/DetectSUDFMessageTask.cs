/*
 * Decides which messages from the downloaded metadata file apply here by running a MessageDetector
 * per message in parallel tasks. It reports the passing messages through RunCompleted. Run loads
 * the metadata, starts a timeout timer and hands off to one of two paths. The all-messages path
 * works in processor-sized batches; the GUID path starts one task per requested GUID. Both paths
 * collect passing messages into result lists under the static lock, stop the timer, store the
 * result count in the session and raise RunCompleted. Cancel, the timeout timer and setup errors
 * can also raise RunCompleted, each with its own cancelled or error state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Detector;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;

namespace IXVEVO.SUDFClient.Task
{
  internal class DetectSUDFMessageTask : ITask
  {
    /// <summary>
    /// Counts completions in Detector_DetectionCompleted, starting at 1; the batch path computes
    /// its own indices instead.
    /// </summary>
    private int _currentIndex = 1;
    private bool _isRunning;
    private bool _isCancelled;
    /// <summary>
    /// Static, so it is shared by every instance. It guards the result lists and the error path in
    /// Run.
    /// </summary>
    private static readonly object _objLock = new object();
    /// <summary>
    /// Guards CloseTimer only, so the timer thread, the finishing paths and Cancel stop and dispose
    /// the timer once between them.
    /// </summary>
    private readonly object _timerLock = new object();
    private System.Timers.Timer _timeOutTimer;
    /// <summary>
    /// Denominator for progress percentages: the filtered library size or the GUID count.
    /// </summary>
    private int _totalCount;
    /// <summary>
    /// Detector names whose processes the timeout handler kills.
    /// </summary>
    private List<string> _runningDetections;
    private List<IScanResult> _detectionResult;
    private Exception _error;
    private bool _hasDetectionException = false;

    public event EventHandler<ScanCompletedEventArgs> RunCompleted;

    public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

    /// <summary>
    /// Acts only while running and not yet cancelled. It raises RunCompleted itself with no error
    /// and no results, which is why the finishing paths skip RunCompleted once _isCancelled is set.
    /// </summary>
    public void Cancel()
    {
      if (this._isRunning && !this._isCancelled)
      {
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]Cancel SUDF message detect task.", DebugLog.IndentType.None);
        this._isCancelled = true;
        this.CloseTimer();
        ScanCompletedEventArgs e = new ScanCompletedEventArgs(null, this._isCancelled, null);
        if (this.RunCompleted == null)
          return;
        this.RunCompleted(this, e);
      }
    }

    public void Run(IParams scanParams)
    {
      if (DebugLog.IsDebug)
        DebugLog.LogDebugMessage("**********Detect SUDF message task starts to run.**********", DebugLog.IndentType.None);
      this._isRunning = true;
      // Fresh lists on each Run, so results from an earlier run are not carried over.
      this._detectionResult = new List<IScanResult>();
      this._runningDetections = new List<string>();
      CustomScanParams customScanParams = scanParams as CustomScanParams;
      this.ReportProgressChanged("Start detect SUDF messages.", 0);
      Exception error = null;
      try
      {
        if (customScanParams != null)
        {
          FileLoadResult fileLoadResult = FileLoadResult.Successful;
          GetMessagesResponse messagesResponse = FileHelper.LoadJsonFile<GetMessagesResponse>(System.IO.Path.Combine(SharedCommon.ProgramDataDeviceDirectory, "MessagesMeta.json"), out fileLoadResult);
          // M_8 and M_9 record a missing or unreadable metadata file. A null response then ends
          // the task with "Messages content is empty."
          if (fileLoadResult == FileLoadResult.NotExist)
            Session.Instance.Error.Add("M_8");
          if (fileLoadResult == FileLoadResult.LoadFailed)
            Session.Instance.Error.Add("M_9");
          if (messagesResponse != null)
          {
            this._timeOutTimer = new System.Timers.Timer();
            // The timeout is 300000 ms (5 minutes) in manual scan mode and 600000 ms (10 minutes)
            // otherwise. It covers the whole detection, not one detector.
            this._timeOutTimer.Interval = SharedCommon.ScanMode == ScanModeEnum.Manual ? 300000 : 600000;
            this._timeOutTimer.Elapsed += new ElapsedEventHandler(this._timeOutTimer_Elapsed);
            this._timeOutTimer.Start();
            if (DebugLog.IsDebug)
              DebugLog.LogDebugMessage("[Message]Set Detection timeout: " + this._timeOutTimer.Interval, DebugLog.IndentType.None);
            // Common resources are excluded, so they are neither detected nor counted in
            // _totalCount.
            List<SUDFMessage> messageLibrary = messagesResponse.Messages.FindAll(o => !SharedCommon.IsCommonResource(o));
            // A null GUIDList means detect everything. Any non-null list, even an empty one, goes
            // through the GUID path.
            if (customScanParams.GUIDList == null)
            {
              this._totalCount = messageLibrary.Count;
              this.DetectAllMessagesAsync(messageLibrary);
            }
            else
            {
              this._totalCount = customScanParams.GUIDList.Count;
              this.DetectMessageByGUID(messageLibrary, customScanParams.GUIDList);
            }
          }
          else
            error = new Exception("Messages content is empty.");
        }
        else
          error = new Exception("Detect SUDF messages param error.");
      }
      catch (Exception ex)
      {
        // Exceptions from setup or from the synchronous part of either path are recorded as M_17
        // with their message, and then end the task through the error path below.
        Session.Instance.Error.Add(string.Format("M_17:{0}", ex.Message));
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("Detection SUDF messages failed: " + ex.Message, DebugLog.IndentType.None);
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("Detection SUDF messages failed: " + ex.StackTrace, DebugLog.IndentType.None);
        error = new Exception("Detection SUDF messages failed.", ex);
      }
      // The success paths raise RunCompleted themselves, so returning here avoids a second
      // completion.
      if (error == null)
        return;
      this.CloseTimer();
      // The error completion is raised under the static lock, serialising it with the result
      // additions made by detector tasks.
      lock (DetectSUDFMessageTask._objLock)
      {
        this._error = error;
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]Error in detect SUDF message task is " + error.Message, DebugLog.IndentType.None);
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
        ScanCompletedEventArgs completedEventArgs = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
        if (this.RunCompleted != null)
          this.RunCompleted(this, completedEventArgs);
        this._isRunning = false;
      }
    }

    /// <summary>
    /// Runs on a timer thread when detection overruns. It marks the task stopped, records M_10,
    /// kills the listed detectors and raises RunCompleted with a timeout error and the results
    /// collected so far. Exceptions are swallowed so none escape the timer thread.
    /// </summary>
    private void _timeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      try
      {
        this._isRunning = false;
        Session.Instance.Error.Add("M_10");
        foreach (string runningDetection in this._runningDetections)
          ProcessHelper.KillProcess(System.IO.Path.Combine(SharedCommon.SUDFDirectory, runningDetection), false);
        this._error = new Exception("Detetion timeout.");
        ScanCompletedEventArgs completedEventArgs = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
        Session.Instance.MsgCount = this._detectionResult.Count.ToString();
        if (this.RunCompleted != null)
          this.RunCompleted(this, completedEventArgs);
        this.CloseTimer();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Once the timer is null, further calls do nothing, so every finishing path can call this
    /// unconditionally.
    /// </summary>
    private void CloseTimer()
    {
      lock (this._timerLock)
      {
        if (this._timeOutTimer == null)
          return;
        this._timeOutTimer.Stop();
        this._timeOutTimer.Dispose();
        this._timeOutTimer = null;
      }
    }

    private void DetectAllMessagesAsync(List<SUDFMessage> messageLibrary)
    {
      if (DebugLog.IsDebug)
        DebugLog.LogDebugMessage("[Message]Start detecting all messages.", DebugLog.IndentType.None);

      // Batch size is the processor count, or 10 when the count is reported as 0.
      int batchSize = SharedCommon.ProcessorCount == 0 ? 10 : SharedCommon.ProcessorCount;

      if (messageLibrary != null && messageLibrary.Count > 0)
      {
        this._currentIndex = 1;
        // Ceiling division. Example: 25 messages with batch size 8 gives (24 / 8) + 1 = 4 batches
        // of 8, 8, 8 and 1; 5 messages with size 8 gives 1 batch.
        int batchCount = batchSize > messageLibrary.Count ? 1 : ((messageLibrary.Count - 1) / batchSize) + 1;
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage(("[Message]" + messageLibrary.Count + " need detect."), DebugLog.IndentType.None);
        for (int index = 0; index < batchCount; ++index)
        {
          if (DebugLog.IsDebug)
            DebugLog.LogDebugMessage("[Message]" + index + "/" + batchCount, DebugLog.IndentType.None);
          List<System.Threading.Tasks.Task> taskList = new List<System.Threading.Tasks.Task>();
          List<string> runningDetections = new List<string>();
          List<SUDFMessageResult> detectResult = new List<SUDFMessageResult>();
          for (int j = 0; j < batchSize; ++j)
          {
            // Cancellation breaks only this inner loop, but every later batch breaks here at once
            // too, so no new detectors start. Results already gathered are still merged, and the
            // method ends without raising RunCompleted.
            if (this._isCancelled)
              break;
            // 1-based position in the whole library. Example: outer index 2, slot 3, size 8 gives
            // 2 × 8 + 3 + 1 = 20.
            int currentIndex = index * batchSize + j + 1;
            // Copied because the lambda would otherwise read the shared loop variable j after it
            // has moved on. currentIndex is declared inside the loop and needs no copy.
            int slot = j;
            if (DebugLog.IsDebug)
              DebugLog.LogDebugMessage("[Message]" + currentIndex + " is detecting.", DebugLog.IndentType.None);
            if (currentIndex <= messageLibrary.Count)
            {
              try
              {
                SUDFMessage message = messageLibrary[currentIndex - 1];
                string detectExePath = System.IO.Path.Combine(SharedCommon.SUDFDirectory, message.DetectExe);
                // Detectors that are missing or fail the signature or file checks get no task and
                // no result, but progress still advances for them.
                if (!File.Exists(detectExePath) || !FileHelper.VerifySignature(detectExePath) || !FileHelper.IsValidFile(detectExePath))
                {
                  if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(string.Format("[Message]Detector_DetectionCompleted: {0} of {1}", currentIndex, this._totalCount), DebugLog.IndentType.None);
                  // Example: message 13 of 25 reports 13 × 100 / 25 = 52; integer division
                  // truncates.
                  this.ReportProgressChanged(message.Title, currentIndex * 100 / this._totalCount);
                    continue;
                }

                runningDetections.Add(message.DetectExe);
                taskList.Add(System.Threading.Tasks.Task.Factory.StartNew(messageObj =>
                {
                  try
                  {
                    // Task starts within a batch are staggered by 50 ms per slot, so slot 7 waits
                    // 350 ms.
                    Thread.Sleep(TimeSpan.FromMilliseconds(50 * slot));
                    SUDFMessage messageToDetect = messageObj as SUDFMessage;
                    MessageDetector messageDetector = new MessageDetector();
                    DetedtionResult detectionResult = messageDetector.ValidateSUDFMessageAsync(messageToDetect);
                    if (detectionResult == DetedtionResult.Pass)
                    {
                      if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Message]Add detect result " + messageToDetect.Title, DebugLog.IndentType.None);
                      // detectResult is shared by all tasks of the batch, so additions go through
                      // the lock.
                      lock (DetectSUDFMessageTask._objLock)
                        detectResult.Add(new SUDFMessageResult(messageToDetect));
                    }
                    else if (detectionResult == DetedtionResult.Exception)
                      this._hasDetectionException = true;
                    if (DebugLog.IsDebug)
                      DebugLog.LogDebugMessage(string.Format("[Message]Detector_DetectionCompleted: {0} of {1}", currentIndex, this._totalCount), DebugLog.IndentType.None);
                    this.ReportProgressChanged(messageToDetect.Title, currentIndex * 100 / this._totalCount);
                  }
                  catch (Exception ex)
                  {
                    // Exceptions from one detector are only logged and do not affect the other
                    // tasks.
                    if (!DebugLog.IsDebug)
                      return;
                    DebugLog.LogDebugMessage("[Message]Exception when run detection task: " + ex.Message, DebugLog.IndentType.None);
                  }
                }, message, TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning));
              }
              catch (Exception ex)
              {
                if (DebugLog.IsDebug)
                  DebugLog.LogDebugMessage("[Message]Exception when add detection task: " + ex.Message, DebugLog.IndentType.None);
              }
            }
            else
              break;
          }
          try
          {
            if (taskList.Count > 0)
            {
              bool result = true;
              try
              {
                // Each batch waits at most 60000 ms; WaitAll returns false when that time runs
                // out.
                result = System.Threading.Tasks.Task.WaitAll(taskList.ToArray(), 60000);
              }
              catch (AggregateException ae)
              {
                // Every inner exception is marked handled, so a failing task never aborts the
                // batch loop.
                ae.Handle(x =>
                {
                  if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Message]Exception when run scan taskList task: " + ae.Message, DebugLog.IndentType.None);
                  if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Message]" + ae.StackTrace, DebugLog.IndentType.None);
                  return true;
                });
              }
              // A batch's results are merged only after its wait, one batch at a time.
              this._detectionResult.AddRange(detectResult);
              // On a batch timeout, that batch's detector processes are killed by path before the
              // next batch starts.
              if (!result)
              {
                foreach (string detectExe in runningDetections)
                {
                  if (!string.IsNullOrEmpty(detectExe))
                    ProcessHelper.KillProcess(System.IO.Path.Combine(SharedCommon.SUDFDirectory, detectExe), false);
                }
              }
            }
          }
          catch (Exception ex)
          {
            if (DebugLog.IsDebug)
              DebugLog.LogDebugMessage("[Message]Exception when run taskList task: " + ex.Message, DebugLog.IndentType.None);
          }
        }
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]All detection finished", DebugLog.IndentType.None);
        // Stops the timer before the final progress report and completion.
        this._isRunning = false;
        this.CloseTimer();
        this.ReportProgressChanged("End detect SUDF messages.", 100);
        if (this._hasDetectionException)
          Session.Instance.Error.Add("M_1");
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
        ScanCompletedEventArgs completedEventArgs = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
        Session.Instance.MsgCount = this._detectionResult.Count.ToString();
        // After cancellation the completion was already raised by Cancel.
        if (this.RunCompleted == null || this._isCancelled)
          return;
        this.RunCompleted(this, completedEventArgs);
      }
      else
      {
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]No messages need to be detected.", DebugLog.IndentType.None);
        // An empty library completes at once with an empty result list and no 100% report.
        this._isRunning = false;
        this.CloseTimer();
        this.RunCompleted?.Invoke(this, new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult));
      }
    }

    private void DetectMessageByGUID(List<SUDFMessage> messageLibrary, List<string> GUIDList)
    {
      if (DebugLog.IsDebug)
        DebugLog.LogDebugMessage("[Message]Start detecting these messages:", DebugLog.IndentType.None);
      if (GUIDList != null && GUIDList.Count > 0)
      {
        this._currentIndex = 1;
        List<System.Threading.Tasks.Task> taskList = new List<System.Threading.Tasks.Task>();
        foreach (string guid in GUIDList)
        {
          // Cancellation returns at once, without waiting for started tasks or raising
          // RunCompleted, which Cancel has already raised.
          if (this._isCancelled)
            return;
          MessageDetector detector = new MessageDetector();
          if (DebugLog.IsDebug)
            DebugLog.LogDebugMessage("[Message]Guid=" + guid, DebugLog.IndentType.None);
          // GUIDs match ignoring case. GUIDs not found in the filtered library get no task but
          // still count in _totalCount.
          SUDFMessage message = messageLibrary.Find(o => o.Guid.Equals(guid, StringComparison.InvariantCultureIgnoreCase));
          if (message == null)
            continue;
          // One task per found message, with no batching or stagger. The detector is created per
          // iteration, so each task has its own.
          taskList.Add(System.Threading.Tasks.Task.Run(() =>
          {
            DetedtionResult detectionResult = detector.ValidateSUDFMessageAsync(message);
            lock (DetectSUDFMessageTask._objLock)
              this._runningDetections.Remove(message.DetectExe);
            if (detectionResult == DetedtionResult.Pass)
            {
              if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[Message]Add detect result " + message.Title, DebugLog.IndentType.None);
              lock (DetectSUDFMessageTask._objLock)
                this._detectionResult.Add(new SUDFMessageResult(message));
            }
            else
            {
              if (detectionResult != DetedtionResult.Exception)
                return;
              this._hasDetectionException = true;
            }
          }));
        }
        // One 60-second wait covers every task. On timeout the method still finishes with whatever
        // results exist and kills no processes.
        System.Threading.Tasks.Task.WaitAll(taskList.ToArray(), 60000);
        this._isRunning = false;
        this.CloseTimer();
        // This path reports no per-message progress, only this final 100.
        this.ReportProgressChanged("End detect SUDF messages.", 100);
        if (this._hasDetectionException)
          Session.Instance.Error.Add("M_1");
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
        ScanCompletedEventArgs completedEventArgs = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
        Session.Instance.MsgCount = this._detectionResult.Count.ToString();
        if (this.RunCompleted == null || this._isCancelled)
          return;
        this.RunCompleted(this, completedEventArgs);
      }
      else
      {
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage("[Message]No message need to be detected.", DebugLog.IndentType.None);
        this._isRunning = false;
        this.CloseTimer();
        this.RunCompleted?.Invoke(this, new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult));
      }
    }

    /// <summary>
    /// Per-detection completion handler, ignored after cancellation or once the task has stopped.
    /// _currentIndex counts completions, so each call reports _currentIndex × 100 / _totalCount (3
    /// of 4 gives 75). The call whose count equals _totalCount finishes the task and raises
    /// RunCompleted.
    /// </summary>
    private void Detector_DetectionCompleted(object sender, MessageDetectionCompletedEventArgs e)
    {
      if (this._isCancelled || !this._isRunning)
        return;
      lock (DetectSUDFMessageTask._objLock)
      {
        this._runningDetections.Remove(e.Message.DetectExe);
        if (e.Result == DetedtionResult.Pass)
        {
          if (DebugLog.IsDebug)
            DebugLog.LogDebugMessage("[Message]Add detect result " + e.Message.Title, DebugLog.IndentType.None);
          this._detectionResult.Add(new SUDFMessageResult(e.Message));
        }
        else if (e.Result == DetedtionResult.Exception)
          this._hasDetectionException = true;
        if (DebugLog.IsDebug)
          DebugLog.LogDebugMessage(string.Format("[Message]Detector_DetectionCompleted: {0} of {1}", this._currentIndex, this._totalCount), DebugLog.IndentType.None);
        this.ReportProgressChanged(e.Message.Title, this._currentIndex * 100 / this._totalCount);
        if (this._currentIndex == this._totalCount)
        {
          this._isRunning = false;
          this.CloseTimer();
          this.ReportProgressChanged("End detect SUDF messages.", 100);
          if (this._hasDetectionException)
            Session.Instance.Error.Add("M_1");
          if (DebugLog.IsDebug)
            DebugLog.LogDebugMessage("[Message]Detect SUDF message task finished", DebugLog.IndentType.None);
          ScanCompletedEventArgs completedEventArgs = new ScanCompletedEventArgs(this._error, this._isCancelled, this._detectionResult);
          Session.Instance.MsgCount = this._detectionResult.Count.ToString();
          if (this.RunCompleted != null)
            this.RunCompleted(this, completedEventArgs);
        }
        ++this._currentIndex;
      }
    }

    /// <summary>
    /// Progress is sent with this task as sender and no user state; the engine rescales the
    /// percentage into its own range.
    /// </summary>
    private void ReportProgressChanged(string details, int progressPercentage)
    {
      ScanProgressChangedEventArgs e = new ScanProgressChangedEventArgs(details, progressPercentage, null);
      if (this.RunProgressChanged == null)
        return;
      this.RunProgressChanged(this, e);
    }
  }
}
