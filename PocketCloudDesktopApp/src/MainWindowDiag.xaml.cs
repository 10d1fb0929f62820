/*
 * A diagnostic log window that timestamps each message and appends it to a text box that scrolls
 * to the end. It places itself at the bottom-left of the primary screen's working area when
 * loaded. TalnerelMessage can be called from any thread because it runs the append on the text
 * box's dispatcher. Pressing a mouse button anywhere on the window drags it, and one button
 * toggles the window between a wide and a collapsed width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindowDiag.xaml
    /// </summary>
    public partial class MainWindowDiag : Window
    {
        public MainWindowDiag()
        {
            InitializeComponent();
            // Any mouse button fires MouseDown, but base.DragMove throws unless the left button is
            // pressed, which is why the wrapper below swallows exceptions.
            MouseDown += delegate { DragMove(); };
            Loaded += MainWindowDiag_Loaded;
        }

        public void DragMove()
        {
            try
            {
                base.DragMove();
            }
            catch
            {
            }
        }

        void MainWindowDiag_Loaded(object sender, RoutedEventArgs e)
        {
            Left = 0;
            // Working-area height is scaled by Utils.DpiFactor before subtracting the window
            // height; e.g. 1040 × 1.0 − 300 puts the top edge at 740.
            Top = (Screen.PrimaryScreen.WorkingArea.Height*Utils.DpiFactor) - Height;
        }

        public void TalnerelMessage(string msg)
        {
            // Invoke is synchronous, so the calling thread waits until the line has been appended.
            MyDiag.Dispatcher.Invoke(
                new Action(
                        () =>
                        {
                            AppendText(msg);
                        }));
        }

        private void AppendText(string msg)
        {
            try
            {
                // Any exception here is ignored so that logging never fails the caller.
                MyDiag.AppendText(DateTime.Now.ToLongTimeString() + ": " + msg + "\r\n");
                MyDiag.ScrollToEnd();
            }
            catch
            {
            }
        }

        private void MyClearText_Click(object sender, RoutedEventArgs e)
        {
            MyDiag.Text = "";
        }

        private void MyHideText_Click(object sender, RoutedEventArgs e)
        {
            // Only the exact widths 900 and 24 are toggled; any other width leaves the click with
            // no effect.
            if (Width == 900)
            {
                Width = 24;
            }
            else if (Width == 24)
            {
                Width = 900;
            }
        }
    }
}
