/*
 * Gives the same popup behaviour for search-result file actions. ShowAsPopup sets the window's
 * right edge on the DPI-scaled point, activation moves it up when its bottom passes the work area,
 * and a click or loss of focus hides it. Exceptions while positioning or showing are passed to the
 * main window's TalnerelMessage instead of propagating.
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
    ///     Interaction logic for PopupSearchFile.xaml
    /// </summary>
    public partial class PopupSearchFile : Window
    {
        public PopupSearchFile()
        {
            InitializeComponent();

            Loaded += ThisWindowLoaded_Loaded;
        }

        private void ThisWindowLoaded_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void ShowAsPopup(double x, double y)
        {
            try
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                double dpiFactor = Utils.DpiFactor;

                double left = x * dpiFactor - Width;
                double top = y * dpiFactor;

                Left = left;
                Top = top;

                Show();
            }
            catch (Exception vEx)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?PopupSearchFile.ShowAsPopup]" + vEx.Message);
            }
        }

        private void MyFileActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Hiding first means the popup is already gone when the ButtonClicked handlers run.
            Hide();

            if (ButtonClicked != null)
            {
                // The sender passed on is the button's Name string, not the button itself.
                ButtonClicked((sender as Button).Name, e);
            }
        }

        private void ThePopupSearchFile_Activated(object sender, EventArgs e)
        {
            if (Top + Height > SystemParameters.WorkArea.Height)
            {
                // The extra 5 units leave a small gap between the moved popup and the point.
                Top = Top - Height - 5;
            }
        }

        private void ThePopupSearchFile_Deactivated(object sender, EventArgs e)
        {
            // Clicking anywhere else dismisses the popup but keeps the instance for the next
            // ShowAsPopup.
            Hide();
        }

        public event EventHandler ButtonClicked;
    }
}
