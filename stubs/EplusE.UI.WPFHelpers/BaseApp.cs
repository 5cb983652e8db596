/*
 * Stand-in for the outside EplusE WPF helper library: the application base with error handling
 * on the UI thread and helpers that run code there.
 */
using System;
using System.Windows;

namespace EplusE.UI.WPFHelpers
{
    public class BaseApp : Application
    {
        public static BaseApp Instance => Current as BaseApp;

        public BaseApp()
        {
            DispatcherUnhandledException += (sender, e) => e.Handled = HandleError(e.Exception);
        }

        /// <summary>
        /// Called for an unhandled exception on the UI thread; returning true marks it handled.
        /// </summary>
        protected virtual bool HandleError(Exception ex)
        {
            return false;
        }

        /// <summary>
        /// Runs the action now when called on the UI thread (or with no application), else queues it there.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            var dispatcher = Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        public static void CheckInvokeOnUI(Action action)
        {
            var dispatcher = Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }
    }

    public static class MBoxManager
    {
        public static void ShowError(string text)
        {
            MessageBox.Show(text, AppHelper.GetAppName(), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static bool AskYesNo(string text, string caption, Window owner)
        {
            var result = owner == null
                ? MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(owner, text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return result == MessageBoxResult.Yes;
        }
    }
}
