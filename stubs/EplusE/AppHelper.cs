/*
 * Stand-in for the EplusE framework's application helpers: name, version and shutdown flag.
 */
using System.Linq;
using System.Reflection;

namespace EplusE
{
    public static class AppHelper
    {
        private static volatile bool _IsShuttingDown;

        private static Assembly App => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        public static string GetAppName()
        {
            return App.GetName().Name;
        }

        /// <summary>
        /// The version with the given prefix and number of fields, e.g. "V1.0.0.0".
        /// </summary>
        public static string GetAppVersionString(string prefix, int fields)
        {
            var version = App.GetName().Version;
            int[] parts = { version.Major, version.Minor, version.Build, version.Revision };
            return prefix + string.Join(".", parts.Take(fields).Select(p => p < 0 ? 0 : p));
        }

        public static void SetIsShuttingDown()
        {
            _IsShuttingDown = true;
        }

        public static bool IsShuttingDown()
        {
            return _IsShuttingDown;
        }
    }
}
