/*
 * Stand-in for the outside EplusE WPF helper library: error logging to NLog, and the settings
 * provider that reads the program config's appSettings.
 */
using System;
using System.Configuration;

namespace EplusE.Log
{
    public static class AppLogger
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("AppLogger");

        public static void Log(Exception ex)
        {
            logger.Error(ex);
        }
    }
}

namespace EplusE.Helper
{
    public class AppSettingsFromConfigurationManager : IAppSettingsProvider
    {
        public string GetValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
