/*
 * Collects figures about one scan run in a single shared instance and sends them, when the user
 * has opted in, as a query string to a reporting page. Code reaches the instance through Instance,
 * which creates it on first use. Init replaces it with an empty one, and UpdateReportProperties
 * sets only the update count, and only if an instance exists. SendReport checks consent with
 * IsOptin, builds the query and then, in a background task, runs a separate report program. If
 * that program fails its signature check, it sends a direct HTTP request through OnlineReport
 * instead.
 */
namespace IXVEVO.SUDFClient.Report
{
    using IXVEVO.SUDFClient.Common;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;

    /// <summary>
    /// To record the current session to log
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Stays null until Instance or Init first assigns it.
        /// </summary>
        private static Session _session;

        /// <summary>
        /// Errors recorded during the run; duplicates are kept here and removed only when the
        /// report is built.
        /// </summary>
        private List<string> _error;

        private Session()
        {
            _error = new List<string>();
        }

        public void Init()
        {
            // Swaps in a fresh object and drops every value and error recorded on the old one;
            // code still holding the old reference keeps writing to it.
            _session = new Session();
        }

        public static void UpdateReportProperties(string UpdCount)
        {
            // Does nothing if no instance exists yet, so a count set before Instance or Init is
            // ever called is lost.
            if (_session != null)
            {
                _session.UpdCount = UpdCount;
            }
        }

        internal static Session Instance
        {
            get
            {
                if (_session == null)
                {
                    _session = new Session();
                }
                return _session;
            }
        }

        internal string SessionID { get; set; }

        internal string SUDF
        {
            get
            {
                // Read fresh on each access from the executing assembly's version; OS and SysId
                // below are likewise read through rather than stored.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        internal string Mode { get; set; }

        internal string OS
        {
            get
            {
                return OSInformation.ReportOSVersion();
            }
        }

        internal string SysId
        {
            get
            {
                return SharedCommon.SysId;
            }
        }

        /// <summary>
        /// These report values are plain strings that SendReport appends to the query as they are.
        /// </summary>
        internal string UpdRes { get; set; }

        internal string MsgRes { get; set; }

        internal string UpdTime { get; set; }

        internal string MsgTime { get; set; }

        internal string UpdRec { get; set; }

        internal string MsgRec { get; set; }

        internal string UpdCount { get; set; }

        internal string MsgCount { get; set; }

        internal string ScanTime { get; set; }

        internal List<string> Error
        {
            get { return _error; }
        }

        internal string OptinString { get; set; }

        /// <summary>
        /// Send the log file to server
        /// </summary>
        internal void SendReport()
        {
            // Nothing is sent unless IsOptin returns true; otherwise the method only logs.
            if (IsOptin())
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Start send IIS log", DebugLog.IndentType.None);
                }

                string logUrl = "https://support-reports.example/helpandsupport/sudfScan.html";

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("logUrl is： " + logUrl, DebugLog.IndentType.None);
                }

                try
                {
                    StringBuilder postArgs = new StringBuilder();
                    // The query starts with a question mark so it can be appended straight to
                    // logUrl in the fallback, and the same string goes to the report program.
                    // Every value except Error is appended without URL encoding.
                    postArgs.Append("?SessionId=" + this.SessionID);
                    postArgs.Append("&Sudf=" + this.SUDF);
                    postArgs.Append("&sysId=" + this.SysId);
                    postArgs.Append("&OS=" + this.OS);
                    postArgs.Append("&Mode=" + this.Mode);
                    postArgs.Append("&UpdRes=" + this.UpdRes);
                    postArgs.Append("&MsgRes=" + this.MsgRes);
                    // A time of exactly "0" is sent as "1", while any other value, including null
                    // or empty, passes unchanged. For example, UpdTime "0" gives &UpdTime=1 and
                    // "37" gives &UpdTime=37.
                    postArgs.Append("&UpdTime=" + (UpdTime == "0" ? "1" : UpdTime));
                    postArgs.Append("&MsgTime=" + (MsgTime == "0" ? "1" : MsgTime));
                    postArgs.Append("&UpdRec=" + this.UpdRec);
                    postArgs.Append("&MsgRec=" + this.MsgRec);
                    postArgs.Append("&UpdCount=" + this.UpdCount);
                    postArgs.Append("&MsgCount=" + this.MsgCount);
                    postArgs.Append("&ScanTime=" + (ScanTime == "0" ? "1" : ScanTime));
                    postArgs.Append("&useCase=HPXR");
                    string errors = string.Empty;
                    // Removes repeated errors in first-seen order and joins the rest with commas,
                    // then drops the trailing comma: E1, E2, E1 becomes E1,E2.
                    foreach (var error in Error.Distinct())
                    {
                        errors += error + ",";
                    }
                    if (errors.Length > 0)
                    {
                        errors = errors.Remove(errors.Length - 1);
                    }
                    // The Error parameter is added only when at least one error was recorded.
                    if (!string.IsNullOrEmpty(errors))
                    {
                        postArgs.Append("&Error=" + HttpUtility.UrlEncode(errors));
                    }

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("SendIISLog for session: " + logUrl + postArgs?.ToString(), DebugLog.IndentType.None);
                    }

                    try
                    {
                        Task reportTask = Task.Run(() =>
                        {
                            // Looks for the report program in the parent of the folder holding
                            // this assembly, so an assembly in X\bin leads to the program in X.
                            var hpsfReportPath = Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "HPSFReport.exe");
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage($"HPSFReport: {hpsfReportPath}", DebugLog.IndentType.None);
                            }
                            // If the signature check on that program fails, the query is sent
                            // directly through OnlineReport and the program is not run.
                            if (!WinTrust.VerifyHPSignature(hpsfReportPath))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage($"VerifyHPSignature failed!!!", DebugLog.IndentType.None);
                                }
                                OnlineReport(logUrl + postArgs.ToString());
                                return;
                            }
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage($"DynamicInvoke!!!", DebugLog.IndentType.None);
                            }
                            // Otherwise the program's ReportEngine.SendReportAsync is called with
                            // the page name and the same query string, and the call's return value
                            // is not used.
                            DynamicInvoke.Invoke(hpsfReportPath, "HPSFReport.ReportEngine", "SendReportAsync", new object[] { "sudfScan.html", postArgs.ToString() }, null, false, false);

                        });
                        try
                        {
                            // Waits at most 12 seconds. On timeout, Wait returns false without
                            // throwing; that result is not checked, so the method moves on while
                            // the task may still be running.
                            reportTask.Wait(12000);
                        }
                        catch (AggregateException ae)
                        {
                            // Exceptions from the task arrive wrapped in an AggregateException.
                            // Every inner exception is marked handled, so nothing is rethrown and
                            // no fallback send happens on this path.
                            ae.Handle(x =>
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]Exception when run send report task: " + ae.Message, DebugLog.IndentType.None);
                                }
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("[Message]" + ae.StackTrace, DebugLog.IndentType.None);
                                }
                                return true;// return true to mark exception is handled.
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Exception in SendIISLog for session: " + e.Message, DebugLog.IndentType.None);
                        }
                        // Any other exception while starting or awaiting the task falls back to a
                        // direct send of the full URL.
                        OnlineReport(logUrl + postArgs.ToString());
                    }


                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Finish send log", DebugLog.IndentType.None);
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in SendIISLog for session: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("SendIISLog for session: no Optin in", DebugLog.IndentType.None);
                }
            }
        }
        /// <summary>
        /// Check if optin is 'Y'
        /// </summary>
        /// <returns>true or false</returns>
        private bool IsOptin()
        {
            try
            {
                // An OptinString of true or false, in any letter case, decides the answer. An
                // empty or any other value falls through to the machine settings.
                if (!string.IsNullOrEmpty(OptinString))
                {
                    if (string.Compare(OptinString, "true", true) == 0)
                    {
                        return true;
                    }
                    else if (string.Compare(OptinString, "false", true) == 0)
                    {
                        return false;
                    }
                }

                var isOptin = false;
                // Reads the AllowSupport value of the consent policy key under the local-machine
                // software hive; only the exact text Accepted counts as consent.
                var consent = RegistryHelper.GetLMSoftwareKeyValue(@"Policies\IXVEVO\Consent", "AllowSupport", true);
                if (consent != null)
                {
                    isOptin = consent.ToString() == "Accepted";
                }

                // Consent is also given when the first character of
                // SharedCommon.AnalysisAutoInstall is '1'. If reading it throws, for example on an
                // empty value, the catch returns false even when consent was accepted.
                bool isAutoInstall = SharedCommon.AnalysisAutoInstall[0] == '1';
                return isOptin || isAutoInstall;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Report data online
        /// </summary>
        /// <param name="url">Report data url</param>
        private static void OnlineReport(string url)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[IISReport]IIS online report: " + url, DebugLog.IndentType.None);
            }

            WebResponse response = null;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

                // Uses the current user's proxy setting when one is found; the true argument
                // bypasses the proxy for local addresses.
                var proxy = WebUtil.GetIEProxyForCurrentUser();
                if (!string.IsNullOrEmpty(proxy))
                {
                    webRequest.Proxy = new WebProxy(proxy, true);
                }

                // GetResponse sends the GET and throws if no answer arrives within this timeout.
                webRequest.Timeout = 10000; // 10 seconds
                response = webRequest.GetResponse();
            }
            catch (Exception e)
            {
                // A failure whose message mentions 404 or Not Found is logged as a successful
                // send, and anything else logs the whole exception. Unlike the other logs, these
                // two are written without checking DebugLog.IsDebug.
                if (e.Message.Contains("404") || e.Message.Contains("Not Found"))
                {
                    DebugLog.LogDebugMessage("Send IIS online report successfully: " + url, DebugLog.IndentType.None);
                }
                else
                {
                    DebugLog.LogDebugMessage("Send IIS online report returns following value: " + e.ToString(), DebugLog.IndentType.None);
                }
            }
            finally
            {
                // Only a request that got an answer leaves a response to close; a failed one ends
                // with it still null.
                if (response != null)
                {
                    // Close the response to free resources
                    response.Close();

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[INFO] The resonse was closed", DebugLog.IndentType.None);
                    }
                }
            }
        }
    }
}
