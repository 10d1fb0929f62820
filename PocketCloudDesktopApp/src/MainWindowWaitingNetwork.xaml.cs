/*
 * Shows a two-line message overlay until its owner hides it, and opens a support page from its
 * button.
 */
namespace PocketCloudDesktopApp
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Sockets;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for MainWindowWaitingNetwork.xaml
    /// </summary>
    public partial class MainWindowWaitingNetwork : UserControl
    {
        public MainWindowWaitingNetwork()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overwrites both headers on every call, so callers pass both lines even when only one
        /// changes.
        /// </summary>
        public void ShowMe(string msg1, string msg2)
        {
            this.MyMsgHeader1.Text = msg1;
            this.MyMsgHeader2.Text = msg2;
            this.Visibility = Visibility.Visible;
        }

        public void HideMe()
        {
            // Hidden keeps the control's layout space, so neighbouring elements don't shift when
            // it disappears.
            this.Visibility = Visibility.Hidden; 
        }

        void MyLearn_Click(object sender, RoutedEventArgs e)
        {
            // Hands the support page address to Process.Start.
            Process.Start("http://support.example/home");
        }
    }
}
