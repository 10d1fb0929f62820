/*
 * Displays folder actions in a window positioned from a screen point by ShowAsPopup. There, x and
 * y are multiplied by Utils.DpiFactor and x is reduced by the window's Width. Activation shifts
 * the window upward if it would overflow the work area height. A button click hides the window
 * through CloseActionPanel, then raises ButtonClicked with the button's Name. Deactivation also
 * hides the window, so the instance stays reusable.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.FileBrowser
{
    public partial class PopupDropboxFolder : Window
    {
        public event EventHandler ButtonClicked;

        #region CONSTRUCTOR
        public PopupDropboxFolder()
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
            WindowStartupLocation = WindowStartupLocation.Manual;

            var posX = x * Utils.DpiFactor - this.Width;
            // y is only scaled, so the window's top starts at the point unless the Activated
            // handler moves it.
            var posY = y * Utils.DpiFactor;

            this.Left = posX;
            this.Top = posY;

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

            // Any button wired to this handler reports its own Name, which lets one event carry
            // every folder action.
            ButtonClicked?.Invoke((sender as Button).Name, e);
        }
        #endregion

        #region EVENTS
        private void ThePopupDropboxFolder_Activated(object sender, EventArgs e)
        {
            if (this.Top + this.Height > SystemParameters.WorkArea.Height)
            {
                // Example: Top 600, Height 250 and work area height 800 give 850 > 800, so Top
                // becomes 345.
                this.Top = this.Top - this.Height - 5;
            }
        }

        private void ThePopupDropboxFolder_Deactivated(object sender, EventArgs e)
        {
            this.Hide();
        }
        #endregion
    }
}
