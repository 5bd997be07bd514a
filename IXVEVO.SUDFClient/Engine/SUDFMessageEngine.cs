/*
 * Runs a four-stage message scan on a background worker. The stages are downloading message data,
 * downloading resources, detecting which messages apply, and downloading cabinet files for the
 * detected messages. Each stage's completion handler starts the next stage, so control moves
 * through task events rather than a loop. Any stage that reports cancellation or StopRunning ends
 * the chain through ScanCompleted. Errors from the stages are kept in fields and folded into one
 * exception at the end. Stage progress is rescaled into one overall percentage through the shared
 * _pos and _weight fields, which each handler sets before starting its task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Task;

namespace IXVEVO.SUDFClient.Engine
{
  internal class SUDFMessageEngine : IEngine
  {
    /// <summary>
    /// Set once by Cancel. After that ReportProgressChanged drops every report, and the completed
    /// event carries this flag as its Cancelled value.
    /// </summary>
    private bool _isCancelled;
    /// <summary>
    /// Results delivered by the detection stage; they become the data of the final ScanCompleted.
    /// </summary>
    private List<IScanResult> _result = new List<IScanResult>();
    /// <summary>
    /// Errors of the first three stages. A failed stage does not stop the chain; these are only
    /// combined when the cab stage completes.
    /// </summary>
    private Exception _downloadError;
    private Exception _downloadResourceError;
    private Exception _detectionError;
    private ITask _downloadMessageTask;
    private ITask _detectMessageTask;
    private ITask _downloadResourcesTask;
    private ITask _downloadMessageCabTask;
    /// <summary>
    /// _pos and _weight map a stage's own 0–100 progress into the overall range as _pos + stage
    /// percentage × _weight.
    /// </summary>
    private double _weight = 0.05;
    private int _pos;
    private DateTime _startTime;

    public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

    public event EventHandler<ScanCompletedEventArgs> ScanCompleted;

    /// <summary>
    /// Every completion event gets its own handler, and every progress event goes to the shared
    /// rescaling handler.
    /// </summary>
    public SUDFMessageEngine()
    {
      this._downloadMessageTask = new DownloadSUDFMessageTask();
      this._detectMessageTask = new DetectSUDFMessageTask();
      this._downloadResourcesTask = new DownloadResourcesTask();
      this._downloadMessageCabTask = new DownloadSUDFMessageCabTask();
      this._downloadMessageTask.RunCompleted += this._downloadMessageTask_RunCompleted;
      this._detectMessageTask.RunCompleted += this._detectMessageTask_RunCompleted;
      this._downloadResourcesTask.RunCompleted += this._downloadResourcesTask_RunCompleted;
      this._downloadMessageCabTask.RunCompleted += this._downloadMessageCabTask_RunCompleted;
      this._downloadMessageTask.RunProgressChanged += this._task_RunProgressChanged;
      this._downloadResourcesTask.RunProgressChanged += this._task_RunProgressChanged;
      this._detectMessageTask.RunProgressChanged += this._task_RunProgressChanged;
      this._downloadMessageCabTask.RunProgressChanged += this._task_RunProgressChanged;
    }

    /// <summary>
    /// Repeated calls do nothing. A running detection task raises its own RunCompleted with
    /// Cancelled set, which reaches _detectMessageTask_RunCompleted and ends the scan through
    /// FireCompletedEvent.
    /// </summary>
    public void Cancel()
    {
      if (this._isCancelled)
        return;
      this._isCancelled = true;
      if (this._downloadMessageTask != null)
        this._downloadMessageTask.Cancel();
      if (this._downloadResourcesTask != null)
        this._downloadResourcesTask.Cancel();
      if (this._detectMessageTask != null)
        this._detectMessageTask.Cancel();
      if (this._downloadMessageCabTask == null)
        return;
      this._downloadMessageCabTask.Cancel();
    }

    public void StartAsync(IParams sudfParams)
    {
      WebUtil.ClearWebProxy();
      BackgroundWorker backgroundWorker = new BackgroundWorker();
      backgroundWorker.DoWork += this.Worker_DoWork;
      // Scan runs on a worker thread and StartAsync returns at once, so results arrive only
      // through the events.
      backgroundWorker.RunWorkerAsync(sudfParams);
    }

    private void Worker_DoWork(object sender, DoWorkEventArgs e)
    {
      try
      {
        // Only exceptions thrown while starting the first stage are caught here; later stages run
        // from task events outside this try.
        this.Scan(e.Argument as IParams);
      }
      catch (Exception ex)
      {
        this.FireCompletedEvent(ex, null);
      }
    }

    private void Scan(IParams sudfParams)
    {
      if (DebugLog.IsDebug)
        DebugLog.LogDebugMessage("", DebugLog.IndentType.None);
      if (DebugLog.IsDebug)
        DebugLog.LogDebugMessage("--------------------Scan for message is starting--------------------", DebugLog.IndentType.None);
      this._startTime = DateTime.Now;
      // Overall progress starts at 0, then jumps to 5 before the download stage, whose own
      // progress then fills 5–10.
      this.ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_ONE, 0, null);
      this._pos = 5;
      this._weight = 0.05;
      this.ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_TWO, 5, true);
      this._downloadMessageTask.Run(sudfParams);
    }

    private void _task_RunProgressChanged(object sender, ScanProgressChangedEventArgs e)
    {
      // Example: during the resource stage (_pos 10, weight 0.3) a task reporting 50% gives 10 +
      // 15 = 25. The cast truncates, so 7.5 becomes 7.
      int percentage = (int) (this._pos + e.ProgressPercentage * this._weight);
      this.ReportProgressChanged(e.ScanEventDetails, percentage, e.UserState);
    }

    private void _downloadMessageTask_RunCompleted(object sender, ScanCompletedEventArgs e)
    {
      this._downloadError = e.Error;
      // Only cancellation or StopRunning stops the chain; an error alone is recorded and the next
      // stage still runs.
      if (!e.Cancelled && !e.StopRunning)
      {
        this._pos = 10;
        // Resource stage fills 10–40.
        this._weight = 0.3;
        CustomScanParams parameter = new CustomScanParams();
        this._downloadResourcesTask.Run(parameter);
      }
      else
        this.FireCompletedEvent(this._downloadError, e.UserState);
    }

    private void _downloadResourcesTask_RunCompleted(object sender, ScanCompletedEventArgs e)
    {
      this._downloadResourceError = e.Error;
      if (!e.Cancelled && !e.StopRunning)
      {
        // The status flag sent with this milestone is true only when neither download stage
        // recorded an error.
        this.ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_THREE, 40, this._downloadError == null && this._downloadResourceError == null);
        this._pos = 40;
        this._weight = 0.4;
        CustomScanParams parameter = new CustomScanParams();
        this._detectMessageTask.Run(parameter);
      }
      else
        this.FireCompletedEvent(this._downloadResourceError, e.UserState);
    }

    private void _detectMessageTask_RunCompleted(object sender, ScanCompletedEventArgs e)
    {
      this._detectionError = e.Error;
      if (!e.Cancelled && !e.StopRunning)
      {
        this._pos = 80;
        // Detection filled 40–80; the cab stage fills 80–100.
        this._weight = 0.2;
        DownloadMessageCabParams parameter = new DownloadMessageCabParams();
        List<string> guidList = new List<string>();
        // Only SUDFMessageResult entries supply GUIDs. If UserState is not a result list, _result
        // keeps its previous value and the cab task gets an empty list.
        if (e.UserState is List<IScanResult> userState)
        {
          this._result = userState;
          foreach (IScanResult scanResult in userState)
          {
            if (scanResult is SUDFMessageResult)
              guidList.Add(scanResult.GUID);
          }
        }
        parameter.GUIDList = guidList;
        this._downloadMessageCabTask.Run((IParams) parameter);
      }
      else
        this.FireCompletedEvent(this._detectionError, e.UserState);
    }

    private void _downloadMessageCabTask_RunCompleted(object sender, ScanCompletedEventArgs e)
    {
      Exception finalError = null;
      string message = string.Empty;

      // Each failing stage appends its text, but only the latest failing stage becomes the inner
      // exception. Example: if download and detection both fail, the message is "Download tasks
      // failed. Detection tasks failed. " and the detection error sits inside.
      if (this._downloadError != null)
      {
        message = "Download tasks failed. ";
        finalError = new Exception(message, this._downloadError);
      }

      if (this._downloadResourceError != null)
      {
        message += "Download resources tasks failed. ";
        finalError = new Exception(message, this._downloadResourceError);
      }

      if (this._detectionError != null)
      {
        message += "Detection tasks failed. ";
        finalError = new Exception(message, this._detectionError);
      }

      if (e.Error != null)
      {
        message += "Download messaeg cab tasks failed. ";
        finalError = new Exception(message, e.Error);
      }

      // The last-step status is true only when no stage failed.
      this.ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FOUR, 100, finalError == null);
      Thread.Sleep(1000);
      this.ReportProgressChanged(LocalConstants.HPSA_SCRIPT_PHASE_FIVE, 100, true);
      this.FireCompletedEvent(finalError, this._result);
    }

    private void FireCompletedEvent(Exception finalError, object data)
    {
      Thread.Sleep(200);
      // Elapsed time since Scan started, in whole seconds, stored as text in the session.
      Session.Instance.ScanTime = ((int) (DateTime.Now - this._startTime).TotalSeconds).ToString();
      if (DebugLog.IsDebug)
        DebugLog.LogDebugMessage("--------------------Scan for message Finished--------------------", DebugLog.IndentType.None);
      // Cancelled comes from this engine's own flag, not from the stage's event.
      ScanCompletedEventArgs completedEventArgs = new ScanCompletedEventArgs(finalError, this._isCancelled, data);
      if (this.ScanCompleted == null)
        return;
      this.ScanCompleted(null, completedEventArgs);
    }

    private void ReportProgressChanged(string details, int percentage, object lastStepStatus)
    {
      // Progress is suppressed after cancellation, and each report pauses 200 ms before raising
      // the event with a null sender.
      if (this._isCancelled)
        return;
      Thread.Sleep(200);
      ScanProgressChangedEventArgs e = new ScanProgressChangedEventArgs(details, percentage, lastStepStatus);
      if (this.ScanProgressChanged == null)
        return;
      this.ScanProgressChanged(null, e);
    }
  }
}
