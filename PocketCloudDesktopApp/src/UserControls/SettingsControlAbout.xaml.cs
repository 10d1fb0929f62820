/*
 * The About page of the settings shows a fixed version string, checks for an upgrade on request,
 * opens the download page and shows the license in a wizard window. The update check asks
 * UpdateApp first and offers to start the upgrade task only when one is available and the user
 * answers Yes. Exceptions from the check are passed to the main window's message method.
 */
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Properties;
using System.Windows.Controls;
using System.Windows;
using System.Diagnostics;
using System;
using PocketCloudDesktopApp.WizardControls;
using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    /// Interaction logic for SettingsControlAbout.xaml
    /// </summary>
    public partial class SettingsControlAbout : UserControl
    {
        /// <summary>
        /// Holds the last license window opened from this page, so a second click closes it before
        /// making a new one and at most one stays open.
        /// </summary>
        WizardWindowEula m_wizEula;
  
        public SettingsControlAbout()
        {
            InitializeComponent();
            VersionText.Text = "2.8.37";
        }

        private void MyCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An exception from the check or from starting the upgrade skips the status update
                // below, so the status text keeps its previous value.
                if (UpdateApp.IsUpgradeAvailable())
                {
                    MyCheckUpdateStatus.Text = Properties.Resources.Inf_NewVersion;
                    MessageBoxResult result = MessageBox.Show(Properties.Resources.Inf_Upgrade, Properties.Resources.Lbl_PocketCloud, MessageBoxButton.YesNo);
                    if(result == MessageBoxResult.Yes)
                    {
                        UpdateApp.BeginUpgradeTask();
                    }
                }
                else
                {
                    MyCheckUpdateStatus.Text = Properties.Resources.Inf_HaveLatestVersion;
                    // Only the up-to-date case turns the status green; the new-version text keeps
                    // its default colour.
                    MyCheckUpdateStatus.Foreground = System.Windows.Media.Brushes.Green;
                }
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?MyCheckUpdate_Click] " + ex.Message);
            }
        }

        private void MyUpdateButton_Click(object sender, RoutedEventArgs e)
        {

        }
        
        private void MyLearn_Click(object sender, RoutedEventArgs e)
        {
            const string MyDownloadPage = "https://appservices.example/pages/serviceandsupport/support/dlOraFW.asp?which=106&model=PocketCloud(Software%20Downloads)";
            // Process.Start with a URL hands it to the shell, which opens it in the default
            // browser.
            Process.Start(MyDownloadPage);
        }

        private void MyEULA_Click(object sender, RoutedEventArgs e)
        {
            if (m_wizEula != null)
            {
                m_wizEula.Close();
            }
            m_wizEula = new WizardWindowEula();
            // The back button gets a close caption because this wizard window is shown on its own
            // here, not as a step in a sequence.
            m_wizEula.MyBack.Content = Properties.Resources.Lbl_UppercaseClose;
            m_wizEula.LoadLicense01();
            m_wizEula.Show();
        }

    }
}
