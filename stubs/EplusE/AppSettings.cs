/*
 * Stand-in for the EplusE framework's application settings access: values come from the provider
 * that the ProviderNeeded event hands back.
 */
using System;

namespace EplusE
{
    public interface IAppSettingsProvider
    {
        string GetValue(string key);
    }

    public static class AppSettings
    {
        public static event Func<IAppSettingsProvider> ProviderNeeded;

        public static string GetValue(string key, string defaultValue = null)
        {
            string value = ProviderNeeded?.Invoke()?.GetValue(key);
            return value ?? defaultValue;
        }
    }
}
