/*
 * Shows a window of actions for a file, anchored so that its top-right corner sits at a scaled
 * screen point. ShowAsPopup sets the position and calls Show, and reports any exception through
 * TalnerelMessage. Once the window is active, it moves above the point if it would cross the work
 * area's bottom. Losing focus or clicking an action hides the window, and a click also raises
 * ButtonClicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.FileBrowser
{
    public partial class PopupDropboxFile : Window
    {
        public event EventHandler ButtonClicked;

        #region CONSTRUCTOR
        public PopupDropboxFile()
        {
            InitializeComponent();

            // Insert code required on object creation below this point.
            Loaded += new RoutedEventHandler(ThisWindowLoaded_Loaded);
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

                // Subtracting Width puts the window left of the point: x 400, DpiFactor 1 and
                // Width 180 give Left 220.
                var posX = x * Utils.DpiFactor - Width;
                var posY = y * Utils.DpiFactor;

                this.Left = posX;
                this.Top = posY;

                Show();
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?PopupDropboxFile.ShowAsPopup]" + ex.Message);
            }
        }
        #endregion

        #region INTERNAL METHODS
        #endregion

        #region EVENTS
        private void MyFileActionButton_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            Hide();

            // The sender passed on is the button's Name string, not the button itself.
            ButtonClicked?.Invoke((sender as Button).Name, e);
        }

        private void ThePopupDropboxFile_Activated(object sender, EventArgs e)
        {
            if (Top + Height > SystemParameters.WorkArea.Height)
            {
                // The extra 5 leaves a small gap between the window's bottom edge and the point it
                // was opened at.
                Top = Top - Height - 5;
            }
        }

        private void ThePopupDropboxFile_Deactivated(object sender, EventArgs e)
        {
            Hide();
        }
        #endregion




    }
}
