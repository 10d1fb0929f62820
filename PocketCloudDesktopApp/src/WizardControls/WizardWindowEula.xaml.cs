using System.Windows;

namespace PocketCloudDesktopApp.WizardControls
{
    /// <summary>
    /// Interaction logic for WizardWindowEula.xaml: shows the licence agreement; Back closes it.
    /// </summary>
    public partial class WizardWindowEula : Window
    {
        public WizardWindowEula()
        {
            InitializeComponent();
        }

        public void LoadLicense01()
        {
            Title = Properties.Resources.Lbl_EULA;
            MyLicense.Text = Properties.Resources.Inf_EndLicense;
        }

        private void MyBack_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
