/*
 * Presents actions for a computer file in a window opened at a screen point. ShowAsPopup sets Left
 * and Top from the point and shows the window. It reports any exception through TalnerelMessage
 * instead of throwing it. On activation, the window flips above the point if it would extend past
 * the work area height. Deactivation or a button click hides the window, and a click then raises
 * ButtonClicked with the button's Name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.FileBrowser
{
    public partial class PopupComputerFile : Window
    {
        public event EventHandler ButtonClicked;

        #region CONSTRUCTOR
        public PopupComputerFile()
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

                var posX = x * Utils.DpiFactor - this.Width;
                var posY = y * Utils.DpiFactor;

                this.Left = posX;
                this.Top = posY;

                this.Show();
            }
            catch (Exception ex)
            {
                // The bracketed tag names the method, so the reported message shows where the
                // failure happened.
                MainWindow.TheMainWindow.TalnerelMessage("[?PopupComputerFile.ShowAsPopup]" + ex.Message);
            }
        }
        #endregion

        #region INTERNAL METHODS
        #endregion

        #region EVENTS
        private void MyFileActionButton_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            CloseActionPanel();

            // Hiding first means the popup is already out of the way when subscribers act on the
            // chosen action.
            ButtonClicked?.Invoke((sender as Button).Name, e);
        }
        #endregion

        #region INTERNAL METHODS
        private void CloseActionPanel()
        {
            this.Hide();
        }
        #endregion

        #region EVENTS
        private void ThePopupComputerFile_Activated(object sender, EventArgs e)
        {
            if (this.Top + this.Height > SystemParameters.WorkArea.Height)
            {
                // Top 700, Height 150 and work area height 800 give 850 > 800, so Top becomes 545
                // and the bottom sits 5 units above the original point.
                this.Top = this.Top - this.Height - 5;
            }
        }

        private void ThePopupComputerFile_Deactivated(object sender, EventArgs e)
        {
            this.Hide();
        }
        #endregion
    }
}
