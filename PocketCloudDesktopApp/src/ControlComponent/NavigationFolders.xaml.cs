using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.FileBrowser;

namespace PocketCloudDesktopApp.ControlComponent
{
    /// <summary>
    /// Interaction logic for NavigationFolders.xaml: the drop-down of a browser (the folders from
    /// the computer's root down to the open one) or of the search result window (the computers
    /// searched, with their status). Choosing an entry opens that folder or shows that computer's
    /// results.
    /// </summary>
    public partial class NavigationFolders : Window
    {
        private FileBrowserUtil m_FileBrowserUtil;
        private ItemComputer m_Computer;

        public NavigationFolders()
        {
            InitializeComponent();
        }

        public void InitNavigation(FileBrowserUtil fileBrowserUtil)
        {
            m_FileBrowserUtil = fileBrowserUtil;
            m_Computer = null;
        }

        public void InitNavigation(ItemComputer computer, FileBrowserUtil fileBrowserUtil)
        {
            m_FileBrowserUtil = fileBrowserUtil;
            m_Computer = computer;
        }

        public void DisplayNavigationView()
        {
            if (m_Computer == null)
            {
                PopulateComputerList();
            }
            else
            {
                MyNavigationList.ItemsSource = m_Computer.FolderNavigation.Collection.ToList();
            }
        }

        public void PopulateComputerList()
        {
            MyNavigationList.ItemsSource = MainWindow.TheMainWindow.TheDataSourceComponent.GetSearchedComputers().Collection.ToList();
        }

        /// <summary>
        /// x and y are screen pixels, as PointToScreen gives them.
        /// </summary>
        public void DisplayView(double x, double y)
        {
            Left = x * Miscellaneous.Utils.DpiFactor;
            Top = y * Miscellaneous.Utils.DpiFactor;
            Show();
            Activate();
        }

        private void MyNavigationList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Item selected = MyNavigationList.SelectedItem as Item;
            if (selected == null)
            {
                return;
            }
            Hide();
            if (m_Computer != null)
            {
                m_FileBrowserUtil.PrepareFileFolders(selected, false);
            }
            else
            {
                m_FileBrowserUtil.DisplayedComputer = (ItemComputer)selected;
                MainWindow.TheMainWindow.MyMainWindowComputer.TheSearchResultWindow.PopulateSearchListTxn();
            }
        }

        private void NavigationFolders_Deactivated(object sender, EventArgs e)
        {
            Hide();
        }
    }
}
