using System;
using System.Collections.Generic;
using System.Net;
using IXVEVO.SUDFClient.Common;
using IXVEVO.SUDFClient.Engine;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.Report;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using IXVEVO.SUDFClient.Task;

namespace IXVEVO.SUDFClient;

public class ScanManager
{
	private IEngine _engine;

	public event EventHandler<ScanCompletedEventArgs> RunCompleted;

	public event EventHandler<ScanProgressChangedEventArgs> ScanProgressChanged;

	public event EventHandler<ScanProgressChangedEventArgs> ScanAllProgressChanged;

	public ScanManager()
	{
		DebugLog.Init("SUDFClient");
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
	}

	public void ScanSUDFUpdateAsync(IParams sudfParams)
	{
		Cancel();
		SharedCommon.ScanType = ScanTypeEnum.Update;
		SUDFParams updateParams = sudfParams as SUDFParams;
		if (updateParams != null)
		{
			SharedCommon.Client = updateParams.Client;
			SetMode(updateParams.Auto);
		}
		SetSessionInfo(updateParams);
		_engine = new SUDFUpdateEngine();
		_engine.ScanCompleted += Engine_ScanCompleted;
		_engine.ScanProgressChanged += _engine_ScanProgressChanged;
		_engine.StartAsync(sudfParams);
	}

	public void ScanPrinterUpdateAsync(IParams sudfParams)
	{
		Cancel();
		SharedCommon.ScanType = ScanTypeEnum.Update;
		if (sudfParams is PrinterParams printerParams)
		{
			SharedCommon.Client = printerParams.Client;
			SetMode(printerParams.Auto);
		}
		_engine = new PrinterUpdateEngine();
		_engine.ScanCompleted += Engine_ScanCompleted;
		_engine.ScanProgressChanged += _engine_ScanProgressChanged;
		_engine.StartAsync(sudfParams);
	}

	public List<IScanResult> ScanPrinterUpdateLocally(IParams sudfParams)
	{
		SharedCommon.ScanType = ScanTypeEnum.Custom;
		return new DetectPrinterUpdateTask().StartDetect(sudfParams);
	}

	public void ScanSUDFCustomAsync(IParams singlefParams)
	{
		SharedCommon.ScanType = ScanTypeEnum.Custom;
		Cancel();
		_engine = new SUDFCustomEngine();
		_engine.ScanCompleted += Engine_ScanCompleted;
		_engine.ScanProgressChanged += _engine_ScanProgressChanged;
		_engine.StartAsync(singlefParams);
	}

	public List<IScanResult> ScanSUDFCustom(IParams singlefParams)
	{
		SharedCommon.ScanType = ScanTypeEnum.Custom;
		return new DetectSUDFUpdateTask().StartDetect(singlefParams);
	}

	public void ScanUpdateStatusAsync(IParams sudfParams)
	{
		Cancel();
		SharedCommon.ScanType = ScanTypeEnum.Update;
		CustomScanParams customScanParams = sudfParams as CustomScanParams;
		if (customScanParams != null)
		{
			SharedCommon.Client = customScanParams.Client;
			SetMode(customScanParams.Auto);
		}
		SetSessionInfo(customScanParams);
		_engine = new SUDFUpdateStatusEngine();
		_engine.ScanCompleted += Engine_ScanCompleted;
		_engine.ScanProgressChanged += _engine_ScanProgressChanged;
		_engine.StartAsync(customScanParams);
	}

	public void ScanPrinterUpdateStatusAsync(IParams sudfParams)
	{
		Cancel();
		SharedCommon.ScanType = ScanTypeEnum.Update;
		PrinterParams printerParams = sudfParams as PrinterParams;
		if (printerParams != null)
		{
			SharedCommon.Client = printerParams.Client;
			SetMode(printerParams.Auto);
		}
		_engine = new PrinterUpdateStatusEngine();
		_engine.ScanCompleted += Engine_ScanCompleted;
		_engine.ScanProgressChanged += _engine_ScanProgressChanged;
		_engine.StartAsync(printerParams);
	}

	public void Cancel()
	{
		if (_engine != null)
		{
			_engine.Cancel();
			_engine.ScanCompleted -= Engine_ScanCompleted;
			_engine.ScanProgressChanged -= _engine_ScanProgressChanged;
			_engine = null;
		}
	}

	private void SetSessionInfo(SUDFParams p)
	{
		Session.Instance.Init();
		Session.Instance.SessionID = p.SessionID;
		Session.Instance.Mode = "1";
		if (!string.IsNullOrEmpty(p.Auto))
		{
			if (string.Compare(p.Auto, "1") == 0)
			{
				Session.Instance.Mode = "0";
			}
			else if (string.Compare(p.Auto, "0") == 0)
			{
				Session.Instance.Mode = "1";
			}
			else
			{
				Session.Instance.Mode = p.Auto;
			}
		}
		Session.Instance.OptinString = p.Optin;
	}

	private void Engine_ScanCompleted(object sender, ScanCompletedEventArgs e)
	{
		Session.Instance.SendReport();
		if (this.RunCompleted != null)
		{
			this.RunCompleted(this, e);
		}
	}

	private void _engine_ScanProgressChanged(object sender, ScanProgressChangedEventArgs e)
	{
		if (e.ScanEventDetails.Contains("["))
		{
			string details = e.ScanEventDetails;
			if (e.UserState != null)
			{
				bool scanResult = (bool)e.UserState;
				if (details.Contains("[1]"))
				{
					SharedCommon.SetActiveCheckProgress("5");
				}
				else if (details.Contains("[2]"))
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 1 result: " + scanResult, DebugLog.IndentType.None);
					}
					SharedCommon.SetProgressResult(scanResult, 1);
					SharedCommon.SetActiveCheckProgress("10");
				}
				else if (details.Contains("[3]"))
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 2 result: " + scanResult, DebugLog.IndentType.None);
					}
					SharedCommon.SetProgressResult(scanResult, 2);
					SharedCommon.SetActiveCheckProgress("15");
				}
				else if (details.Contains("[4]"))
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 3 result: " + scanResult, DebugLog.IndentType.None);
					}
					SharedCommon.SetProgressResult(scanResult, 3);
					SharedCommon.SetActiveCheckProgress("20");
				}
				else if (details.Contains("[5]"))
				{
					if (DebugLog.IsDebug)
					{
						DebugLog.LogDebugMessage("[Info]ScanProgressChanged Step 4 result: " + scanResult, DebugLog.IndentType.None);
					}
					SharedCommon.SetProgressResult(scanResult, 4);
					SharedCommon.SetActiveCheckProgress("30");
				}
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("[Info]ScanProgressChanged Running step: " + details, DebugLog.IndentType.None);
				}
			}
			this.ScanProgressChanged?.Invoke(this, e);
		}
		this.ScanAllProgressChanged?.Invoke(this, e);
	}

	private void SetMode(string auto)
	{
		if (string.IsNullOrEmpty(auto))
		{
			SharedCommon.ScanMode = ScanModeEnum.Manual;
		}
		else if (string.Compare(auto, "1") == 0)
		{
			SharedCommon.ScanMode = ScanModeEnum.Auto;
		}
		else
		{
			SharedCommon.ScanMode = ScanModeEnum.Manual;
		}
	}
}
