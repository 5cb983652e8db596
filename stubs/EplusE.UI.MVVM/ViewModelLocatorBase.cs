/*
 * Stand-in for the outside EplusE MVVM library: the base of the program's view model locator,
 * the bootstrapper that holds it, and the dispatcher helper that Initialize prepares.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using EplusE.UI.MVVM.Threading;

namespace EplusE.UI.MVVM
{
    public abstract class ViewModelLocatorBase
    {
        /// <summary>
        /// Binds the dispatcher helper to the UI thread; call it on that thread at startup.
        /// </summary>
        public static void Initialize()
        {
            DispatcherHelper.UIDispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        }
    }
}

namespace EplusE.UI.MVVM.Threading
{
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; internal set; }

        public static DispatcherOperation RunAsync(Action action, DispatcherPriority priority)
        {
            return (UIDispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(action, priority);
        }
    }
}

namespace EplusE.UI.WPFControls
{
    public abstract class RootStrapperBase
    {
        protected static EplusE.UI.MVVM.ViewModelLocatorBase _Locator;
        protected static readonly object _LockObject = new object();
    }
}
