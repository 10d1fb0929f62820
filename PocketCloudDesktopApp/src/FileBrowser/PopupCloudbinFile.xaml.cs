/*
 * Shows a window of file actions at a screen point, and hides it once an action is picked or focus
 * moves away. ShowAsPopup places and opens the window. The Activated handler moves it up if it
 * would pass the bottom of the work area. A button click hides the window, then raises
 * ButtonClicked. Hiding rather than closing keeps the instance reusable, because WPF cannot show a
 * closed window again.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.FileBrowser
{
    public partial class PopupCloudbinFile : Window
    {
        public event EventHandler ButtonClicked;

        #region CONSTRUCTOR
        public PopupCloudbinFile()
        {
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            this.Loaded += new RoutedEventHandler(ThisWindowLoaded_Loaded);
        }
        #endregion

        #region EVENT HANDLERS
        private void ThisWindowLoaded_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void ShowAsPopup(double x, double y)
        {
            try
            {
                WindowStartupLocation = WindowStartupLocation.Manual;

                // The window's right edge lands on the scaled point: x 500 with DpiFactor 1.25 and
                // Width 200 gives Left 425.
                var posX = x * Utils.DpiFactor - this.Width;
                var posY = y * Utils.DpiFactor;

                this.Left = posX;
                this.Top = posY;

                this.Show();
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?PopupCloudbinFile.ShowAsPopup]" + ex.Message);
            }
        }
        #endregion

        #region INTERNAL METHODS
        #endregion

        #region EVENTS
        private void MyFileActionButton_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            this.Hide();

            // Subscribers receive the clicked button's Name as sender, so that string identifies
            // the chosen action.
            ButtonClicked?.Invoke((sender as Button).Name, e);
        }

        private void ThePopupCloudbinFile_Activated(object sender, EventArgs e)
        {
            if (this.Top + this.Height > SystemParameters.WorkArea.Height)
            {
                this.Top = this.Top - this.Height - 5;
            }
        }
        #endregion

        #region EVENTS
        private void ThePopupCloudbinFile_Deactivated(object sender, EventArgs e)
        {
            this.Hide();
        }
        #endregion
    }
}
