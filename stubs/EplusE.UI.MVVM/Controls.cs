/*
 * Stand-in for the outside EplusE MVVM library: the window and user control bases of the views.
 */
using System.Windows;
using System.Windows.Controls;

namespace EplusE.UI.MVVM
{
    public class WindowBase : Window
    {
        public WindowBase(bool showInTaskbar, bool topmost)
        {
            ShowInTaskbar = showInTaskbar;
            Topmost = topmost;
        }
    }

    public class UserControlBase : UserControl
    {
    }
}
