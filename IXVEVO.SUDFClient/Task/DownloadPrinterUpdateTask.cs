using System;
using System.Linq;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;

namespace IXVEVO.SUDFClient.Task;

internal class DownloadPrinterUpdateTask : ITask
{
	private bool _isRunning;

	private bool _isCancelled;

	public event EventHandler<ScanCompletedEventArgs> RunCompleted;

	public event EventHandler<ScanProgressChangedEventArgs> RunProgressChanged;

    /// <summary>
    /// Cancels a running "Download Printer Update Task".
    /// </summary>
	public void Cancel()
	{
		if (_isRunning && !_isCancelled)
		{
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("[Info]Cancel printer update download task.");
			}
			_isCancelled = true;
			ScanCompletedEventArgs e = new ScanCompletedEventArgs(null, _isCancelled, null);
			this.RunCompleted?.Invoke(this, e); 
		}
	}

	public void Run(IParams scanParams)
	{
		if (DebugLog.IsDebug)
		{
			DebugLog.LogDebugMessage("**********Download printer update task starts to run.**********");
		}
		_isRunning = true;
		Exception exception = null;
		PrinterParams printerParams = scanParams as PrinterParams;
		string response = string.Empty;
		ReportProgressChanged(LocalConstants.START_DOWNLOAD_SUDF_UPDATE_FILES, 0);
		try
		{
			if (printerParams != null)
			{
				GetPrinterUpdatesParams getPrinterUpdatesParams = new GetPrinterUpdatesParams
				{
					UseCase = printerParams.Client,
					LC = printerParams.LC,
					CC = printerParams.CC,
					productNumber = printerParams.ProductNumber,
					PID = ((printerParams.PID != null) ? printerParams.PID : string.Empty),
					ModelName = ((printerParams.FriendlyName != null) ? printerParams.FriendlyName : string.Empty),
					OS = printerParams.OS,
					OSCode = (string.IsNullOrEmpty(printerParams.OS) ? new OSParamsCreator().Create().FirstOrDefault() : printerParams.OS),
					ignoreLocale = false
				};
				string key = getPrinterUpdatesParams.GetKey();
				int time = 0;
				string result = string.Empty;
				response = WebUtil.CallWebAPI(getPrinterUpdatesParams, "GetPrinterUpdates", key, ref time, ref result);
				foreach (string webError in WebUtil.ErrorList)
				{
					Session.Instance.Error.Add("U_8:" + webError);
				}
				Session.Instance.UpdTime = time.ToString();
				Session.Instance.UpdRes = result;
				GetPrinterUpdatesResponse getPrinterUpdatesResponse = SerializeUtil.Deserialize<GetPrinterUpdatesResponse>(response);
				ReportProgressChanged(LocalConstants.START_SAVE_SUDF_FILES, 50);
				if (string.IsNullOrEmpty(response))
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Exception]The web service returns null.");
					}
					exception = new Exception("The web service returns null.");
				}
				else if (getPrinterUpdatesResponse != null && getPrinterUpdatesResponse.FaultItemList != null && getPrinterUpdatesResponse.FaultItemList.Count > 0)
				{
					Session.Instance.UpdRes = "6";
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Exception]The web service returns error below:");
					}
					string errorMsg = string.Empty;
					foreach (FaultResponse faultItem in getPrinterUpdatesResponse.FaultItemList)
					{
						errorMsg += $"{faultItem.ReturnCode}({faultItem.FieldName})";
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage("[Exception]" + faultItem);
						}
					}
					Session.Instance.Error.Add("U_7:" + errorMsg);
					exception = new Exception("The web service returns error: " + errorMsg);
				}
				else if (getPrinterUpdatesResponse == null)
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Exception]The web service returns an invalid response.");
					}
					exception = new Exception("The web service returns an invalid response.");
				}
				else
				{
					if (getPrinterUpdatesResponse.PrinterUpdates != null)
					{
						Session.Instance.UpdRec = getPrinterUpdatesResponse.PrinterUpdates.Count.ToString();
					}
					string fileName = getPrinterUpdatesParams.productNumber + "UpdatesMeta.json";
					if (!_isCancelled && !FileHelper.SaveFile(response, SharedCommon.ProgramFilesDeviceDirectory, fileName))
					{
						Session.Instance.Error.Add(LocalConstants.ERROR_CODE_SAVE_UPDATE_META);
					}
				}
			}
		}
		catch (Exception ex)
		{
			if (DebugLog.IsDebug)
			{
				DebugLog.LogDebugMessage("Download printer update failed: " + ex.Message);
			}
			Session.Instance.Error.Add("U_8:" + ex.Message);
			exception = new Exception("Download printer update failed.", ex);
		}
		if (DebugLog.IsDebug)
		{
			DebugLog.LogDebugMessage("[Info]Error in download printer update task is " + ((exception == null) ? "none" : exception.Message));
		}
		if (DebugLog.IsDebug)
		{
			DebugLog.LogDebugMessage("[Info]Download printer update task finished.");
		}
		_isRunning = false;
		ReportProgressChanged(LocalConstants.END_DOWNLOAD_SUDF_UPDATE_FILES, 100);
		if (!_isCancelled)
		{
			ScanCompletedEventArgs e = new ScanCompletedEventArgs(exception, _isCancelled, response);
			this.RunCompleted?.Invoke(this, e);
		}
	}

	/// <summary>
	/// Reports that the printer update download is in progress.
	/// </summary>
	private void ReportProgressChanged(string details, int progressPercentage)
	{
		ScanProgressChangedEventArgs e = new ScanProgressChangedEventArgs(details, progressPercentage, null);
		if (this.RunProgressChanged != null)
		{
			this.RunProgressChanged(this, e);
		}
	}
}
