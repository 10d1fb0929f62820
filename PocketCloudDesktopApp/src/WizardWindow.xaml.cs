using System;
using System.Threading.Tasks;
using System.Windows;
using AetherServiceLib;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;
using PocketCloudDesktopApp.WizardControls;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for WizardWindow.xaml: the first-run wizard (welcome, licence, setting up
    /// the connection) and the sign-in page. One page is visible at a time.
    /// </summary>
    public partial class WizardWindow : Window
    {
        private static WizardWindow s_TheWizard;
        private WizardWindowEula m_Eula;

        public WizardWindow()
        {
            InitializeComponent();
            s_TheWizard = this;
        }

        /// <summary>
        /// The wizard created last; its pages move it on to the next page.
        /// </summary>
        public static WizardWindow TheWizard
        {
            get { return s_TheWizard; }
            set { s_TheWizard = value; }
        }

        /// <summary>
        /// Shows the wizard again; false once it has been closed and cannot be shown any more.
        /// </summary>
        public bool ShowMe()
        {
            try
            {
                Show();
                Activate();
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The first-run pages keep ConfigureOnProgress set: until the connection is set up, login
        /// states do not move the app, and closing the wizard ends it.
        /// </summary>
        public void Show01MainPage()
        {
            MiscellStuff.ConfigureOnProgress = true;
            ShowPage(MyPage01);
        }

        public void Show02EULA()
        {
            MiscellStuff.ConfigureOnProgress = true;
            ShowPage(MyPage02);
        }

        public void Show03CnxConfigure()
        {
            RunConnectionTask(() => ConfigApp.ConfigureServices(false));
        }

        public void Show03CnxRundiagnostics()
        {
            RunConnectionTask(() => ConfigApp.IsPocketCloudGoodHealth());
        }

        public void Show06SigInReturn()
        {
            MiscellStuff.ConfigureOnProgress = false;
            // Back here after a refused login, the page says why.
            MySignInError.Text = (MainWindow.TheMainWindow.TheMiscellStuff.LoginStatus == ILoginStatus.LOGINERR_INVALID_CREDS)
                ? Properties.Resources.Inf_InvalidCredentials : "";
            MyEmail.Text = MiscellStuff.UserEmailDisplay;
            ShowPage(MyPage06);
        }

        private void ShowPage(UIElement page)
        {
            MyPage01.Visibility = Visibility.Collapsed;
            MyPage02.Visibility = Visibility.Collapsed;
            MyPage03.Visibility = Visibility.Collapsed;
            MyPage06.Visibility = Visibility.Collapsed;
            page.Visibility = Visibility.Visible;
            ShowMe();
        }

        /// <summary>
        /// Sets up or checks the connection on a task. Once it is good: a first run starts the
        /// app anew, past the wizard; a signed-in user goes back to the app; else the sign-in page
        /// follows. A failure lists what failed and offers the repair.
        /// </summary>
        private void RunConnectionTask(Func<bool> configure)
        {
            MiscellStuff.ConfigureOnProgress = true;
            MyCnxStatus.Text = Properties.Resources.Inf_TroubleShootingInProgress;
            MyCnxRepair.Visibility = Visibility.Collapsed;
            ShowPage(MyPage03);
            MyCnxWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);
            Task.Factory.StartNew(() =>
            {
                bool ready = configure();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MyCnxWaitCircle.DisableSpinner();
                    if (!ready)
                    {
                        MyCnxStatus.Text = string.Join(Environment.NewLine, ConfigApp.StatusMsg);
                        MyCnxRepair.Visibility = Visibility.Visible;
                        return;
                    }
                    MiscellStuff.ConfigureOnProgress = false;
                    if (MiscellStuff.UpdateFirstTimeFlag)
                    {
                        MainWindow.TheMainWindow.SetHasBeenUsed();
                    }
                    else if (MainWindow.TheMainWindow.TheMiscellStuff.LoginState == ILoginState.LOGGED_IN)
                    {
                        Close();
                        MainWindow.TheMainWindow.OpenUpApp();
                    }
                    else
                    {
                        Show06SigInReturn();
                    }
                }));
            });
        }

        private void MyCnxRepair_Click(object sender, RoutedEventArgs e)
        {
            RunConnectionTask(() => ConfigApp.ConfigureServices(true));
        }

        private void MyReadEula_Click(object sender, RoutedEventArgs e)
        {
            if (m_Eula != null)
            {
                m_Eula.Close();
            }
            m_Eula = new WizardWindowEula();
            m_Eula.LoadLicense01();
            m_Eula.Show();
        }

        private void MyAgree_Click(object sender, RoutedEventArgs e)
        {
            Show03CnxConfigure();
        }

        private void MyDecline_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.TheMainWindow.ShutdownForced();
        }

        /// <summary>
        /// Closing during the first run or while the connection is being set up ends the app;
        /// otherwise the wizard only hides, and the tray icon brings it back.
        /// </summary>
        private void MyClose_Click(object sender, RoutedEventArgs e)
        {
            if (MiscellStuff.ConfigureOnProgress)
            {
                MainWindow.TheMainWindow.ShutdownForced();
                return;
            }
            Hide();
        }

        /// <summary>
        /// The sign-in service turns what was entered into the user id and tokens; setting the
        /// access code on MiscellStuff raises AuthCodeObtained, upon which the main window logs in
        /// with them. The login state then closes this wizard or brings it back.
        /// </summary>
        private void MySignIn_Click(object sender, RoutedEventArgs e)
        {
            string userId;
            string accessToken;
            string refreshToken;
            if (!SignIn.SignInService.SignIn(MyEmail.Text, MyPassword.Password, out userId, out accessToken, out refreshToken))
            {
                MySignInError.Text = Properties.Resources.Err_LoginFailed;
                return;
            }
            MySignInError.Text = "";
            MiscellStuff.IsKeepSignedIn = MyKeepSignedIn.IsChecked == true;
            MainWindow.TheMainWindow.SaveKeepSignedInViaService();
            MiscellStuff.UserEmailCurrent = userId;
            MainWindow.TheMainWindow.TheMiscellStuff.RefreshCode = refreshToken;
            MainWindow.TheMainWindow.TheMiscellStuff.AuthCode = accessToken;
        }
    }
}
