/*
 * The General settings page shows the account email, device name, launch option and subscription
 * status, and offers premium purchase, sign-out and the download page. Loaded fills the fields,
 * subscribes to the premium info event and starts the premium and remote-wake info tasks. The
 * event handler refreshes the three subscription lines on the UI thread, and Unloaded removes the
 * subscription. Changing the launch box marks the settings modified and enables Apply, and
 * VerifyControlsToSave writes the box back.
 */
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Properties;
using AetherServiceLib;
using System.Windows.Controls;
using System.Windows;
using PocketCloudDesktopApp.Miscellaneous;
using System;
using System.Diagnostics;
using System.ComponentModel;

namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    /// Interaction logic for SettingsControlGeneral.xaml
    /// </summary>
    public partial class SettingsControlGeneral : UserControl
    {
        public SettingsControlGeneral()
        {
            InitializeComponent();
            Loaded += SettingsControlGeneral_Loaded;
            Unloaded += SettingsControlGeneral_Unloaded;
        }

        void MiscellStuff_PremiumInfoObtained(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The premium info event can arrive from a background task, so the text update is
            // queued on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowPremiumInfo();
            }));
        }

        void ShowPremiumInfo()
        {
            // The three lines are copied as they are from the shared MiscellStuff instance;
            // nothing here formats them.
            MySubscriptionStatus1.Text = MainWindow.TheMainWindow.TheMiscellStuff.SubscriptionStatus1;
            MySubscriptionStatus2.Text = MainWindow.TheMainWindow.TheMiscellStuff.SubscriptionStatus2;
            MySubscriptionStatus3.Text = MainWindow.TheMainWindow.TheMiscellStuff.SubscriptionStatus3;
        }

        /// <summary>
        /// Subscribes before requesting the premium information so the reply event is not missed.
        /// Each Loaded adds the handler again and Unloaded removes it; any failure leaves the
        /// fields as they are.
        /// </summary>
        void SettingsControlGeneral_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                MainWindow.TheMainWindow.TheMiscellStuff.PremiumInfoObtained += MiscellStuff_PremiumInfoObtained;
                MyEmailAddress.Text = MiscellStuff.UserEmailDisplay;
                MyDeviceName.Text = Utils.ThisDeviceName;
                MyLaunchPocketCloud.IsChecked = MiscellStuff.LaunchApp;
                MainWindow.TheMainWindow.GetPremiumInfoTask("[SettingControl]");
                MainWindow.TheMainWindow.GetRemoteWakeInfoTask();
            }
            catch
            {

            }
        }

        void SettingsControlGeneral_Unloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.TheMiscellStuff.PremiumInfoObtained -= MiscellStuff_PremiumInfoObtained;
        }

        public bool VerifyControlsToSave()
        {
            // The value is saved without checks, and the method always returns true. A null
            // IsChecked would throw here, because this method has no catch.
            MiscellStuff.LaunchApp = MyLaunchPocketCloud.IsChecked.Value;
           
            return true;
        }

        private void MyGoPremium_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.OpenPremiumPurchaseWindow();
        }

        private void MyLaunchPocketCloud_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
            SettingsWindow.TheSetting.EnableApply();
        }

        private void MyLearn_Click(object sender, RoutedEventArgs e)
        {
            const string MyDownloadPage = "https://appservices.example/pages/serviceandsupport/support/dlOraFW.asp?which=106&model=PocketCloud(Software%20Downloads)";
            // The same download page that the About page opens.
            Process.Start(MyDownloadPage);
        }

        private void MySignOut_Click(object sender, RoutedEventArgs e)
        {
            // Settings are closed first. Logout starts only when the state is LOGGED_IN, so in any
            // other state the click just closes settings.
            MainWindow.TheMainWindow.CloseGlobalSettings();
            if (MainWindow.TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGED_IN)
            {
                MainWindow.TheMainWindow.LogoutTask();
            }
        }
   }
}
