/*
 * Backs the support page of the settings window. When loaded, it copies the static debug flag into
 * a checkbox, and it writes the checkbox back only when VerifyControlsToSave is called, so
 * clicking the box just marks settings as modified and enables Apply. Other buttons open the
 * diagnostic file or its folder, write system information to a file and show it in Notepad, start
 * the troubleshooting wizard, or open a support web page. The wizard and the settings window are
 * reached through static MainWindow and SettingsWindow instances.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Miscellaneous;
using PocketCloudDesktopApp.WizardControls;

namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    ///     Interaction logic for SettingsControlSupport.xaml
    /// </summary>
    public partial class SettingsControlSupport : UserControl
    {
        public SettingsControlSupport()
        {
            InitializeComponent();
            // The flag is read on Loaded, not in the constructor, so it is read again whenever the
            // control loads, replacing any unsaved checkbox state.
            Loaded += SettingsControlSupport_Loaded;
        }

        private void SettingsControlSupport_Loaded(object sender, RoutedEventArgs e)
        {
            MyEnableDebug.IsChecked = MiscellStuff.IsDebugEnable;
        }

        public bool VerifyControlsToSave()
        {
            // IsChecked is a nullable bool, so .Value assumes the box is never indeterminate; the
            // method always returns true, so this page never blocks a save.
            MiscellStuff.IsDebugEnable = MyEnableDebug.IsChecked.Value;
            return true;
        }

        private void MyOpenDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            Utils.LaunchExe(@"notepad.exe", Utils.DiagnosticFile);
        }

        private void MyEnableDebug_Click(object sender, RoutedEventArgs e)
        {
            // This only marks the settings as changed; MiscellStuff.IsDebugEnable is updated later
            // by VerifyControlsToSave.
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
            SettingsWindow.TheSetting.EnableApply();
        }

        private void MySystemInfo_Click(object sender, RoutedEventArgs e)
        {
            DisplaySystemInfoNotepad();
        }

        private void DisplaySystemInfoNotepad()
        {
            // A background thread keeps the UI responsive while system information is gathered and
            // does not keep the process running on exit.
            var th = new Thread(SystemInfoInNotepad) {IsBackground = true};
            th.Start();
        }

        private void SystemInfoInNotepad()
        {
            try
            {
                // Any exception from gathering, writing or launching is caught and dropped, so the
                // user sees no message.
                string sysInfo = Utils.GetSystemInformation();
                File.WriteAllText(Utils.SystemInfoFile, sysInfo);
                Utils.LaunchExe(@"notepad.exe", Utils.SystemInfoFile);
            }
            catch
            {
            }
        }

        private void MyRunAppWizard_Click(object sender, RoutedEventArgs e)
        {
            string message = Properties.Resources.Inf_RunningTroubleshootingWizard;
            MessageBoxResult mr = System.Windows.MessageBox.Show(message, Properties.Resources.Lbl_PocketCloud, MessageBoxButton.YesNo);
            if (mr == MessageBoxResult.No)
            {
                return;
            }

            try
            {
                // Any open wizard is closed before a new one replaces the reference.
                if (MainWindow.TheMainWindow.TheWizard != null)
                {
                    MainWindow.TheMainWindow.TheWizard.Close();
                }
                MainWindow.TheMainWindow.TheWizard = new WizardWindow();
                MainWindow.TheMainWindow.TheWizard.Show03CnxRundiagnostics();
                // The main window is hidden and settings closed only after the wizard shows; if an
                // earlier step throws, both stay open.
                MainWindow.TheMainWindow.HideMe();
                SettingsWindow.TheSetting.Close();
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?MyRunAppWizard_Click] " + ex.Message);
            }
        }

        private void MyGetSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("http://support.example/home");
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?MyGetSupport_Click] " + ex.Message);
            }
        }

        private void OpenFileLocation_Click(object sender, RoutedEventArgs e)
        {
            // If the file exists, /select makes Explorer open its folder with the file
            // highlighted; otherwise only the folder opens.
            if (File.Exists(Utils.DiagnosticFile))
            {
                Utils.LaunchExe("explorer.exe", "/select," + Utils.DiagnosticFile);
            }
            else
            {
                Utils.LaunchExe("explorer.exe", Utils.DiagnosticFileFolder);
            }
        }
    }
}
