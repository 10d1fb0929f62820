/*
 * Shows or hides an overlay when its owner asks; its button opens a premium tour window, closing
 * any tour this control opened earlier so repeated clicks replace the window rather than stack
 * copies.
 */
namespace PocketCloudDesktopApp
{
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Sockets;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Threading;

    using PocketCloudDesktopApp.UserControls;

    /// <summary>
    /// Interaction logic for MainWindowWaitingPresenceFirst.xaml
    /// </summary>
    public partial class MainWindowWaitingPresenceFirst : UserControl
    {
        /// <summary>
        /// Last tour this control opened, null before the first click; not cleared when the user
        /// closes that window.
        /// </summary>
        PremiumTour m_tour = null;
        public MainWindowWaitingPresenceFirst()
        {
            InitializeComponent();
        }

        public void ShowMe()
        {
            this.Visibility = Visibility.Visible;
        }

        public void HideMe()
        {
            this.Visibility = Visibility.Hidden;
        }

        void MyLearn_Click(object sender, RoutedEventArgs e)
        {
            if( m_tour != null ) 
            { 
                m_tour.Close(); 
            }
            m_tour = new PremiumTour();
            m_tour.Show();
            
            // Switching Topmost on and then off brings the new window to the front once without
            // keeping it above other windows.
            m_tour.Topmost = true;
            m_tour.Topmost = false;
        }
    }
}
