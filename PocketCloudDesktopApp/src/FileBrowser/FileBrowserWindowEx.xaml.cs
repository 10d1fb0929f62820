using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PocketCloudDesktopApp.DataSource;

namespace PocketCloudDesktopApp.FileBrowser
{
    /// <summary>
    /// Interaction logic for FileBrowserWindowEx.xaml: the large browser of one computer, with the
    /// folder path and subfolders on the left and an action bar for the selected entry.
    /// </summary>
    public partial class FileBrowserWindowEx : Window
    {
        private FileBrowserUtil m_FileBrowserUtil;
        /// <summary>
        /// This class only stores the value for callers.
        /// </summary>
        private Item m_CurrentSelectedTreeItem;

        public FileBrowserWindowEx()
        {
            InitializeComponent();
            m_FileBrowserUtil = new FileBrowserUtil(this);
        }

        public FileBrowserUtil FileBrowserUtil
        {
            get { return m_FileBrowserUtil; }
        }

        public Item CurrentSelectedTreeItem
        {
            get { return m_CurrentSelectedTreeItem; }
            set { m_CurrentSelectedTreeItem = value; }
        }

        /// <summary>
        /// The folders from the root down to the open one, then the open folder's subfolders.
        /// </summary>
        public void DisplayTreeView()
        {
            ItemComputer computer = m_FileBrowserUtil.DisplayedComputer;
            // Null before any folder has been opened; the tree is then left as it is.
            if (computer.FolderNavigation == null)
            {
                return;
            }
            // ToList copies the path, so adding the subfolders does not change FolderNavigation's
            // own collection.
            List<Item> folders = computer.FolderNavigation.Collection.ToList();
            ItemCollection<Item> subfolders = computer.GetCurrentFolderCollection();
            if (subfolders != null)
            {
                folders.AddRange(subfolders);
            }
            MyFolderTree.ItemsSource = folders;
            MyFolderTree.SelectedItem = computer.GetVisitedFolder();
            // With nothing selected in the file list, the bar shows the open folder's actions.
            if (MyFileFolderList.SelectedItem == null)
            {
                DisplayActionBar(computer.GetVisitedFolder(), true);
            }
        }

        public void InvisibleActionBar()
        {
            MyPreview.Visibility = Visibility.Collapsed;
            MyDownload.Visibility = Visibility.Collapsed;
            MyRename.Visibility = Visibility.Collapsed;
            MyCopy.Visibility = Visibility.Collapsed;
            MyCut.Visibility = Visibility.Collapsed;
            MyPaste.Visibility = Visibility.Collapsed;
            MyAddToCloud.Visibility = Visibility.Collapsed;
            MyShareFromPC.Visibility = Visibility.Collapsed;
            MyDelete.Visibility = Visibility.Collapsed;
            MyUpload.Visibility = Visibility.Collapsed;
            MyNewFolder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// For the open folder (isFolderView) the bar offers upload, new folder and, with something
        /// copied or cut, paste; for a selected entry the actions on it.
        /// </summary>
        public void DisplayActionBar(Item item, bool isFolderView)
        {
            // Every button is hidden first, so each call starts from an empty bar; a null item
            // leaves it empty.
            InvisibleActionBar();
            if (item == null)
            {
                return;
            }
            bool isComputer = m_FileBrowserUtil.IsRemoteComputer();
            if (isFolderView)
            {
                MyUpload.Visibility = Visibility.Visible;
                MyNewFolder.Visibility = Visibility.Visible;
                // Paste appears only while something is copied or cut.
                if (FileBrowserUtil.SelectedCopyItem != null || FileBrowserUtil.SelectedCutItem != null)
                {
                    MyPaste.Visibility = Visibility.Visible;
                }
                return;
            }
            MyDownload.Visibility = Visibility.Visible;
            MyRename.Visibility = Visibility.Visible;
            MyCopy.Visibility = Visibility.Visible;
            MyCut.Visibility = Visibility.Visible;
            MyDelete.Visibility = Visibility.Visible;
            // Preview is only for files. AddToCloud and ShareFromPC appear only for files, and
            // only when IsRemoteComputer is true.
            if (item.IsFile)
            {
                MyPreview.Visibility = Visibility.Visible;
                MyAddToCloud.Visibility = isComputer ? Visibility.Visible : Visibility.Collapsed;
                MyShareFromPC.Visibility = isComputer ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void ClearFileFolderSelectItem()
        {
            // The list selection is cleared first. SelectionChanged ignores a null selection, so
            // the util's item must be cleared here too.
            MyFileFolderList.SelectedItem = null;
            m_FileBrowserUtil.CurrentSelectedFileItem = null;
        }

        /// <summary>
        /// Upload, new folder and paste act on the open folder, the others on the selected entry.
        /// </summary>
        private void MyAction_Click(object sender, RoutedEventArgs e)
        {
            // Button names are the action strings that RunAction passes on, e.g. "MyDelete";
            // renaming a button in the XAML changes its action.
            string action = (sender as Button).Name;
            Item item = MyFileFolderList.SelectedItem as Item;
            // These three act on the open folder, whatever is selected.
            if (action == "MyUpload" || action == "MyNewFolder" || action == "MyPaste")
            {
                item = m_FileBrowserUtil.DisplayedComputer.GetVisitedFolder();
            }
            FileBrowserWindow.RunAction(m_FileBrowserUtil, action, item);
        }

        /// <summary>
        /// A click on the computer's desktop snapshot opens its desktop.
        /// </summary>
        private void MyDesktopSnapshot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.TheMainWindow.OpenDesktop(m_FileBrowserUtil.DisplayedComputer);
        }

        private void MyBackNavigateBack_Click(object sender, RoutedEventArgs e)
        {
            FileBrowserWindow.NavigateBack(m_FileBrowserUtil);
        }

        private void MyFolderTree_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Item folder = MyFolderTree.SelectedItem as Item;
            // Clicking the folder that is already open does not reload it.
            if (folder != null && folder != m_FileBrowserUtil.DisplayedComputer.GetVisitedFolder())
            {
                m_FileBrowserUtil.PrepareFileFolders(folder, false);
            }
        }

        private void MyFileFolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A rebind clears the selection; the util then selects its item again.
            Item item = MyFileFolderList.SelectedItem as Item;
            if (item == null)
            {
                return;
            }
            m_FileBrowserUtil.CurrentSelectedFileItem = item;
            MySelectedFile.Text = item.Title;
            // Rows other than files and folders show the open folder's bar.
            if (item.Category == ItemCategory.FILE || item.Category == ItemCategory.FOLDER)
            {
                DisplayActionBar(item, false);
            }
            else
            {
                DisplayActionBar(m_FileBrowserUtil.DisplayedComputer.GetVisitedFolder(), true);
            }
        }

        private void MyFileFolderList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileBrowserWindow.OpenItem(m_FileBrowserUtil, MyFileFolderList.SelectedItem as Item);
        }

        private void MyFileFolderList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            FileBrowserWindow.ShowPopup(m_FileBrowserUtil, FileBrowserWindow.ItemUnderMouse(e));
        }

        private void MyFileFolderList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileBrowserWindow.DragStart = e.GetPosition(null);
        }

        private void MyFileFolderList_MouseMove(object sender, MouseEventArgs e)
        {
            FileBrowserWindow.DragItem(MyFileFolderList, e);
        }

        private void MyFileFolderList_Drop(object sender, DragEventArgs e)
        {
            FileBrowserWindow.DropItem(m_FileBrowserUtil, e);
        }

        private void MyFileFolderList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            FileBrowserWindow.ScrollForMore(m_FileBrowserUtil, e);
        }
    }
}
