/*
 * Offers folder actions in a window that ShowAsPopup opens with its right edge at the point's x
 * value scaled by Utils.DpiFactor. A click on any button wired to MyFolderActionButton_Click hides
 * the window, then raises ButtonClicked with that button's Name as sender. Activation moves the
 * window above the point when it would run below the work area, and deactivation hides it for
 * later reuse.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.FileBrowser
{
    public partial class PopupComputerFolder : Window
    {
        public event EventHandler ButtonClicked;

        #region CONSTRUCTOR
        public PopupComputerFolder()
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
            WindowStartupLocation = WindowStartupLocation.Manual;

            var posX = x * Utils.DpiFactor - this.Width;
            var posY = y * Utils.DpiFactor;

            this.Left = posX;
            this.Top = posY;

            // No exception is caught here, so a failure in Show reaches the caller.
            this.Show();
        }
        #endregion

        #region INTERNAL METHODS
        private void CloseActionPanel()
        {
            this.Hide();
        }
        #endregion

        #region EVENTS
        private void MyFolderActionButton_Click(object sender, RoutedEventArgs e)
        {
            CloseActionPanel();

            ButtonClicked?.Invoke((sender as Button).Name, e);
        }
        #endregion

        #region EVENTS
        private void ThePopupComputerFolder_Activated(object sender, EventArgs e)
        {
            // Only the bottom overflow is checked; a window that fits is left where ShowAsPopup
            // put it.
            if (this.Top + this.Height > SystemParameters.WorkArea.Height)
            {
                this.Top = this.Top - this.Height - 5;
            }
        }

        private void ThePopupComputerFolder_Deactivated(object sender, EventArgs e)
        {
            // Clicking elsewhere dismisses the popup without raising ButtonClicked.
            this.Hide();
        }
        #endregion
    }
}
