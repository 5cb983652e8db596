/*
 * Each plot built from the view's data templates adds itself to a list when it loads, so
 * ResetPlots can rescale all of them at once; hyperlinks open through the system shell.
 */
using System.Windows.Controls;
using System.Windows;
using System;
using System.Windows.Navigation;
using System.Diagnostics;
using EEHx.ViewModels;
using System.Collections.Generic;
using OxyPlot.Wpf;

namespace EEHx.Views
{
    /// <summary>
    /// Interaction logic for MeasurementView.xaml
    /// </summary>
    public partial class MeasurementView
    {
        /// <summary>
        /// Stays null until the first plot loads, and nothing here removes entries.
        /// </summary>
        List<Plot> _listOxyPlots;

        public MeasurementView()
            : base()
        {
            InitializeComponent();
        }

        public void ResetPlots()
        {
            if (_listOxyPlots != null)
                foreach (var plot in _listOxyPlots)
                {
                    plot.ResetAllAxes();
                    // False redraws the plot with the reset axes without updating its data.
                    plot.InvalidatePlot(false);
                }
        }

        private void plot_Loaded(object sender, RoutedEventArgs e)
        {
            if (_listOxyPlots == null)
                _listOxyPlots = new List<Plot>();
            _listOxyPlots.Add(sender as Plot);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // On .NET Framework, Process.Start uses the shell by default, so the URI opens in the
            // system's default handler.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
