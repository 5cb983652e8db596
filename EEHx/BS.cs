/*
 * Bootstrapper that exposes one shared VMLocator both statically and through an instance property.
 * Initialize must run at startup: it initializes the locator base, then creates the locator on
 * first access and calls Init on it.
 */
using EEHx.ViewModels;
using EplusE;
using EplusE.UI.MVVM;
using System;
using EplusE.UI.WPFControls;
using EplusE.UI.WPFHelpers;

namespace EEHx
{
    public class BS : RootStrapperBase
    {
        public VMLocator Locator
        {
            get { return StaticLocator; }
        }

        public static VMLocator StaticLocator
        {
            get {
                // Checked once outside the lock so later reads skip locking, and again inside so
                // two threads cannot both create a locator.
                if (_Locator == null || !(_Locator is VMLocator) )
                {
                    lock (_LockObject)
                    {
                        if (_Locator == null)
                        {
                            _Locator = new VMLocator();
                        }
                    }
                }
                return _Locator as VMLocator;
            }
        }

        #region public static void Initialize()
        public static void Initialize()
        {
            ViewModelLocatorBase.Initialize();
            StaticLocator.Init();
        }
        #endregion public static void Initialize()

        #region public static void DisplayError(string message, Exception ex)
        public static void DisplayError(string message, Exception ex)
        {
            MBoxManager.ShowError(message ?? ex?.Message);
        }
        #endregion public static void DisplayError(string message, Exception ex)
    }
}
