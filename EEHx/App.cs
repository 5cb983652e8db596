/*
 * Sets up application startup and shutdown. The OnStartup override records the app name and
 * version, sets every element's language to the Windows culture and keeps the app alive until
 * shutdown is requested explicitly. It then calls base.OnStartup, which raises the Startup event
 * that App.xaml routes to ApplicationStart. ApplicationStart creates and shows the main window and
 * makes closing it end the app. Once the window loads, the first view is selected; when it starts
 * to close, a current measurement view model can cancel the close.
 */
using System;
using System.Diagnostics;
using System.Windows;
using EEHx.ViewModels;
using EplusE;
using EplusE.Helper;
using EplusE.UI.WPFHelpers;
using EplusE.Log;
using System.Windows.Markup;
using System.Globalization;
using NLog;
using System.ComponentModel;

namespace EEHx
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : BaseApp
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private string _AppName;
        public string AppName { get { return _AppName; } }
      
        private string _AppInfo;
        public string AppInfo { get { return _AppInfo; } }
        public static new App Instance => Current as App;

        public App()
            : base()
        {
            // Whenever AppSettings raises ProviderNeeded, it gets a new provider that reads from
            // the configuration manager.
            AppSettings.ProviderNeeded += delegate { return new AppSettingsFromConfigurationManager(); };
        }

        protected override bool HandleError(Exception ex)
        {
            // Every error is logged, then shown with no owner window, and the method returns true
            // for every exception.
            AppLogger.Log(ex);
            BS.DisplayError(null, ex);
            return true;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            _AppName = EplusE.AppHelper.GetAppName();
            _AppInfo = EplusE.AppHelper.GetAppVersionString("V", 4);
            
            //WPFEx: Set Language to that of Windows
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // Explicit shutdown keeps the app from exiting before ApplicationStart has created and
            // assigned the main window.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
        }

        private void ApplicationStart(object sender, StartupEventArgs e)
        {

            BS.Initialize();
            
            var mainWindow = new MainWindow();
            // From here on, closing the main window ends the app.
            Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            Application.Current.MainWindow = mainWindow;
            mainWindow.ShowActivated = true;
            mainWindow.Loaded += MainWindow_Loaded;
            mainWindow.Closing += MainWindow_Closing;
            mainWindow.Show();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as MainWindow).Loaded -= MainWindow_Loaded;
            // Background priority runs the view switch only after the dispatcher has handled the
            // pending layout and rendering work for the newly loaded window.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BS.StaticLocator.SwitchToView(0);
                Application.Current.MainWindow.Activate();
            }), System.Windows.Threading.DispatcherPriority.Background);
            logger.Trace("Main window loaded");
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            logger.Trace("Main window closing");
            var vm = BS.StaticLocator.CurVM as MeasurementVM;
            // Only a MeasurementVM can veto the close; any other current view model lets the
            // window close at once.
            if (vm != null && !vm.AskClosing())
            {
                e.Cancel = true;
                return;
            }
            (sender as MainWindow).Closing -= MainWindow_Closing;
            AppHelper.SetIsShuttingDown();
        }

    }
}
