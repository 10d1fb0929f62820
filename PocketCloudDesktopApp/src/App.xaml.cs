using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Shell;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// The program's start: one instance per user. A later start hands its command line to the running one.
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        private const string UniqueAppName = "PocketCloudDesktopApp";

        /// <summary>
        /// Command-line switch that starts the program in the connection wizard.
        /// </summary>
        private const string WizardSwitch = "-wizard";

        private static bool m_UsingWizardCmd;

        public static bool UsingWizardCmd
        {
            get { return m_UsingWizardCmd; }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            if (!SingleInstance<App>.InitializeAsFirstInstance(UniqueAppName))
            {
                return;
            }

            m_UsingWizardCmd = HasWizardSwitch(args);

            App application = new App();
            application.InitializeComponent();
            application.Run();

            SingleInstance<App>.Cleanup();
        }

        private static bool HasWizardSwitch(IList<string> args)
        {
            foreach (string arg in args)
            {
                if (String.Equals(arg, WizardSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A second start of the program opens the running one as the tray does: the main window
        /// when signed in, else the wizard.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            if (PocketCloudDesktopApp.MainWindow.TheMainWindow == null)
            {
                return false;
            }
            PocketCloudDesktopApp.MainWindow.TheMainWindow.OpenUpApp();
            return true;
        }
    }
}
