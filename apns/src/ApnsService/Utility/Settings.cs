/*
 * Loads service settings from the Settings section of the app configuration into static
 * properties, falling back to built-in defaults when a value is missing or cannot be parsed.
 * Initialize must be called before the properties are read; until then they hold null or false.
 * Any failure during loading is logged and then rethrown so startup sees it.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace ApnsService.Utility
{
    public static class Settings
    {
        public static IConfiguration Configuration;

        //Generic
        public static bool EnableLocalLogs { get; internal set; }

        //APNS        
        public static string ProductionApnsServer { get; internal set; }
        public static string SandboxApnsServer { get; internal set; }
        public static string ApnsApiKey { get; internal set; }

        public static void Initialize(IConfiguration configuration)
        {
            try
            {
                // Stored first because each getter below reads from it.
                Configuration = configuration;

                //Generic
                EnableLocalLogs = getBooleanValue("EnableLocalLogs", false);                

                //APNS
                ProductionApnsServer = getStringValue("ProductionApnsServer", "https://api.push.apple.com:443/3/device/");
                SandboxApnsServer = getStringValue("SandboxApnsServer", "https://api.development.push.apple.com:443/3/device/");
                ApnsApiKey = getStringValue("ApnsApiKey", "<APNS_API_KEY>");

            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                throw;
            }
        }

        private static string getStringValue(string key, string defaultVal = null)
        {
            // Keys are looked up as Settings:key, for example Settings:ApnsApiKey. A missing key
            // returns the default, while an empty value is returned as empty.
            dynamic val = Configuration["Settings:" + key];
            if (val != null)
            {
                return val.ToString();
            }
            return defaultVal;
        }

        private static int getIntValue(string key, int defaultVal)
        {
            dynamic val = Configuration["Settings:" + key];
            if (val != null)
            {
                int retval = defaultVal;
                if (int.TryParse(val.ToString(), out retval))
                {
                    return retval;
                }
            }
            return defaultVal;
        }
        private static bool getBooleanValue(string key, bool defaultVal)
        {
            dynamic val = Configuration["Settings:" + key];
            if (val != null)
            {
                bool retval = defaultVal;
                // Values that do not parse, such as yes, fall back to the default; true or false
                // parse in any letter case.
                if (bool.TryParse(val.ToString(), out retval))
                {
                    return retval;
                }
            }
            return defaultVal;
        }
    }
}
