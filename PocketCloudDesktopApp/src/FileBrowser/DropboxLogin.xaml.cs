/*
 * Runs a Dropbox OAuth2 sign-in inside a WinForms WebBrowser hosted in a WPF window. On load, the
 * client builds a token-flow authorize URL and the browser navigates to it. Each completed
 * navigation goes through HandleDropboxLogin, which swaps the spinner for the browser, may close
 * at once if Dropbox is already signed in, and parses the redirect URL's fragment. With a token
 * present, it stores the access token, token type and uid on the main window, starts the login
 * task, closes the window and saves remember-me.
 */
namespace PocketCloudDesktopApp.FileBrowser
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using DropNet;
    using DropNet.Authenticators;
    using System.Windows.Forms;
    using PocketCloudDesktopApp.DataSource;

    /// <summary>
    /// Interaction logic for DropboxLogin.xaml
    /// </summary>
    public partial class DropboxLogin : Window
    {
        private DropNetClient _client;
        private System.Windows.Forms.WebBrowser dropBoxBrowser;
        /// <summary>
        /// Static, so every DropboxLogin in the process shares it: once the signed-in check returns
        /// true it stays true, and later windows skip both the check and its early close.
        /// </summary>
        private static bool isAutoLogin = false;

        public bool isClosed = true;

        public DropboxLogin()
        {
            InitializeComponent();

            this.MouseDown += (sender, e) => DragMove();

            this.Loaded += DropboxLogin_Loaded;

            DropBoxWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);

            dropBoxBrowser = new System.Windows.Forms.WebBrowser();

            dropBoxBrowser.Margin = new System.Windows.Forms.Padding(0,0,0,0);

            // The WebBrowser is shown through the form host, and its Navigated event drives the
            // whole sign-in.
            dropBoxFormHost.Child = dropBoxBrowser;

            dropBoxBrowser.Navigated += dropBoxBrowser_Navigated;

            MainWindow.TheMainWindow.TalnerelMessage("[DropboxLogin] Create a new DropBoxClient");
            _client = new DropNetClient("YOUR_DROPBOX_APP_KEY", "YOUR_DROPBOX_APP_SECRET", DropNet.DropNetClient.AuthenticationMethod.OAuth2);
        }

        /// <summary>
        /// Drops the exception that base DragMove throws when the left button is not held.
        /// </summary>
        public void DragMove()
        {
            try
            {
                base.DragMove();
            }
            catch { }
        }

        private void DropboxLogin_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // In the token flow, the access token comes back in the URL fragment of the
                // redirect, which HandleDropboxLogin parses.
                var uri = _client.BuildAuthorizeUrl(OAuth2AuthorizationFlow.Token, "https://my.cloudapp.example", null);
                MainWindow.TheMainWindow.TalnerelMessage("[DropboxLogin_Loaded] DropBoxClient BuildAuthorizeUrl[" + uri + "]");
                dropBoxBrowser.Navigate(uri);
            }
            catch
            {
                // If the URL cannot be built, the window closes first and then the error box is
                // shown.
                Close();

                System.Windows.MessageBox.Show(
                        Properties.Resources.Err_NoContactXactoServer,
                        Properties.Resources.Lbl_PocketCloud,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
            }
        }

        private void dropBoxBrowser_Navigated(object sender, System.Windows.Forms.WebBrowserNavigatedEventArgs e)
        {
            HandleDropboxLogin(e.Url);
        }

        private void HandleDropboxLogin(Uri argUrl)
        {
            try
            {
                // Every navigation reveals the browser and stops the spinner, so the first page
                // load replaces the loading view.
                this.LoadingDropBox.Visibility = System.Windows.Visibility.Collapsed;
                this.dropBoxFormHost.Visibility = System.Windows.Visibility.Visible;

                this.DropBoxWaitCircle.DisableSpinner();

                // Asks whether Dropbox is already signed in, unless a window has already seen
                // true. If it is signed in, the window closes without parsing anything.
                if (!isAutoLogin)
                {
                    isAutoLogin = MainWindow.TheMainWindow.TheAetherControlComponent.IsDropboxLoggedIn();
                    if (isAutoLogin)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Close();
                        }));
                        return;
                    }
                }

                // Only a navigation to the redirect host is parsed; other pages, including the
                // sign-out page loaded below, pass through with no effect.
                if (argUrl.Host.Contains("cloudapp.example"))
                {
                    string query = argUrl.ToString();
                    int index = query.IndexOf("#");
                    // Keeps what follows the '#'. For example,
                    // access_token=abc&token_type=bearer&uid=7 splits into three key=value parts;
                    // unknown keys are ignored and a repeated key keeps its last value.
                    if (index > 0)
                        query = query.Substring(index).Remove(0, 1);

                    string[] parts = query.Split('&');
                    string accesstoken = "";
                    string tokenType = "";
                    string uid = "";
                    foreach (string part in parts)
                    {
                        string[] keyValue = part.Split('=');
                        string key = keyValue[0];
                        string value = keyValue[1];
                        switch (key)
                        {
                            case "access_token":
                                accesstoken = value;
                                break;

                            case "token_type":
                                tokenType = value;
                                break;

                            case "uid":
                                uid = value;
                                break;
                            default:
                                break;
                        }
                    }

                    // A refused sign-in redirects with an error and no token: nothing is stored.
                    if (string.IsNullOrEmpty(accesstoken))
                    {
                        this.Dispatcher.BeginInvoke((System.Action)(() =>
                        {
                            this.Close();
                        }));
                        return;
                    }

                    try
                    {
                       // The sign-out navigation fires Navigated again, but its host fails the
                       // check above, so that pass does nothing.
                       dropBoxBrowser.Navigate("https://www.dropbox.com/logout");

                        MainWindow.TheMainWindow.TalnerelMessage("[dropBoxBrowser_DocumentCompleted] Login Successful Uid[" + uid + "] TokenType[" + tokenType + "]");
                        MainWindow.TheMainWindow.TheMiscellStuff.DropBoxAccessToken = accesstoken;
                        MainWindow.TheMainWindow.TheMiscellStuff.DropBoxTokentype = tokenType;
                        MainWindow.TheMainWindow.TheMiscellStuff.DropBoxUniqueId = uid;
                        MainWindow.TheMainWindow.DropboxLoginTask();

                        // Close is queued, so the remember-me flag and the save below still run in
                        // this call before the window closes.
                        this.Dispatcher.BeginInvoke((System.Action)(() =>
                        {
                            this.Close();
                        }));

                        PocketCloudDesktopApp.DataSource.MiscellStuff.IsRememberMe = true;

                        MainWindow.TheMainWindow.SaveDropboxRememberMeViaService();
                        
                    }
                    catch (Exception ex)
                    {
                        MainWindow.TheMainWindow.TalnerelMessage("[HandleDropboxLogin: FailedToClose - ]" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[HandleDropboxLogin: General Exception: ]" + ex.Message);
            }
        }

        private void dropboxBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Logs the full URL of each navigation passed to it.
            MainWindow.TheMainWindow.TalnerelMessage(e.Url.ToString());
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Navigates the browser to a URL built from the client's token call; the pages that
            // load go through the same Navigated handler.
            string url = _client.GetTokenAndBuildUrl("http://www.cloudapp.example");

            dropBoxBrowser.Navigate(url);
        }

        public void DisplayView()
        {
            // Set before Show, since the startup location only applies when the window is first
            // shown.
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            this.Show();
        }

        #region Dropbox login
        private void MyShutView_Click(object sender, RoutedEventArgs e)
        {
            this.isClosed = true;
            this.Close();
        }
        #endregion
    }
}
