/*
 * Attaches a certificate check to a single HttpWebRequest for the length of a using block, and
 * records why the server certificate was refused. The callback sets ErrorType and, depending on
 * the case, the chain flags or the policy errors, which the caller reads after the request.
 * Dispose detaches the callback.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Checks the server certificate of one request, and keeps why it was refused.
    /// </summary>
    internal class ServerCertificateValidationScope : IDisposable
    {
        private readonly HttpWebRequest _request;

        internal ServerCertificateValidationScope(HttpWebRequest request)
        {
            _request = request;
            _request.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        /// <summary>
        /// 0 none, 1 chain errors, 2 other policy errors, 3 no certificate, 4 the check threw.
        /// </summary>
        internal int ErrorType { get; private set; }

        internal X509ChainStatusFlags X509ChainStatusFlagsError { get; private set; }

        internal SslPolicyErrors PolicyError { get; private set; }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                // The cases are tried in this order and only the first one applies. For example,
                // with both chain errors and a name mismatch, ErrorType is 1 and PolicyError stays
                // None.
                if (certificate == null)
                {
                    ErrorType = 3;
                }
                else if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                {
                    ErrorType = 1;
                    // The status flags of all chain elements are ORed together, so one value
                    // carries every problem found.
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        X509ChainStatusFlagsError |= status.Status;
                    }
                }
                else if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    ErrorType = 2;
                    PolicyError = sslPolicyErrors;
                }
            }
            catch (Exception e)
            {
                ErrorType = 4;
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Exception]Server certificate check failed: " + e.Message);
            }
            // The connection is accepted only when no case has set an error.
            return ErrorType == 0;
        }

        public void Dispose()
        {
            _request.ServerCertificateValidationCallback = null;
        }
    }
}
