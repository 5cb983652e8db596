/*
 * Secondary view whose markup holds only an empty grid named grdHolder, and whose constructor just
 * loads that markup.
 */
using EEHx.ViewModels;
using EEHx.Views;
using EplusE.UI.MVVM;
using System.Windows;
using System.Windows.Controls;

namespace EEHx.Views
{
    /// <summary>
    /// Interaction logic for SecondView.xaml
    /// </summary>
    public partial class SecondView : UserControlBase
    {
        public SecondView()
        {
            InitializeComponent();
        }
    }
}
