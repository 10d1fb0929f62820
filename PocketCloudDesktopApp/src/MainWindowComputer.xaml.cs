using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PocketCloudDesktopApp.ControlComponent;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.FileBrowser;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindowComputer.xaml: the list of computers and cloud storages, the
    /// search box, and the file browser and search result windows opened from them.
    /// </summary>
    public partial class MainWindowComputer : UserControl
    {
        FileBrowserWindow m_FileBrowserWindow;
        SearchResultWindow m_SearchResultWindow;
        List<FileBrowserWindowEx> m_OpenedFileBrowsers = new List<FileBrowserWindowEx>();

        public MainWindowComputer()
        {
            InitializeComponent();
        }

        public FileBrowserWindow TheFileBrowserWindow
        {
            get { return m_FileBrowserWindow; }
            set { m_FileBrowserWindow = value; }
        }

        public SearchResultWindow TheSearchResultWindow
        {
            get { return m_SearchResultWindow; }
        }

        public List<FileBrowserWindowEx> OpenedFileBrowsers
        {
            get { return m_OpenedFileBrowsers; }
        }

        public void ShowMe()
        {
            Visibility = Visibility.Visible;
            UpdateComputerList("[ShowMe]");
        }

        public void HideMe()
        {
            Visibility = Visibility.Hidden;
            HideStrayWindows();
        }

        /// <summary>
        /// Called from worker threads too: the list is rebuilt on the dispatcher from a copy of the
        /// data source, so later changes of the collection on other threads do not reach the view.
        /// </summary>
        public void UpdateComputerList(string fromWhere)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MainWindow.TheMainWindow.TalnerelMessage("[UpdateComputerList] " + fromWhere);
                MyComputerList.ItemsSource = MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.Collection.ToList();
            }));
        }

        public void CloudBinObtained()
        {
            MainWindow.TheMainWindow.TheDataSourceComponent.UpdateCloudbinUsage(MainWindow.TheMainWindow.TheMiscellStuff.CloudUsageLabelPercentage);
            UpdateComputerList("[CloudBinObtained]");
        }

        public void DropboxLogin()
        {
            Dispatcher.BeginInvoke(new Action(() => { new FileBrowser.DropboxLogin().DisplayView(); }));
        }

        /// <summary>
        /// The side browser is hidden when it shows the computer; large browsers of it are closed.
        /// </summary>
        public void CloseFileBrowerIfComputerOffline(string computerId)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (m_FileBrowserWindow != null && m_FileBrowserWindow.TheFileBrowserUtil.DisplayedComputer != null
                    && m_FileBrowserWindow.TheFileBrowserUtil.DisplayedComputer.Id == computerId)
                {
                    m_FileBrowserWindow.HideMe();
                }
                foreach (FileBrowserWindowEx fileBrowserWindowEx in m_OpenedFileBrowsers.ToList())
                {
                    if (fileBrowserWindowEx.FileBrowserUtil.DisplayedComputer.Id == computerId)
                    {
                        fileBrowserWindowEx.Close();
                    }
                }
                UpdateComputerList("[CloseFileBrowerIfComputerOffline]");
            }));
        }

        public void ClosePopupWindow()
        {
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.TheFileBrowserUtil.CloseNavigationFolder();
            }
            if (m_SearchResultWindow != null)
            {
                m_SearchResultWindow.TheFileBrowserUtil.CloseNavigationFolder();
            }
        }

        public void HideStrayWindows()
        {
            ClosePopupWindow();
            if (m_FileBrowserWindow != null)
            {
                m_FileBrowserWindow.HideMe();
            }
            if (m_SearchResultWindow != null)
            {
                m_SearchResultWindow.HideMe();
            }
        }

        /// <summary>
        /// The side windows follow the main window when it moves.
        /// </summary>
        public void MoveFileBrowser()
        {
            if (m_FileBrowserWindow != null && m_FileBrowserWindow.IsVisible)
            {
                m_FileBrowserWindow.TheFileBrowserUtil.DisplayViewUtil(m_FileBrowserWindow, false, false);
            }
        }

        public void MoveSearchResult()
        {
            if (m_SearchResultWindow != null && m_SearchResultWindow.IsVisible)
            {
                m_SearchResultWindow.TheFileBrowserUtil.DisplayViewUtil(m_SearchResultWindow, false, false);
            }
        }

        private void MyComputerList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ItemComputer computer = MyComputerList.SelectedItem as ItemComputer;
            if (computer == null)
            {
                return;
            }
            if (computer.Category == ItemCategory.DROPBOX && !MainWindow.TheMainWindow.TheMiscellStuff.DropBoxLoggedIn)
            {
                DropboxLogin();
                return;
            }
            if (computer.Category != ItemCategory.COMPUTER && computer.Category != ItemCategory.DROPBOX && computer.Category != ItemCategory.CLOUBIN)
            {
                return;
            }
            if (MainWindow.TheMainWindow.OpenPremiumIfLocked(computer))
            {
                return;
            }
            if (m_FileBrowserWindow == null)
            {
                m_FileBrowserWindow = new FileBrowserWindow();
            }
            ListBoxItem row = MyComputerList.ItemContainerGenerator.ContainerFromItem(computer) as ListBoxItem;
            if (row != null)
            {
                // The pointer next to the browser points at the computer's row.
                m_FileBrowserWindow.TheFileBrowserUtil.BlackTriangleTop = MainWindow.TheMainWindow.Top + row.TranslatePoint(new Point(0, 0), MainWindow.TheMainWindow).Y;
            }
            // The snapshot of the computer shown before goes; this one's arrives through SetSnapshotAether.
            m_FileBrowserWindow.MyRemoteSnapShot.Source = null;
            BrowseComputer(m_FileBrowserWindow.TheFileBrowserUtil, computer);
            m_FileBrowserWindow.TheFileBrowserUtil.DisplayViewUtil(m_FileBrowserWindow, true, false);
        }

        /// <summary>
        /// The menu of the computer under the click: its desktop, its web access, its remote login.
        /// </summary>
        private void MyComputerList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ItemComputer computer = FileBrowserWindow.ItemUnderMouse(e) as ItemComputer;
            if (computer == null || computer.Category != ItemCategory.COMPUTER)
            {
                return;
            }
            ContextMenu menu = new ContextMenu();
            AddMenuItem(menu, Properties.Resources.Lbl_ConnectDesktop, () => { MainWindow.TheMainWindow.OpenDesktop(computer); });
            AddMenuItem(menu, Properties.Resources.Lbl_PocketCloudLink, () => { MainWindow.TheMainWindow.OpenXactoWindow(computer); });
            AddMenuItem(menu, Properties.Resources.Lbl_RemoteLogin, () => { MainWindow.TheMainWindow.OpenRemoteComputerSetting(computer); });
            menu.IsOpen = true;
        }

        private void AddMenuItem(ContextMenu menu, string header, Action action)
        {
            MenuItem item = new MenuItem();
            item.Header = header;
            item.Click += (sender, e) => { action(); };
            menu.Items.Add(item);
        }

        /// <summary>
        /// Opens a large browser of the computer, one more in OpenedFileBrowsers until it closes.
        /// </summary>
        public void OpenFileBrowserEx(ItemComputer computer)
        {
            if (MainWindow.TheMainWindow.OpenPremiumIfLocked(computer))
            {
                return;
            }
            FileBrowserWindowEx fileBrowserWindowEx = new FileBrowserWindowEx();
            m_OpenedFileBrowsers.Add(fileBrowserWindowEx);
            fileBrowserWindowEx.Closed += (sender, e) => { m_OpenedFileBrowsers.Remove(fileBrowserWindowEx); };
            BrowseComputer(fileBrowserWindowEx.FileBrowserUtil, computer);
            fileBrowserWindowEx.FileBrowserUtil.DisplayViewUtil(fileBrowserWindowEx, true, true);
        }

        /// <summary>
        /// Shows the computer in the browser and asks for the folder it was last at. A computer
        /// never browsed gets its root entry here, with no listing, so that the root is fetched from
        /// the device like any folder; Dropbox fetches its root folders itself.
        /// </summary>
        private void BrowseComputer(FileBrowserUtil fileBrowserUtil, ItemComputer computer)
        {
            fileBrowserUtil.InitUtil(computer);
            if (computer.Category == ItemCategory.COMPUTER)
            {
                Task.Factory.StartNew(() => { MainWindow.TheMainWindow.TheAetherControlComponent.GetSnapshot(computer); });
            }
            if (computer.GetVisitedFolder() == null)
            {
                if (computer.Category == ItemCategory.DROPBOX)
                {
                    Task.Factory.StartNew(() => { MainWindow.TheMainWindow.TheAetherControlComponent.AetherGetRootFoldersFromDropbox(computer); });
                    return;
                }
                if (computer.Category == ItemCategory.COMPUTER)
                {
                    computer.UpdateRootFolders(new DataSourceCommon<Item>(DataSourceType.FILEFOLDERS));
                    computer.RemoveBrowsingHistory(computer.TheRootFolder.Id);
                }
            }
            fileBrowserUtil.PrepareFileFolders(computer.GetVisitedFolder(), false);
        }

        private void MySearch_Click(object sender, RoutedEventArgs e)
        {
            string query = MySearchText.Text.Trim();
            if (query.Length == 0)
            {
                return;
            }
            if (m_SearchResultWindow == null)
            {
                m_SearchResultWindow = new SearchResultWindow();
            }
            m_SearchResultWindow.TheFileBrowserUtil.BlackTriangleTop = MainWindow.TheMainWindow.Top + MySearchText.TranslatePoint(new Point(0, 0), MainWindow.TheMainWindow).Y;
            m_SearchResultWindow.Search(query);
        }
    }
}
