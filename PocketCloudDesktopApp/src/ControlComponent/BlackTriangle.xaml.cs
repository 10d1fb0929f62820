using System.Windows;

namespace PocketCloudDesktopApp.ControlComponent
{
    /// <summary>
    /// Interaction logic for BlackTriangle.xaml: the pointer between the main window and a side
    /// window. VisibleRight is for a side window on the right of the main window (the pointer
    /// points left at it), VisibleLeft for one on its left.
    /// </summary>
    public partial class BlackTriangle : Window
    {
        public BlackTriangle()
        {
            InitializeComponent();
        }

        public void VisibleLeft()
        {
            MyPointLeft.Visibility = Visibility.Collapsed;
            MyPointRight.Visibility = Visibility.Visible;
        }

        public void VisibleRight()
        {
            MyPointRight.Visibility = Visibility.Collapsed;
            MyPointLeft.Visibility = Visibility.Visible;
        }

        public void VisibleNone()
        {
            MyPointLeft.Visibility = Visibility.Collapsed;
            MyPointRight.Visibility = Visibility.Collapsed;
        }
    }
}
