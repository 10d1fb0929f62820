using System.Windows;

namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    /// Interaction logic for PremiumTour.xaml: tells what premium adds and leads to the purchase.
    /// </summary>
    public partial class PremiumTour : Window
    {
        public PremiumTour()
        {
            InitializeComponent();
            Title = Properties.Resources.Lbl_TakeATour;
            MyTourText.Text = Properties.Resources.Inf_TakeTourLearnMore;
        }

        private void MyUpgrade_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.OpenPremiumPurchaseWindow();
            Close();
        }

        private void MyClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
