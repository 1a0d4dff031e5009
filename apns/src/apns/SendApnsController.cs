/*
 * Exposes POST endpoints that open an APNs client from a client certificate, send a notification
 * through ApnsWrapper, or do both in one call. Every action first compares the APIKey header with
 * the configured key and, on a mismatch, logs the rejection and returns its default result. Send
 * passes only the notification to the wrapper, while Open and OpenAndSend first hand it a
 * certificate. Errors are logged and turned into a null or default return instead of an error
 * response.
 */
using ApnsService.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AppContext = ApnsService.Utility.AppContext;

namespace apns
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("[controller]")]
    [ApiController()]
    [AllowAnonymous]
    public class SendApnsController : ControllerBase
    {
        [Route("send")]
        [HttpPost()]
        public async Task<string> Send([FromBody] NotificationRequest request)
        {
            string retval = null;
            try
            {
                // A missing header reads as null, which never equals the non-null configured key,
                // so the request is rejected.
                string sApiKey = AppContext.Current.Request.Headers["APIKey"];

                if (sApiKey != Settings.ApnsApiKey)
                {
                    Logger.Log("Request not authenticated!!");
                    return retval;
                }
                // A null body skips the send and returns null; otherwise the wrapper's result
                // string is returned as is.
                if (request != null)
                {
                    Logger.Log("SendApns: Send + " + JsonConvert.SerializeObject(request));
                    retval = await ApnsWrapper.SendApnsNotification(request);
                    Logger.Log("SendApns: Send - " + retval);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return retval;
        }

        [Route("open")]
        [HttpPost()]
        public string Open(ConnectionRequest request)
        {
            X509Certificate2 cert = null;
            string sTopic = null;
            Logger.Log("Garsatec Open Request: " + request?.ToString());
            try
            {
                string sApiKey = AppContext.Current.Request.Headers["APIKey"];

                if (sApiKey != Settings.ApnsApiKey)
                {
                    Logger.Log("Request not authenticated!!");
                    return sTopic;
                }
                Logger.Log("SendApns: Open + ");
                // Both the certificate and the password must be non-blank; otherwise no client is
                // opened and null is returned.
                if (request != null && !string.IsNullOrWhiteSpace(request.b64cert) && !string.IsNullOrWhiteSpace(request.password))
                {
                    Logger.Log("Garsatec1 Request start: " + request?.ToString());
                    // Malformed base64 or a wrong password throws here and ends in the catch,
                    // which returns null.
                    byte[] clientCert = Convert.FromBase64String(request.b64cert);
                    // MachineKeySet keeps the private key in the machine key store instead of the
                    // user profile, and Exportable allows the key to be exported later.
                    cert = new X509Certificate2(clientCert, request.password
                                , X509KeyStorageFlags.MachineKeySet |
                                  X509KeyStorageFlags.Exportable);
                    RSA privateKey = cert.GetRSAPrivateKey();
                    Logger.Log("Garsatec1 Request Cert: " + cert?.ToString());
                    // The out value becomes the response. The third argument, always true here, is
                    // the same flag that OpenAndSend takes from the request.
                    ApnsWrapper.OpenApnsClient(cert, out sTopic,true);
                }
                Logger.Log("SendApns: Open - " + sTopic);
            }
            catch (Exception ex)
            {
                Logger.Log("Garsatec Exception: " + ex?.ToString());
            }
            return sTopic;
        }

        [Route("openandsend")]
        [HttpPost()]
        public async Task<string> OpenAndSend(CertAndNotification iData)
        {
            X509Certificate2 cert = null;
            string retval = null;
            bool recreateConnection = false;
            Logger.Log("Garsatec openandsend Request: " + iData?.ToString());
            try
            {
                string sApiKey = AppContext.Current.Request.Headers["APIKey"];

                if (sApiKey != Settings.ApnsApiKey)
                {
                    Logger.Log("Request not authenticated!!");
                    return retval;
                }

                // All four parts are required; if any of them is missing, nothing is sent and null
                // is returned.
                if (iData != null && !string.IsNullOrWhiteSpace(iData.b64cert) && !string.IsNullOrWhiteSpace(iData.password) && iData.Notification != null)
                {
                    Logger.Log("SendApns: OpenAndSend + " + JsonConvert.SerializeObject(iData.Notification));
                    byte[] clientCert = Convert.FromBase64String(iData.b64cert);
                    cert = new X509Certificate2(clientCert, iData.password
                                , X509KeyStorageFlags.MachineKeySet |
                                  X509KeyStorageFlags.Exportable);

                    // Taken from the caller, unlike Open, which always passes true.
                    recreateConnection = iData.recreateConnection;
                    RSA privateKey = cert.GetRSAPrivateKey();
                    ApnsWrapper.OpenApnsClient(cert, out retval, recreateConnection);
                    // A blank value from OpenApnsClient stops the send and is returned as it is;
                    // otherwise the send result replaces it.
                    if (!string.IsNullOrWhiteSpace(retval))
                    {
                        retval = await ApnsWrapper.SendApnsNotification(iData.Notification);
                    }
                }
                Logger.Log("SendApns: OpenAndSend - " + retval);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return retval;
        }

        [Route("close")]
        [HttpPost()]
        public bool Close()
        {
            // Starts as true and nothing below changes it, so the caller receives true whether or
            // not the key matches.
            bool bRetVal = true;
            try
            {
                string sApiKey = AppContext.Current.Request.Headers["APIKey"];

                if (sApiKey != Settings.ApnsApiKey)
                {
                    Logger.Log("Request not authenticated!!");
                    return bRetVal;
                }

                Logger.Log("SendApns: Close +");                
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return bRetVal;
        }

    }
}
