/*
 * Hosts the settings dialog: six tab buttons switch among six settings panels, and there are OK,
 * Apply, Cancel and Reset Defaults actions. Config values are loaded into the shared
 * DataSource.MiscellStuff store when the window is constructed, and the General panel is shown
 * once the window loads. Saving goes through VerifyPages, which can stop the save and switch to
 * the failing panel; on success the folder list is written and settings are pushed through
 * MainWindow.TheMainWindow. The main window's SettingsModified flag is cleared on load and after
 * Apply, and is set by Reset Defaults when it changes a control.
 */
namespace PocketCloudDesktopApp.UserControls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using PocketCloudDesktopApp.Properties;

    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        //Declearations
        private static SettingsWindow _TheSetting = null;

        /// <summary>
        /// Static access to the most recently constructed settings window; each construction
        /// overwrites it, and it stays null until the first constructor finishes, since the
        /// assignment is the constructor's last step.
        /// </summary>
        public static SettingsWindow TheSetting
        {
            get { return _TheSetting; }
        }

        //Constructors
        public SettingsWindow()
        {
           
            // InitializeComponent must run first so the named panels and buttons exist; config
            // values are loaded here, before the Loaded handler shows the General panel.
            this.InitializeComponent();
            // A mouse press anywhere in the window starts a drag through the wrapper below.
            this.MouseDown += (_, __) => DragMove();
            this.Loaded += SettingsWindow_Loaded;
            LoadConfigValues();
            _TheSetting = this;
        }

        //Methods
        public void DragMove()
        {
            // Window.DragMove throws InvalidOperationException when the left mouse button is not
            // down, as on a right click; the empty catch discards it so the window simply stays
            // put.
            try
            {
                //Move the window
                base.DragMove();
            }
            catch
            {
            }
        }
       
        private void LoadConfigValues()
        {
            DataSource.MiscellStuff.LoadConfigValues();
        }

        //Events
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Opening the window starts from an unmodified state, whatever earlier edits left in
            // the flag.
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = false;
            ShowGeneral();
            MySettingsGeneral.Focus();
        }

        /// <summary>
        /// OK saves without the service-running check that Apply makes; if VerifyPages fails,
        /// nothing is saved and the window stays open.
        /// </summary>
        private void MyOK_Click(object sender, RoutedEventArgs e)
        {
            if (VerifyPages())
            {
                MainWindow.TheMainWindow.TheDataSourceComponent.SaveFolderList();
                MainWindow.TheMainWindow.SaveSettingsViaService();
                Close();
            }
        }

        /// <summary>
        /// Public so other code can enable Apply once a change is made; a successful Apply disables
        /// it again.
        /// </summary>
        public void EnableApply()
        {
            this.MyApply.IsEnabled = true;
        }

        private void MyApply_Click(object sender, RoutedEventArgs e)
        {

            // Apply refuses to save while the service is not running, showing a message and
            // leaving the Apply button enabled.
            if (!MainWindow.TheMainWindow.TheMiscellStuff.IsServiceRunning)
            {
                string strWarning = Properties.Resources.Inf_FailedSaveChanges;
                MessageBox.Show(strWarning, Properties.Resources.Lbl_PocketCloud);
                return;
            }
            if (VerifyPages())
            {
                MainWindow.TheMainWindow.TheDataSourceComponent.SaveFolderList();
                MainWindow.TheMainWindow.SaveSettingsViaService();
                // Apply keeps the window open, unlike OK, so it clears the modified flag and
                // disables the button to mark the saved state.
                MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = false;
                this.MyApply.IsEnabled = false;
            }
        }

        private void CloseSettings_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MyCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Checks the General page and then the Advanced page; the first that fails becomes the
        /// only visible panel and false is returned. The Support page's return value is not used,
        /// so only the first two pages can block a save.
        /// </summary>
        private bool VerifyPages()
        {
            if (MySettingsGeneral.VerifyControlsToSave() == false)
            {
                HideAllControlPanels();
                MySettingsGeneral.Visibility = Visibility.Visible;
                return false;
            }

            if (MySettingsAdvanced.VerifyControlsToSave() == false)
            {
                    HideAllControlPanels();
                    MySettingsAdvanced.Visibility = Visibility.Visible;
                    return false;
            }

            MySettingsSupport.VerifyControlsToSave();
            return true;
        }

        //Must be done wheneveer you change form
        private void HideAllControlPanels()
        {
            MySettingsGeneral.Visibility = Visibility.Hidden;
            MySettingsFolder.Visibility = Visibility.Hidden;
            MySettingsCloudStorage.Visibility = Visibility.Hidden;
            MySettingsAdvanced.Visibility = Visibility.Hidden;
            MySettingsSupport.Visibility = Visibility.Hidden;
            MySettingsAbout.Visibility = Visibility.Hidden;


            // Every tab button is reset to a grey background and gray text; the Show and Click
            // methods then restyle only the chosen tab, with a white background and TorritixBrush
            // text.
            My01General.Background = DataSource.TalnerelImages.TorritixLightGray;
            My02Folders.Background = DataSource.TalnerelImages.TorritixLightGray;
            My03CloudStorage.Background = DataSource.TalnerelImages.TorritixLightGray;
            My04Advanced.Background = DataSource.TalnerelImages.TorritixLightGray;
            My05Support.Background = DataSource.TalnerelImages.TorritixLightGray;
            My06About.Background = DataSource.TalnerelImages.TorritixLightGray;

            My01General.Foreground = Brushes.Gray;
            My02Folders.Foreground = Brushes.Gray;
            My03CloudStorage.Foreground = Brushes.Gray;
            My04Advanced.Foreground = Brushes.Gray;
            My05Support.Foreground = Brushes.Gray;
            My06About.Foreground = Brushes.Gray;
        }

        /// <summary>
        /// Used both by the Loaded handler and by the General tab click; ShowFolderList likewise
        /// serves the Folders tab and Reset Defaults.
        /// </summary>
        private void ShowGeneral()
        {
            HideAllControlPanels();
            MySettingsGeneral.Visibility = Visibility.Visible;
            My01General.Background = Brushes.White;
            My01General.Foreground = DataSource.TalnerelImages.TorritixBrush;
        }

        private void My01General_Click(object sender, RoutedEventArgs e)
        {
            ShowGeneral();
        }

        private void ShowFolderList()
        {
            HideAllControlPanels();
            MySettingsFolder.Visibility = Visibility.Visible;
            My02Folders.Background = Brushes.White;
            My02Folders.Foreground = DataSource.TalnerelImages.TorritixBrush;
        }

        private void My02Folders_Click(object sender, RoutedEventArgs e)
        {
            ShowFolderList();
        }

        private void My03CloudStorage_Click(object sender, RoutedEventArgs e)
        {
            HideAllControlPanels();
            MySettingsCloudStorage.Visibility = Visibility.Visible;

            My03CloudStorage.Background = Brushes.White;
            My03CloudStorage.Foreground = DataSource.TalnerelImages.TorritixBrush;
        }

        private void My04Advanced_Click(object sender, RoutedEventArgs e)
        {
            HideAllControlPanels();      
            MySettingsAdvanced.Visibility = Visibility.Visible;

            My04Advanced.Background = Brushes.White;
            My04Advanced.Foreground = DataSource.TalnerelImages.TorritixBrush;
        }

        private void My05Support_Click(object sender, RoutedEventArgs e)
        {
            HideAllControlPanels();
            MySettingsSupport.Visibility = Visibility.Visible;

            My05Support.Background = Brushes.White;
            My05Support.Foreground = DataSource.TalnerelImages.TorritixBrush;
        }


        private void My06About_Click(object sender, RoutedEventArgs e)
        {
            HideAllControlPanels();
            MySettingsAbout.Visibility = Visibility.Visible;

            My06About.Background = Brushes.White;
            My06About.Foreground = DataSource.TalnerelImages.TorritixBrush;
        }

        private void MyResetDefaults_Click(object sender, RoutedEventArgs e)
        {
             // The shared settings are overwritten with defaults first, so the checks below
             // compare each control against these defaults rather than against the loaded values.
             DataSource.MiscellStuff.VncChoice = false;    //No custom application port - use RDP and or VNC       
             DataSource.MiscellStuff.VncPort  = "5900";    //Default Port for incoming VNC Connections
             DataSource.MiscellStuff.IsKeepSignedIn  = true;  //Keep signed in
             DataSource.MiscellStuff.LaunchApp  = true;  //Do Launch PocketCloudDesktopApp as Default action
             DataSource.MiscellStuff.DisableSleep  = true; // Keep Insomniac - always awake, never sleep
             DataSource.MiscellStuff.IsDebugEnable  = false; //Enable Debug Logging on local machine
             DataSource.MiscellStuff.IsRememberMe  = true;//Rember User for next time User Logs in to PocketCloudDesktopApp
             
             
             
             // IsChecked is a bool?, so a control in the null state also counts as a change, since
             // null differs from both true and false. VncPort is compared as text: a box holding
             // 5901 differs from 5900.
             bool bFoundChange = false;
             if (MySettingsGeneral.MyLaunchPocketCloud.IsChecked != DataSource.MiscellStuff.LaunchApp)
                 bFoundChange = true;
             if (MySettingsAdvanced.MyThirdPartyVnc.IsChecked != DataSource.MiscellStuff.VncChoice)
                 bFoundChange = true;
             if (MySettingsAdvanced.MyVncPort.Text != DataSource.MiscellStuff.VncPort)
                 bFoundChange = true;
             if (MySettingsAdvanced.MyCheckInsomnia.IsChecked != DataSource.MiscellStuff.DisableSleep)
                 bFoundChange = true;
            if (MySettingsSupport.MyEnableDebug.IsChecked != DataSource.MiscellStuff.IsDebugEnable)
                 bFoundChange = true;

            // A non-default folder list is reset only after the user confirms, and the Folders
            // panel is shown first so the list is visible behind the prompt. Answering No leaves
            // both the list and bFoundChange unchanged.
            if (MainWindow.TheMainWindow.TheDataSourceComponent.IsDefaultFolderList() == false)
            {
                ShowFolderList();
                string strMsg = PocketCloudDesktopApp.Properties.Resources.Inf_ResetFolderList;
                if (MessageBox.Show(strMsg, PocketCloudDesktopApp.Properties.Resources.Lbl_PocketCloud, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                {
                    MySettingsFolder.LoadDefaultFolderList();
                    bFoundChange = true;
                }
            }


            // Controls are rewritten from the defaults only when something differs, and the
            // modified flag and Apply button then mark the reset as unsaved until OK or Apply.
            if (bFoundChange == true)
            {
                MySettingsGeneral.MyLaunchPocketCloud.IsChecked = DataSource.MiscellStuff.LaunchApp;
                MySettingsAdvanced.MyThirdPartyVnc.IsChecked = DataSource.MiscellStuff.VncChoice;
                MySettingsAdvanced.MyVncPort.Text = DataSource.MiscellStuff.VncPort;
                MySettingsAdvanced.MyCheckInsomnia.IsChecked = DataSource.MiscellStuff.DisableSleep;
                MySettingsSupport.MyEnableDebug.IsChecked = DataSource.MiscellStuff.IsDebugEnable;

                MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
                EnableApply();
            }

        }
    }
}
