/*
 * Shows a small folder-action window beside a screen point and reports which button was pressed.
 * ShowAsPopup places and shows it. Activation moves it above the point when it would run past the
 * work area. A button click or loss of focus hides the window rather than closing it, so the same
 * instance can be shown again.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using PocketCloudDesktopApp.Miscellaneous;

#endregion

namespace PocketCloudDesktopApp.FileBrowser
{
    /// <summary>
    ///     Interaction logic for PopupGenericFolder.xaml
    /// </summary>
    public partial class PopupGenericFolder : Window
    {
        public PopupGenericFolder()
        {
            InitializeComponent();

            Loaded += ThisWindowLoaded_Loaded;
        }

        private void ThisWindowLoaded_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void ShowAsPopup(double x, double y)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            double dpiFactor = Utils.DpiFactor;

            // The right edge lands on the DPI-scaled point: x 400, factor 1.25 and Width 200 give
            // Left 300.
            double left = x * dpiFactor - Width;
            double top = y * dpiFactor;

            Left = left;
            Top = top;

            Show();
        }

        private void CloseActionPanel()
        {
            Hide();
        }

        private void MyFolderActionButton_Click(object sender, RoutedEventArgs e)
        {
            CloseActionPanel();

            if (ButtonClicked != null)
            {
                // Subscribers receive the clicked button's Name string as sender and use it to
                // tell the buttons apart.
                ButtonClicked((sender as Button).Name, e);
            }
        }

        private void ThePopupComputerFolder_Activated(object sender, EventArgs e)
        {
            // With Top 900, Height 200 and a work area 1040 high, the bottom at 1100 overflows, so
            // Top becomes 695 and the popup sits above the point.
            if (Top + Height > SystemParameters.WorkArea.Height)
            {
                Top = Top - Height - 5;
            }
        }

        private void ThePopupGenericFolder_Deactivated(object sender, EventArgs e)
        {
            CloseActionPanel();
        }

        public event EventHandler ButtonClicked;
    }
}
