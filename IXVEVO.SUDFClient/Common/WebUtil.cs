/*
 * Sends JSON requests to the update service and answers a few host questions: whether a network is
 * available, whether the system drive has free space, and how large a remote file is. CallWebAPI
 * passes the body to WebPost. WebPost runs each attempt on a task, resolves the user's proxy,
 * hashes and signs the body through CreateRequestPayload and Sign, and adds API-key, signature and
 * cache-id headers. Shared static state ties these together: ErrorList collects exception
 * messages, UserWebProxy caches the proxy lookup until ClearWebProxy, and ContentLength must be
 * set by WebPost before Sign reads it. Most failures are swallowed and come back as a null or
 * empty result, a result code, or a default value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.SUDFClient;

namespace IXVEVO.SUDFClient.Common
{
    internal static class WebUtil
    {
        /// <summary>
        /// These feed the credential scope "date/us-west-2/apigateway/aws4_request" and the
        /// Authorization value that Sign builds.
        /// </summary>
        private const string RegionName = "us-west-2";
        private const string ServiceName = "apigateway";
        private const string ContentType = "application/json";
        private const string Algorithm = "AWS4-HMAC-SHA256";
        /// <summary>
        /// Placed verbatim both in the canonical request and in the Authorization header.
        /// </summary>
        private const string SignedHeaders = "content-type;host;x-amz-date;x-api-key";

        /// <summary>
        /// Read once when the type initializes. Nothing in this class reassigns it, so later
        /// changes to SharedCommon.ServerHost are not seen here.
        /// </summary>
        private static string webHost = SharedCommon.ServerHost;
        /// <summary>
        /// UTF-8 byte count of the current request body, as text. WebPost sets it before calling
        /// Sign, which puts it in the content-length canonical header. If Sign ran before it was
        /// set, Trim on the null value would throw and Sign would return null.
        /// </summary>
        private static string ContentLength;
        private static string ApiKeyRegName = "ApiKeySUDF";
        /// <summary>
        /// Null means the proxy has not been looked up yet. Any non-null value, including an empty
        /// one, is returned as is until ClearWebProxy runs.
        /// </summary>
        private static string UserWebProxy = null;
        /// <summary>
        /// Turns off caching in the default policy used by HttpWebRequest across the process. Any
        /// exception here is ignored so that the type still loads.
        /// </summary>
        static WebUtil()
        {
            // Clear the HTTP request cache.
            try
            {
                HttpWebRequest.DefaultCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            }
            catch { }
        }

        /// <summary>
        /// Request timeout in milliseconds, chosen by checks taken in order. An Update scan from a
        /// client whose name contains "hpsa8" (any case) gets 5000. Otherwise, any scan mode other
        /// than Manual gets 60000, and a manual scan gets 30000. For example, an Update scan in
        /// Manual mode from client "HPSA8x" still gets 5000, because the first check wins.
        /// </summary>
        private static int Timeout
        {
            get
            {
                bool isHPSA8 = false;
                if (!string.IsNullOrEmpty(SharedCommon.Client))
                {
                    isHPSA8 = SharedCommon.Client.ToLower().Contains("hpsa8");
                }
                if (SharedCommon.ScanType == Common.ScanTypeEnum.Update && isHPSA8)
                {
                    return 5000;
                }
                if (SharedCommon.ScanMode != Common.ScanModeEnum.Manual)
                {
                    return 60000;
                }
                return 30000;
            }
        }

        private static List<string> _errorList;

        /// <summary>
        /// Created on first read, so callers never see null. The generic CallWebAPI replaces it
        /// with a fresh list on every call, so its messages only cover that call and whatever runs
        /// after it.
        /// </summary>
        internal static List<string> ErrorList
        {
            get
            {
                if (_errorList == null)
                    _errorList = new List<string>();
                return _errorList;
            }
            set { _errorList = value; }
        }

        /// <summary>
        /// Serializes requestData with SerializeUtil and posts it, returning the response text, or
        /// null if an exception reaches this level. A WebException is only logged, while any other
        /// exception's message is also added to ErrorList. timeCost and resultCode are handed to
        /// WebPost, which writes them back.
        /// </summary>
        internal static string CallWebAPI<T>(T requestData, string apiName, string cacheInfo, ref int timeCost, ref string resultCode)
        {
            ErrorList = new List<string>();
            try
            {
                return WebPost(SerializeUtil.Serialize<T>(requestData), apiName, cacheInfo, ref timeCost, ref resultCode);
            }
            catch (WebException e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Exception]WebException in CallWebAPI of WebUtil: " + e.Message);
            }
            catch (Exception ex)
            {
                ErrorList.Add(ex.Message);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Exception]Exception in CallWebAPI of WebUtil: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads the proxy from the per-user Internet Settings of the account that owns a running
        /// host process, found under HKEY_USERS by that process's SID.
        /// </summary>
        internal static string GetIEProxyForCurrentUser()
        {
            // Returns the cached value, even an empty one, so the registry is read only once until
            // ClearWebProxy resets it.
            if (UserWebProxy != null)
                return UserWebProxy;
            string proxyString = string.Empty;
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Info]Start get proxy.");
                // The three process names are tried in the order listed, and only the first
                // process of the first name found is used.
                Process[] processes = Process.GetProcessesByName("HPSF");
                if (processes.Length == 0)
                {
                    processes = Process.GetProcessesByName("WWAHost");
                }
                if (processes.Length == 0)
                {
                    processes = Process.GetProcessesByName("backgroundTaskHost");
                }
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Info]After get processes.");
                if (processes.Length != 0)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Info]HPSA process exist.");
                    // The SID names the user's subkey under HKEY_USERS. An empty SID leaves the
                    // proxy empty.
                    string processSid = ProcessAPI.GetSidFromPid(processes[0].Id);
                    if (!string.IsNullOrEmpty(processSid))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]HPSA process dis=" + processSid);

                        string registryPath = processSid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                        Microsoft.Win32.RegistryKey settingsKey = Microsoft.Win32.Registry.Users.OpenSubKey(registryPath);
                        if (settingsKey != null)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Info]Internet Settings is not null.");
                            // A missing ProxyEnable value counts as "0", which means no proxy.
                            if (settingsKey.GetValue("ProxyEnable", "0").ToString() == "1")
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Info]proxyEnable=1.");
                                proxyString = settingsKey.GetValue("ProxyServer", "").ToString();
                                try
                                {
                                    // ProxyServer may list a proxy per protocol, and only an http=
                                    // entry ending in a semicolon is extracted. For example,
                                    // "http=px:8080;https=px:8443" gives "px:8080". A plain
                                    // "px:8080", or "http=px:8080" with no semicolon, is kept
                                    // whole.
                                    Match match = Regex.Match(proxyString, @"http=.+?;");
                                    if (match.Success)
                                        proxyString = match.Value.Replace("http=", "").Replace(";", "");
                                }
                                catch { }
                            }
                            settingsKey.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Even after a failure, the value reached so far is cached below. That value is
                // empty unless ProxyServer had already been read.
                ErrorList.Add(e.Message);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Exception]Exception in GetIEProxyForCurrentUser: " + e.Message);
            }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[Info]proxyString= " + proxyString);
            UserWebProxy = proxyString;
            return UserWebProxy;
        }

        /// <summary>
        /// Makes the next GetIEProxyForCurrentUser call read the registry again.
        /// </summary>
        internal static void ClearWebProxy()
        {
            UserWebProxy = null;
        }

        /// <summary>
        /// Works like the generic overload but takes a body that is already serialized. It does not
        /// reset ErrorList, so messages from earlier calls remain in it.
        /// </summary>
        internal static string CallWebAPI(string requestData, string apiName, string cacheInfo, ref int timeCost, ref string resultCode)
        {
            try
            {
                return WebPost(requestData, apiName, cacheInfo, ref timeCost, ref resultCode);
            }
            catch (WebException e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Exception]Exception in CallWebAPI: " + e.Message);
            }
            catch (Exception ex)
            {
                ErrorList.Add(ex.Message);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[Exception]Exception in CallWebAPI: " + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Reports whether the system drive has more than twice size free, compared in the units of
        /// Win32_LogicalDisk FreeSpace (bytes). For example, size 1000 needs FreeSpace above 2000,
        /// so exactly 2000 returns false. It also returns true when no disk matches or when
        /// anything throws, so a true result does not prove the space exists.
        /// </summary>
        internal static bool HasMoreDiskSpace(double size)
        {
            ManagementClass partitionClass = new ManagementClass("Win32_DiskPartition");
            ManagementObjectCollection partitions = partitionClass.GetInstances();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher();
            ManagementObjectCollection logicalDisks = null;
            try
            {
                String deviceId = "";
                // The system drive letter is the first character of the windir variable, for
                // example "C" from C:\Windows.
                var systemDriveLetter = Environment.GetEnvironmentVariable("windir").Substring(0, 1);

                foreach (ManagementObject partition in partitions)
                {
                    deviceId = System.Convert.ToString(partition["Name"]);
                    // For each partition, a WMI association query asks for the logical disks on
                    // it, using the partition's Name inside the query text.
                    string stQuery = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + deviceId + "'} where AssocClass = Win32_LogicalDiskToPartition";
                    searcher.Query = new ObjectQuery(stQuery);
                    // The collection from the previous partition is disposed before being
                    // replaced, and the finally block disposes the last one.
                    if (logicalDisks != null)
                        logicalDisks.Dispose();
                    logicalDisks = searcher.Get();
                    foreach (ManagementObject logicalDisk in logicalDisks)
                    {
                        // A DeviceID such as "C:" matches because it contains the letter. The
                        // first matching disk decides the result.
                        if (((string)(logicalDisk["DeviceID"])).Contains(systemDriveLetter))
                        {

                            if (double.Parse(logicalDisk["FreeSpace"].ToString()) > size * 2)
                            {

                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    };
                };
                // If no logical disk matches the system drive letter, the method treats the space
                // as enough.
                return true;
            }
            catch (Exception ex)
            {
         
                // Any WMI, cast or parse failure is also treated as enough space.
                return true;
            }
            finally
            {
                searcher.Dispose();
                if (logicalDisks != null)
                    logicalDisks.Dispose();
                partitionClass.Dispose();
                partitions.Dispose();
            
            }
        }
        
        /// <summary>
        /// Returns true as soon as one adapter is up and is not loopback, tunnel, virtual (by name
        /// or description) or Bluetooth (by description). It returns false if the system reports no
        /// network or if no adapter passes these checks. An exception while checking counts as
        /// available.
        /// </summary>
        internal static bool CheckNetworkAvailable()
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return false;

                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                        continue;

                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback || adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;

                    //Filter out virtual NIC
                    if (adapter.Description.ToLower().Contains("virtual") || adapter.Name.ToLower().Contains("virtual"))
                        continue;
                    //Filter out bluetooth
                    if (adapter.Description.ToLower().Contains("bluetooth"))
                        continue;
                        
                    return true;
                }

            }
            catch
            {
                return true;
            }
            return false;
        } 
        
        /// <summary>
        /// Posts requestData to webHost + "/" + apiName, making up to three attempts. Each attempt
        /// runs on a task, and the caller waits up to 60000 ms for it. Only an attempt that
        /// outlasts that wait, or whose wait throws, leads to another try. A finished attempt ends
        /// the loop even if it failed, and its outcome is reported in resultCode. Returns the
        /// response body, or an empty string if none was read.
        /// </summary>
        private static string WebPost(string requestData, string apiName, string cacheInfo, ref int timeCost1, ref string resultCode1)
        {
            // ref parameters cannot be used inside the task's lambda, so they are copied to locals
            // here and written back after the loop.
            string resultCode = resultCode1;
            int timeCost = timeCost1;
            string responseFromServer = string.Empty;
            // The lambda captures retry, so its log line shows the attempt index, counting from 0.
            int retry = 0;

            while (retry < 3)
            {
                // Declared outside the task so that the outer wait can abort the request when the
                // task overruns.
                HttpWebRequest webRequest = null;
                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken ct = cts.Token;
                var webPostTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("[Info]In WebPost, the retry=" + retry.ToString());

                    Stream dataStream = null;
                    HttpWebResponse response = null;
                    ServerCertificateValidationScope validationScope = null;

                    DateTime startTime = DateTime.Now;
                    string responseResult = string.Empty;
                    try
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]In WebPost, the request data=" + requestData);

                        // The length is a UTF-8 byte count, not a character count: "é" is one
                        // character but two bytes.
                        byte[] byteArray = Encoding.UTF8.GetBytes(requestData);
                        ContentLength = byteArray.Length.ToString();

                        string requestUrl = webHost + "/" + apiName;

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]In WebPost, the request URL=" + requestUrl);

                        // Hex SHA-256 of the body. It is used in the signature and also sent as
                        // x-amz-content-sha256, so both come from the same string.
                        string hashedRequestPayload = CreateRequestPayload(requestData);

                        string authorization = Sign(hashedRequestPayload, "POST", apiName, "", new Uri(webHost).Host);
                        webRequest = WebRequest.Create(requestUrl) as HttpWebRequest;
                        webRequest.KeepAlive = false;

                        //Proxy for current user
                        string proxyString = GetIEProxyForCurrentUser();
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Set proxy");
                        if (!string.IsNullOrEmpty(proxyString))
                        {
                            // The second argument makes the proxy bypass local addresses.
                            webRequest.Proxy = new WebProxy(proxyString, true);
                        }
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Finish Set proxy");
                        webRequest.Method = "POST";
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Set ReadWriteTimeout");
                        // Both the read/write timeout and the overall timeout come from the
                        // Timeout property, which is evaluated afresh on each read.
                        webRequest.ReadWriteTimeout = Timeout;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Set Timeout");
                        webRequest.Timeout = Timeout;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Timeout is set to: " + Timeout);
                        webRequest.ContentType = "application/json; charset=utf-8";

                        string amzDate = DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "Z";
                        webRequest.Headers.Add("X-Amz-date", amzDate);
                        // The API key is decrypted again for this header. If decryption fails, the
                        // header value is an empty string.
                        webRequest.Headers.Add("x-api-key", SecureStringToString(DecryptEmbededApiKey()));
                        webRequest.Headers.Add("Authorization", authorization);
                        webRequest.Headers.Add("x-amz-content-sha256", hashedRequestPayload);
                        // Without cacheInfo, each request gets a fresh GUID. With cacheInfo, the
                        // id is the upper-case hex SHA-256 of it, so equal cacheInfo always gives
                        // an equal id.
                        string cacheid = Guid.NewGuid().ToString();
                        if (!string.IsNullOrEmpty(cacheInfo))
                        {
                            cacheid = CreateSHA256(cacheInfo);
                        }
                        webRequest.Headers.Add("x-api-cacheId", cacheid);

                        webRequest.ContentLength = byteArray.Length;
                        //for ssl
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Set SSL callback");
                        // Created before the body is written so that certificate checks made while
                        // connecting are recorded. The catch block reads its ErrorType to refine
                        // resultCode.
                        validationScope = new ServerCertificateValidationScope(webRequest);
                        using (Stream newStream = webRequest.GetRequestStream())
                        {
                            newStream.Write(byteArray, 0, byteArray.Length);
                            newStream.Close();
                        }

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Start GetResponse");
                        response = webRequest.GetResponse() as HttpWebResponse;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Finish GetResponse");

                        if (DebugLog.IsDebug && response == null)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("[Info]In WebPost, the response of webrequest is null");
                        }
                        // The response is read only if the outer wait has not cancelled this
                        // attempt. Otherwise resultCode "5" marks it as timed out, the same code a
                        // timeout WebException gets.
                        if (!ct.IsCancellationRequested && response != null)
                        {
                            dataStream = response.GetResponseStream();

                            if (DebugLog.IsDebug && dataStream == null)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Info]In WebPost, the response's stream is null");
                            }

                            using (StreamReader reader = new StreamReader(dataStream))
                            {
                                if (DebugLog.IsDebug && reader == null)
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("[Info]In WebPost, the streamreader is null");
                                }
                                responseResult = reader.ReadToEnd();
                                // "0" means a body was read, even if that body is empty.
                                resultCode = "0";
                                if (DebugLog.IsDebug && string.IsNullOrEmpty(responseResult))
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("[Info]In WebPost, the response of webrequest is empty");
                                }
                            }
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Web request hangs, timeout.");
                            resultCode = "5";
                        }
                    }
                    catch (WebException e)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Exception]In WebPost " + e.Status.ToString());
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Exception]In WebPost " + e.ToString());
                        // A WebException first gives "W_" plus the numeric status, or "5" for a
                        // timeout. Certificate results from the validation scope then override it:
                        // ErrorType 1 gives "X_" plus the chain status flags, 2 gives "P_" plus
                        // the policy errors, and 3 and 4 give "3" and "4".
                        resultCode = "W_" + ((int)e.Status).ToString();
                        if (e.Status == WebExceptionStatus.Timeout)
                        {
                            resultCode = "5";
                        }
                        if (validationScope.ErrorType == 1)
                        {
                            resultCode = "X_" + validationScope.X509ChainStatusFlagsError.ToString();
                        }
                        else if (validationScope.ErrorType == 2)
                        {
                            resultCode = "P_" + validationScope.PolicyError.ToString();
                        }
                        else if (validationScope.ErrorType == 3)
                        {
                            resultCode = "3";
                        }
                        else if (validationScope.ErrorType == 4)
                        {
                            resultCode = "4";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is added to ErrorList and sets resultCode to "2".
                        ErrorList.Add(ex.Message);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Exception]In WebPost " + ex.Message);
                        resultCode = "2";
                    }
                    finally
                    {
                        // The request is aborted whether or not the attempt succeeded, which
                        // releases its connection.
                        if (webRequest != null)
                            webRequest.Abort();
                        validationScope.Dispose();
                        // Elapsed time is rounded up to whole seconds, so 1.2 s becomes 2.
                        timeCost = (int)Math.Ceiling((DateTime.Now - startTime).TotalSeconds);
                        if (dataStream != null)
                            dataStream.Close();
                        if (response != null)
                            response.Close();
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]WebPost finished.");
                    }
                    return responseResult;
                }, ct);
                //web task setup
                try
                {
                    const int webPostTimeout = 60000;
                    // If the task is still running after 60000 ms, the attempt is cancelled, its
                    // request aborted, and the loop pauses one second before trying again.
                    if (!webPostTask.Wait(webPostTimeout))
                    {
                        cts.Cancel();
                        cts.Dispose();
                        if (webRequest != null)
                            webRequest.Abort();
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // A finished task ends the loop whatever resultCode it set.
                        responseFromServer = webPostTask.Result;

                        break;
                    }
                }
                catch (AggregateException ae)
                {
                    // Exceptions that surface from the wait are logged and marked handled, so the
                    // loop moves on to the next attempt instead of rethrowing.
                    ae.Handle((x) =>
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Message]Exception when run web post task: " + ae.Message);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Message]" + ae.StackTrace);
                        return true;
                    });
                }
                retry++;
            }

            // What is written back is whatever the captured locals hold when the loop ends.
            timeCost1 = timeCost;
            resultCode1 = resultCode;
            return responseFromServer;
        }
        
        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 body, 64 characters long.
        /// </summary>
        private static string CreateRequestPayload(string jsonString)
        {
            var payload = Hash(ToBytes(jsonString));
            return HexEncode(payload);
        }
        /// <summary>
        /// Hashes and sign a http request
        /// </summary>
        /// <param name="hashedRequestPayload">A SHA256 hash of the request payload for integrity checks</param>
        /// <param name="requestMethod">HTTP request method. GET, PUT, POST, etc.</param>
        /// <param name="apiName">The request URI component of the HTTP request between the hostname and the question mark</param>
        /// <param name="canonicalQueryString">
        /// The query string that immediately follows the URI UNTOUCHED.
        /// </param>
        /// <returns>System.String.</returns>
        private static string Sign(string hashedRequestPayload, string requestMethod, string apiName, string canonicalQueryString, string host)
        {
            // Builds a canonical request from the method, path, query string, header lines in
            // sorted key order and payload hash, then hashes it. It then signs the string-to-sign
            // with a key from GetSignatureKey and returns the Authorization header value. If
            // anything throws, it adds the message to ErrorList and returns null.
            try
            {
                //Get current time
                DateTime now = DateTime.UtcNow;
                string secretKey = "";
                string dateStamp = now.ToString("yyyyMMdd");
                string amzDate = now.ToString("yyyyMMddTHHmmss") + "Z";
                // The date stamp in the scope and the one used for key derivation come from the
                // same clock read held in now, so they always agree.
                string credentialScope = string.Format("{0}/{1}/{2}/aws4_request", dateStamp, RegionName, ServiceName);
                //Create canonical request
                var canonicalRequestHeaders = new SortedDictionary<string, string>
            {
                {"content-length", ContentLength},
                {"content-type", ContentType},
                {"host", host},
                {"x-amz-date", amzDate},
                {"x-api-key", SecureStringToString(DecryptEmbededApiKey())}
            };
                // Each header becomes key:value with the value trimmed, for example "host:x.test".
                // The lines are joined by newlines with one trailing newline, and the extra
                // newline added below leaves a blank line after the header block.
                var canonicalRequestHeaderLines = string.Join("\n", canonicalRequestHeaders.Select(x => x.Key.ToLowerInvariant() + ":" + x.Value.Trim()).ToArray()) + "\n";

                var canonicalRequest =
                    requestMethod + "\n" +
                    apiName + "\n" +
                    canonicalQueryString + "\n" +
                     canonicalRequestHeaderLines + "\n" +
                    SignedHeaders + "\n" +
                    hashedRequestPayload;

                var canonicalRequestBytes = ToBytes(canonicalRequest);

                var hashedCanonicalRequest = HexEncode(Hash(canonicalRequestBytes));

                //Create string-to-sign
                var stringToSign =
                    Algorithm + "\n" +
                    amzDate + "\n" +
                    credentialScope + "\n" +
                    hashedCanonicalRequest;

                //Create signing key
                var signingKey = GetSignatureKey(secretKey, dateStamp, RegionName, ServiceName);

                //Sign string-to-sign
                var signature = HexEncode(HmacSha256(stringToSign, signingKey));

                // The result has the form "AWS4-HMAC-SHA256
                // Credential=/<datestamp>/us-west-2/apigateway/aws4_request, SignedHeaders=...,
                // Signature=<64 hex chars>".
                return string.Format("{0} Credential=/{1}/{2}/{3}/aws4_request, SignedHeaders={4}, Signature={5}",
                    Algorithm,
                    dateStamp,
                    RegionName,
                    ServiceName,
                    SignedHeaders,
                    signature);
            }
            catch (Exception e)
            {
                ErrorList.Add(e.Message);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in Sign method of WebPost in AWSUtil.cs: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Derives the signing key by chaining HMAC-SHA256. The date stamp is keyed with "AWS4"
        /// plus key, then the region, then the service, then the literal "aws4_request", each step
        /// keyed by the previous result.
        /// </summary>
        private static byte[] GetSignatureKey(string key, string dateStamp, string regionName, string serviceName)
        {
            var kDate = HmacSha256(dateStamp, ToBytes("AWS4" + key));
            var kRegion = HmacSha256(regionName, kDate);
            var kService = HmacSha256(serviceName, kRegion);
            return HmacSha256("aws4_request", kService);
        }

        private static byte[] ToBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str.ToCharArray());
        }

        private static string HexEncode(byte[] bytes)
        {
            // BitConverter gives "AB-01"; removing the dashes and lower-casing gives "ab01".
            return BitConverter.ToString(bytes).Replace("-", String.Empty).ToLowerInvariant();
        }

        private static byte[] Hash(byte[] bytes)
        {
            return SHA256.Create().ComputeHash(bytes);
        }

        private static byte[] HmacSha256(string data, byte[] key)
        {
            // The first argument is the message and the second is the HMAC secret key.
            return new HMACSHA256(key).ComputeHash(ToBytes(data));
        }

        /// <summary>
        /// Unlike HexEncode, this gives upper-case hex. It also encodes the input as ASCII, so any
        /// non-ASCII character becomes "?" before hashing; "é" and "ü" therefore hash the same.
        /// </summary>
        private static string CreateSHA256(string input)
        {
            // Create a SHA256   
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.ASCII.GetBytes(input));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("X2"));
                }
                return builder.ToString();
            }
        }
        /// <summary>
        /// Decrypts the API key from three resource strings on every call and wraps it in a
        /// read-only SecureString. Returns null if reading or decrypting throws, or if the
        /// decrypted text is empty.
        /// </summary>
        private static SecureString DecryptEmbededApiKey()
        {
            SecureString embededApiKey = null;
            try
            {
                string key = Resource.ResourceManager.GetString("Key_V4");
                string token = Resource.ResourceManager.GetString("Token_V4");
                string vector = Resource.ResourceManager.GetString("IV");
                var clearTextApiKey = new DataProtectTool().AesDecryptString(token,key, vector);
                embededApiKey = StringToSecureString(clearTextApiKey);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DecryptEmbededApiKey method:" + e.Message);
            }
            return embededApiKey;
        }

        /// <summary>
        /// Copies the characters one by one into a read-only SecureString. Null or empty input
        /// gives null, and so does any exception.
        /// </summary>
        private static SecureString StringToSecureString(string str)
        {
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    SecureString s = new SecureString();
                    Array.ForEach<char>(str.ToCharArray(), s.AppendChar);
                    s.MakeReadOnly();
                    return s;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("exception in StringToSecureString: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies the secret into unmanaged memory and builds a managed string from it; the
        /// unmanaged copy is zeroed and freed in finally. A null input and any failure both give an
        /// empty string, so callers cannot tell a missing key from an empty one.
        /// </summary>
        private static string SecureStringToString(SecureString secureString)
        {
            IntPtr stringPtr = IntPtr.Zero;
            try
            {
                if (secureString != null)
                {
                    stringPtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                    return Marshal.PtrToStringUni(stringPtr);
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("exception in SecureStringToString: " + e.Message);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("StackTrace: " + e.StackTrace);
                return string.Empty;
            }
            finally
            {
                if (stringPtr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(stringPtr);
            }
        }
        /// <summary>
        /// Asks for a file's size with a HEAD request and returns its Content-Length. Returns 0 if
        /// the network check fails, the URL is null or empty, the server sends no length, or the
        /// request throws. hasSSLError is set only for a WebException with status TrustFailure.
        /// </summary>
        internal static ulong GetFileSizeFromServer(string remoteFileUrl, out bool hasSSLError, bool validateSSL = false)
        {
            HttpWebRequest webRequest = null;

            ulong fileSize = 0;
            hasSSLError = false;
            if (CheckNetworkAvailable())
            {
                if (!string.IsNullOrEmpty(remoteFileUrl))
                {
                    try
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Obtaining file size from server");
                        webRequest = (HttpWebRequest)WebRequest.Create(remoteFileUrl.Replace("ftp://", "http://"));

                        //Proxy for current user
                        string proxyString = GetIEProxyForCurrentUser();
                        if (!string.IsNullOrEmpty(proxyString))
                        {
                            webRequest.Proxy = new WebProxy(proxyString, true);
                        }
                        webRequest.Method = "HEAD";
                        webRequest.KeepAlive = false;
                        // Sends the process's default credentials, and sets the same no-cache
                        // level on this request directly.
                        webRequest.Credentials = CredentialCache.DefaultCredentials;
                        webRequest.Timeout = Timeout;

                        webRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]Timeout is set to: " + Timeout);
                        // The validation scope is used only when validateSSL is true and the URL
                        // starts with "https" (any case). All other requests skip it.
                        if (validateSSL && remoteFileUrl.ToLowerInvariant().StartsWith("https"))
                        {
                            using (ServerCertificateValidationScope validationScope = new ServerCertificateValidationScope(webRequest))
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("[Info]webRequest");
                                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("[Info]end webRequest");
                                    // ContentLength is -1 when the server omits the header, and
                                    // that maps to 0, so a result of 0 can mean unknown as well as
                                    // empty.
                                    if (response.ContentLength < 0)
                                    {
                                        fileSize = 0;
                                    }
                                    else
                                    {
                                        fileSize = (ulong)response.ContentLength;
                                    }
                                }
                            }
                        }
                        else
                        {
                            using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                            {
                                if (response.ContentLength < 0)
                                {
                                    fileSize = 0;
                                }
                                else
                                {
                                    fileSize = (ulong)response.ContentLength;
                                }
                            }
                        }


                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Info]File size= " + fileSize);
                    }
                    catch (WebException ex)
                    {
                        if (ex.Status == WebExceptionStatus.TrustFailure)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("ssl certificate validation failed: " + ex.Message);
                            hasSSLError = true;
                        }
                        fileSize = 0;
                    }
                    catch (Exception ex)
                    {
                        // Only non-web exceptions go into ErrorList; web errors just return 0.
                        ErrorList.Add(ex.Message);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("[Exception]GetFileSizeFromServer Exception = " + ex.Message);
                        fileSize = 0;
                    }
                }
            }

            if (webRequest != null)
            {
                // The request is aborted on every path, success included.
                webRequest.Abort();
            }

            return fileSize;
        }


    }
}
