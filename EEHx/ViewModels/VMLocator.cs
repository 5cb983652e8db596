/*
 * Creates the view models with their views, puts a view into the main window and opens the log
 * settings dialog.
 */
using System.Collections.Generic;
using System.Windows;
using EEHx.Views;
using EEHxComm;
using EplusE.UI.MVVM;

namespace EEHx.ViewModels
{
    public class VMLocator : ViewModelLocatorBase
    {
        /// <summary>
        /// Each view model with its view, indexed by the number SwitchToView takes.
        /// </summary>
        private readonly List<(ViewModelBase VM, FrameworkElement View)> _Views = new List<(ViewModelBase, FrameworkElement)>();

        public ViewModelBase CurVM { get; private set; }

        public void Init()
        {
            _Views.Add((new MeasurementVM(), new MeasurementView()));
        }

        public void SwitchToView(int index)
        {
            var (vm, view) = _Views[index];
            view.DataContext = vm;
            vm.TheView = view;
            vm.OnViewLoading();
            Application.Current.MainWindow.Content = view;
            vm.OnViewLoaded();
            CurVM = vm;
        }

        /// <summary>
        /// Lets the user edit a copy of the settings; returns the copy on OK and null on Cancel.
        /// </summary>
        public CSVSettings ShowSettingsDialog(CSVSettings settings, EEHxDevice device)
        {
            CSVSettings copy = CSVSettings.FromOtherInstance(settings);
            var dialog = new LogSettingsView(copy, device) { Owner = Application.Current.MainWindow };
            return dialog.ShowDialog() == true ? copy : null;
        }
    }
}
