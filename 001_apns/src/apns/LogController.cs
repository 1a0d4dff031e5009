using Microsoft.AspNetCore.Mvc;
using ApnsService.Utility;
using Newtonsoft.Json.Linq;

namespace apns
{
    [Route("log.aspx")]
    [ApiController]
    public class LogController : ControllerBase
    {
        public string Get()
        {
            return Logger.getLogMesg();
        }
    }
}
