/*
 * Main application window whose constructor passes two fixed flags to WindowBase and loads its
 * markup.
 */
using EEHx.ViewModels;
using EEHx.Views;
using EEHxComm;
using System.Windows;
using EplusE.UI.MVVM;


namespace EEHx
{
    public partial class MainWindow : WindowBase
    {
        public MainWindow() : base(true,false)
        {
            InitializeComponent();
        }
    }
}
