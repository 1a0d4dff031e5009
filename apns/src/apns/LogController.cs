/*
 * Returns the drained log at log.aspx when the APIKey header matches the configured key; otherwise
 * it logs the rejection and returns null.
 */
using Microsoft.AspNetCore.Mvc;
using ApnsService.Utility;
using Newtonsoft.Json.Linq;
using AppContext = ApnsService.Utility.AppContext;

namespace apns
{
    [Route("log.aspx")]
    [ApiController]
    public class LogController : ControllerBase
    {
        public string Get()
        {
            string sApiKey = AppContext.Current.Request.Headers["APIKey"];

            if (sApiKey != Settings.ApnsApiKey)
            {
                Logger.Log("Request not authenticated!!");
                return null;
            }
            // Reading drains the log, so a second call returns only entries logged after the
            // first.
            return Logger.getLogMesg();
        }
    }
}
