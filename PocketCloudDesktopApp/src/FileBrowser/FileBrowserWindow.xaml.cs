/*
 * Browser window beside the main window that turns list gestures into jobs for its
 * FileBrowserUtil. The static helpers take the util as a parameter, so another browser can call
 * them with its own util. ShowPopup records the util and the item in static fields before showing
 * a menu, and Popup_ButtonClicked reads them back when a button fires, so the target is always the
 * latest right-click in any window. Dragging starts from the position saved on
 * PreviewMouseLeftButtonDown and carries a JSON string; a drop is decoded by the util's
 * GetDroppedItem and sent through TransferItemFromTo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AetherServiceLib;
using PocketCloudDesktopApp.DataSource;

namespace PocketCloudDesktopApp.FileBrowser
{
    /// <summary>
    /// Interaction logic for FileBrowserWindow.xaml: the browser beside the main window. Its
    /// FileBrowserUtil fills it; the handlers here turn clicks into the util's jobs. The static
    /// members are shared with FileBrowserWindowEx.
    /// </summary>
    public partial class FileBrowserWindow : Window
    {
        /// <summary>
        /// Created in the constructor and used by every handler; it owns the displayed computer,
        /// the open folder and the selection.
        /// </summary>
        private FileBrowserUtil m_FileBrowserUtil;

        /// <summary>
        /// Util of the latest right-click; it is static so the shared popups can reach it.
        /// </summary>
        private static FileBrowserUtil s_PopupUtil;
        /// <summary>
        /// Item of the latest right-click, or the open folder when the click hit no file or folder.
        /// </summary>
        private static Item s_PopupItem;
        /// <summary>
        /// Each popup is created on first need and kept, with Popup_ButtonClicked attached once.
        /// </summary>
        private static PopupComputerFile s_PopupComputerFile;
        private static PopupComputerFolder s_PopupComputerFolder;
        private static PopupDropboxFile s_PopupDropboxFile;
        private static PopupDropboxFolder s_PopupDropboxFolder;
        private static PopupCloudbinFile s_PopupCloudbinFile;
        private static PopupGenericFolder s_PopupGenericFolder;
        /// <summary>
        /// Where the left button last went down, relative to the window; DragItem measures the move
        /// from here.
        /// </summary>
        internal static Point DragStart;

        public FileBrowserWindow()
        {
            InitializeComponent();
            m_FileBrowserUtil = new FileBrowserUtil(this);
        }

        public FileBrowserUtil TheFileBrowserUtil
        {
            get { return m_FileBrowserUtil; }
        }

        public void HideMe()
        {
            m_FileBrowserUtil.CloseNavigationFolder();
            m_FileBrowserUtil.TheBlackTriangle.Hide();
            Hide();
        }

        private void FileBrowserWindow_Loaded(object sender, RoutedEventArgs e)
        {
            m_FileBrowserUtil.BlackTriangleLoaded();
        }

        private void MyClose_Click(object sender, RoutedEventArgs e)
        {
            HideMe();
        }

        private void MyExpand_Click(object sender, RoutedEventArgs e)
        {
            ItemComputer computer = m_FileBrowserUtil.DisplayedComputer;
            // The expanded browser is not opened for CloudBin, and nothing happens when no
            // computer is displayed.
            if (computer == null || computer.Category == ItemCategory.CLOUBIN)
            {
                return;
            }
            // Hidden first, so the drop-down and the triangle go away before the expanded browser
            // opens.
            HideMe();
            MainWindow.TheMainWindow.MyMainWindowComputer.OpenFileBrowserEx(computer);
        }

        /// <summary>
        /// A computer that is online is put to sleep; a sleeping one is woken up.
        /// </summary>
        private void MySleepButton_Click(object sender, RoutedEventArgs e)
        {
            ItemComputer computer = m_FileBrowserUtil.DisplayedComputer;
            // Only USER_ONLINE counts as awake; any other presence is treated as asleep, and a
            // wake-up is sent.
            if (computer.ComputerPresence == IPresenceState.USER_ONLINE)
            {
                MainWindow.TheMainWindow.GoToSleepMachine(computer);
            }
            else
            {
                MainWindow.TheMainWindow.WakeupMachine(computer);
            }
            MySleepButton.IsEnabled = false;
        }

        private void MyUploadButton_Click(object sender, RoutedEventArgs e)
        {
            m_FileBrowserUtil.HandleUploadfile();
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
            NavigateBack(m_FileBrowserUtil);
        }

        private void MyFolderName_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Bottom-left corner of the folder name in screen pixels, so the drop-down opens just
            // below it.
            Point point = MyFolderName.PointToScreen(new Point(0, MyFolderName.ActualHeight));
            m_FileBrowserUtil.ShowNavigationFolders(point.X, point.Y);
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
        }

        private void MyFileFolderList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenItem(m_FileBrowserUtil, MyFileFolderList.SelectedItem as Item);
        }

        private void MyFileFolderList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ShowPopup(m_FileBrowserUtil, ItemUnderMouse(e));
        }

        private void MyFileFolderList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Saved on the preview event, before the list itself handles the press.
            DragStart = e.GetPosition(null);
        }

        private void MyFileFolderList_MouseMove(object sender, MouseEventArgs e)
        {
            DragItem(MyFileFolderList, e);
        }

        private void MyFileFolderList_Drop(object sender, DragEventArgs e)
        {
            DropItem(m_FileBrowserUtil, e);
        }

        private void MyFileFolderList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollForMore(m_FileBrowserUtil, e);
        }

        /// <summary>
        /// A folder is opened, a file opened (fetched first when needed); a CloudBin file is
        /// downloaded through its share.
        /// </summary>
        internal static void OpenItem(FileBrowserUtil fileBrowserUtil, Item item)
        {
            if (item == null)
            {
                return;
            }
            // Folders open by Id. The share test comes before the FILE test, so a CloudBin share
            // is downloaded whatever its category.
            if (item.Category == ItemCategory.FOLDER)
            {
                fileBrowserUtil.HandleFolderSelection(item.Id);
            }
            else if (item is ItemShare)
            {
                fileBrowserUtil.DownloadSharedFile((ItemShare)item);
            }
            else if (item.Category == ItemCategory.FILE)
            {
                fileBrowserUtil.HandleDoubleClickFile(item);
            }
        }

        internal static void NavigateBack(FileBrowserUtil fileBrowserUtil)
        {
            // A null result leaves the browser on its current folder.
            Item previousFolder = fileBrowserUtil.DisplayedComputer.SetPreviousFolderNavigation();
            if (previousFolder != null)
            {
                fileBrowserUtil.PrepareFileFolders(previousFolder, false);
            }
        }

        /// <summary>
        /// Reaching the end of the list asks for the folder's next page.
        /// </summary>
        internal static void ScrollForMore(FileBrowserUtil fileBrowserUtil, ScrollChangedEventArgs e)
        {
            // Only a downward scroll that reaches the bottom asks for more. Example: offset 400
            // plus a viewport of 200 reaches an extent of 600, so the next page is asked for.
            if (fileBrowserUtil.CanScroll && e.VerticalChange > 0 && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight)
            {
                fileBrowserUtil.GetMoreUponScroll = true;
            }
        }

        /// <summary>
        /// The entry under the mouse; null on the free space of the list.
        /// </summary>
        internal static Item ItemUnderMouse(RoutedEventArgs e)
        {
            FrameworkElement element = e.OriginalSource as FrameworkElement;
            // Any element inside a row inherits that row's DataContext, so a click anywhere on the
            // row yields its Item.
            return (element == null) ? null : element.DataContext as Item;
        }

        /// <summary>
        /// Dragging an entry with the left button carries its DragFileObject JSON: computer, item and path.
        /// </summary>
        internal static void DragItem(ListView list, MouseEventArgs e)
        {
            // A drag starts once either axis reaches the system's minimum drag distance. Example:
            // a press at (10,10) and a move to (11,30) starts one on the vertical axis alone.
            Vector moved = e.GetPosition(null) - DragStart;
            if (e.LeftButton != MouseButtonState.Pressed ||
                (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }
            Item item = ItemUnderMouse(e);
            // Only files and folders can be dragged.
            if (item == null || (item.Category != ItemCategory.FILE && item.Category != ItemCategory.FOLDER))
            {
                return;
            }
            string json = LitJson.JsonMapper.ToJson(new DragFileObject(item.ComputerId, item.Id, item.Pathname));
            // DoDragDrop returns only when the drop ends or is cancelled.
            DragDrop.DoDragDrop(list, json, DragDropEffects.Copy);
        }

        /// <summary>
        /// A file from Explorer or an entry of the app dropped on the list goes to the folder under
        /// the mouse, else to the open folder.
        /// </summary>
        internal static void DropItem(FileBrowserUtil fileBrowserUtil, DragEventArgs e)
        {
            Item droppedItem = fileBrowserUtil.GetDroppedItem(e);
            Item targetFolder = ItemUnderMouse(e);
            // A drop on a folder row goes into that folder; a drop on a file row or on empty space
            // goes into the open folder.
            if (targetFolder == null || targetFolder.Category != ItemCategory.FOLDER)
            {
                targetFolder = fileBrowserUtil.DisplayedComputer.GetVisitedFolder();
            }
            // Nothing is moved when the dropped data is not recognised or no folder is open.
            if (droppedItem != null && targetFolder != null)
            {
                fileBrowserUtil.TransferItemFromTo(droppedItem, targetFolder);
            }
        }

        /// <summary>
        /// Shows the action menu of the item for the kind of storage displayed, or the menu of the
        /// open folder when no file or folder is under the click.
        /// </summary>
        internal static void ShowPopup(FileBrowserUtil fileBrowserUtil, Item item)
        {
            // The menu depends on the kind of storage being displayed, not on the item's own
            // category.
            ItemCategory storage = fileBrowserUtil.DisplayedComputer.Category;
            System.Drawing.Point mouse = System.Windows.Forms.Control.MousePosition;
            s_PopupUtil = fileBrowserUtil;
            s_PopupItem = item;
            // A click on empty space or on a label shows the open folder's menu. CloudBin has no
            // folder menu, and without an open folder no menu is shown.
            if (item == null || (item.Category != ItemCategory.FILE && item.Category != ItemCategory.FOLDER))
            {
                s_PopupItem = fileBrowserUtil.DisplayedComputer.GetVisitedFolder();
                if (storage == ItemCategory.CLOUBIN || s_PopupItem == null)
                {
                    return;
                }
                if (s_PopupGenericFolder == null)
                {
                    s_PopupGenericFolder = new PopupGenericFolder();
                    s_PopupGenericFolder.ButtonClicked += Popup_ButtonClicked;
                }
                s_PopupGenericFolder.ShowAsPopup(mouse.X, mouse.Y);
            }
            else if (storage == ItemCategory.CLOUBIN)
            {
                if (s_PopupCloudbinFile == null)
                {
                    s_PopupCloudbinFile = new PopupCloudbinFile();
                    s_PopupCloudbinFile.ButtonClicked += Popup_ButtonClicked;
                }
                s_PopupCloudbinFile.ShowAsPopup(mouse.X, mouse.Y);
            }
            else if (storage == ItemCategory.DROPBOX && item.IsFile)
            {
                if (s_PopupDropboxFile == null)
                {
                    s_PopupDropboxFile = new PopupDropboxFile();
                    s_PopupDropboxFile.ButtonClicked += Popup_ButtonClicked;
                }
                s_PopupDropboxFile.ShowAsPopup(mouse.X, mouse.Y);
            }
            else if (storage == ItemCategory.DROPBOX)
            {
                if (s_PopupDropboxFolder == null)
                {
                    s_PopupDropboxFolder = new PopupDropboxFolder();
                    s_PopupDropboxFolder.ButtonClicked += Popup_ButtonClicked;
                }
                s_PopupDropboxFolder.ShowAsPopup(mouse.X, mouse.Y);
            }
            else if (item.IsFile)
            {
                if (s_PopupComputerFile == null)
                {
                    s_PopupComputerFile = new PopupComputerFile();
                    s_PopupComputerFile.ButtonClicked += Popup_ButtonClicked;
                }
                s_PopupComputerFile.ShowAsPopup(mouse.X, mouse.Y);
            }
            else
            {
                if (s_PopupComputerFolder == null)
                {
                    s_PopupComputerFolder = new PopupComputerFolder();
                    s_PopupComputerFolder.ButtonClicked += Popup_ButtonClicked;
                }
                s_PopupComputerFolder.ShowAsPopup(mouse.X, mouse.Y);
            }
        }

        private static void Popup_ButtonClicked(object sender, EventArgs e)
        {
            // The popup passes the name of the clicked button as the sender; it becomes the action
            // string.
            RunAction(s_PopupUtil, (string)sender, s_PopupItem);
        }

        /// <summary>
        /// The action is the name of the clicked button ("MyDownload", "MyRename", ...). CloudBin
        /// entries are shares: they are downloaded, or deleted by unsharing them.
        /// </summary>
        internal static void RunAction(FileBrowserUtil fileBrowserUtil, string action, Item item)
        {
            if (item == null)
            {
                return;
            }
            // Anything that is not a share goes to the util's general file handler. For a share,
            // "MyDelete" unshares it and every other action downloads it.
            ItemShare share = item as ItemShare;
            if (share == null)
            {
                fileBrowserUtil.HandleFileAction(action, item);
            }
            else if (action == "MyDelete")
            {
                fileBrowserUtil.UnShareFile(share);
            }
            else
            {
                fileBrowserUtil.DownloadSharedFile(share);
            }
        }
    }
}
