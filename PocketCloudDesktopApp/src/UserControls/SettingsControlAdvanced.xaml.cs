/*
 * The Advanced settings page maps VNC, sleep and remote-wake options to static MiscellStuff
 * settings. Loaded copies the stored values into the controls and subscribes to the remote-wake
 * info event, and the remote-wake group is shown or collapsed from the shared IsRemoteWakeFeasible
 * flag. Each edit marks the settings modified and enables Apply in the settings window.
 * VerifyControlsToSave writes the controls back, and it shows a message and returns false when the
 * VNC port is malformed or nothing is listening on it.
 */
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Properties;
using System.Windows.Controls;
using System.Windows;
using System;
using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    /// Interaction logic for SettingsControlAdvanced.xaml
    /// </summary>
    public partial class SettingsControlAdvanced : UserControl
    {
        public SettingsControlAdvanced()
        {
            InitializeComponent();
            Loaded += SettingsControlAdvanced_Loaded;
            Unloaded += SettingsControlAdvanced_Unloaded;
        }

        void SettingsControlAdvanced_Loaded(object sender, RoutedEventArgs e)
        {
            MyThirdPartyVnc.IsChecked = MiscellStuff.VncChoice;
            MyVncPort.Text = MiscellStuff.VncPort;
            MyCheckInsomnia.IsChecked = MiscellStuff.DisableSleep;
            MyCheckRemoteWake.IsChecked = MiscellStuff.EnabledRemoteWake;

            // Subscribes on every Loaded event; Unloaded removes the handler again.
            MainWindow.TheMainWindow.TheMiscellStuff.RemoteWakeInfoObtained += MiscellStuff_RemoteWakeInfoObtained;
            // Showing the current flag right away covers info that arrived before the subscription
            // was made.
            ShowRemoteWakeInfo();
        }

        void SettingsControlAdvanced_Unloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.TheMiscellStuff.RemoteWakeInfoObtained -= MiscellStuff_RemoteWakeInfoObtained;
        }

        void MiscellStuff_RemoteWakeInfoObtained(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The event can be raised off the UI thread, so the visibility change is queued to the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowRemoteWakeInfo();

            }));
        }

        void ShowRemoteWakeInfo()
        {
            if (MainWindow.TheMainWindow.TheMiscellStuff.IsRemoteWakeFeasible)
            {
                MyRemoteWakeFeature.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                MyRemoteWakeFeature.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        
        void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            var status = Utils.IsPowerSupplyOn ? "online" : "offline";

            // Invoke blocks the calling thread until the UI thread has run the action.
            this.Dispatcher.Invoke(new Action(() =>
           {
               TakeActionForPowerManager(status);

           }));
        }
        void TakeActionForPowerManager(string propertyname)
        {
        }

        public bool VerifyControlsToSave()
        {
            try
            {
                // The VNC choice is stored before the port checks, so it stays saved even when a
                // check below rejects the save.
                MiscellStuff.VncChoice = MyThirdPartyVnc.IsChecked.Value;
                if (MyThirdPartyVnc.IsChecked.Value)
                {
                    // The port is checked only when third-party VNC is chosen; otherwise the
                    // stored port is left as it was.
                    if (!Utils.IsValidVncPort(MyVncPort.Text))
                    {
                        MessageBox.Show(Properties.Resources.Inf_InvalidVncPort, Properties.Resources.Lbl_PocketCloud);
                        return false;
                    }
                    // int.Parse runs only after the port text has passed validation. Any exception
                    // here or later goes to the catch, which reports an invalid port.
                    if (!Utils.TestPortIsListening(int.Parse(MyVncPort.Text)))
                    {
                        MessageBox.Show(Properties.Resources.Inf_VncNotListening, Properties.Resources.Lbl_PocketCloud);
                        return false;
                    }

                    MiscellStuff.VncPort = MyVncPort.Text;
                }
                MiscellStuff.DisableSleep = MyCheckInsomnia.IsChecked.Value;
                // A null IsChecked here or above throws, which also ends in the invalid-port
                // message.
                MiscellStuff.EnabledRemoteWake = (bool)MyCheckRemoteWake.IsChecked;
            }
            catch 
            {
                MessageBox.Show(Properties.Resources.Inf_InvalidVncPort, Properties.Resources.Lbl_PocketCloud);  
                return false;
            }         
            return true;
        }

        private void MyThirdPartyVnc_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
            SettingsWindow.TheSetting.EnableApply();
        }

        private void MyCheckInsomnia_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
            SettingsWindow.TheSetting.EnableApply();
        }

        /// <summary>
        /// KeyDown fires for any key, including navigation keys, so the page is marked modified
        /// even when the text does not change.
        /// </summary>
        private void MyVncPort_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
            SettingsWindow.TheSetting.EnableApply();
        }

        private void MyCheckRemoteWake_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
            SettingsWindow.TheSetting.EnableApply();
        }
    }
}
