/*
 * Searches every computer from GetSearchedComputers and shows one computer's results at a time.
 * Search marks every computer BEING_SEARCHED, shows the first one, starts the spinner and then one
 * background task per computer. Each task marks its computer DONE_SEARCH, whether its search call
 * succeeded or threw, and queues PopulateSearchListTxn on the UI thread. PopulateSearchListTxn
 * takes the computer from the FileBrowserUtil's DisplayedComputer and the query from
 * MainWindow.QueryText, so that query has to be set before any refresh. Double-clicks and popup
 * actions pass the selected item to the same FileBrowserUtil.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.FileBrowser;
using PocketCloudDesktopApp.Miscellaneous;

namespace PocketCloudDesktopApp.ControlComponent
{
    /// <summary>
    /// Interaction logic for SearchResultWindow.xaml: searches every computer that can be searched
    /// and shows the results of one of them at a time, the FileBrowserUtil's DisplayedComputer;
    /// the computer name opens the list of the others.
    /// </summary>
    public partial class SearchResultWindow : Window
    {
        private FileBrowserUtil m_FileBrowserUtil;
        private PopupSearchFile m_PopupSearchFile;

        public SearchResultWindow()
        {
            InitializeComponent();
            m_FileBrowserUtil = new FileBrowserUtil(this);
            // Starts on this computer so that PopulateSearchListTxn has a DisplayedComputer even
            // before any search. A search that finds computers replaces it with the first of them.
            m_FileBrowserUtil.DisplayedComputer = MainWindow.TheMainWindow.TheDataSourceComponent.GetThisComputer();
        }

        public FileBrowserUtil TheFileBrowserUtil
        {
            get { return m_FileBrowserUtil; }
        }

        public void HideMe()
        {
            // The navigation drop-down and the triangle are hidden together with the window, so
            // none of them is left on screen.
            m_FileBrowserUtil.CloseNavigationFolder();
            m_FileBrowserUtil.TheBlackTriangle.Hide();
            Hide();
        }

        /// <summary>
        /// Each computer is searched on its own task; its results go into its search history, and
        /// the list is shown again as each one finishes.
        /// </summary>
        public void Search(string query)
        {
            // Stored first because PopulateSearchListTxn, whether called here or from each
            // finished task, reads the query back from QueryText to build the history key.
            MainWindow.TheMainWindow.QueryText = query;
            MySearchTitle.Text = Properties.Resources.Inf_SearchResultFor + " \"" + query + "\"";
            DataSourceComputers computers = MainWindow.TheMainWindow.TheDataSourceComponent.GetSearchedComputers();
            foreach (ItemComputer computer in computers.Collection)
            {
                // Every computer is marked before any task starts. If one search finishes early,
                // the others already count as BEING_SEARCHED, so the spinner is not stopped too
                // soon.
                computer.CurrentSearchStatus = SearchStatusType.BEING_SEARCHED;
            }
            // When no computer is searched, the previously displayed computer stays shown.
            if (computers.Collection.Count() > 0)
            {
                m_FileBrowserUtil.DisplayedComputer = computers.Collection.First();
            }
            MyWaitCircle.EnableSpinner(TalnerelImages.TorritixDarkGray);
            m_FileBrowserUtil.DisplayViewUtil(this, false, false);
            // Shows whatever history already exists for this query, or an empty list, before any
            // task has finished.
            PopulateSearchListTxn();
            foreach (ItemComputer computer in computers.Collection)
            {
                // Since C# 5 each foreach iteration has its own computer variable, so each task
                // searches and marks its own computer.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        MainWindow.TheMainWindow.TheAetherControlComponent.AetherSearchFromDevice(computer, "", query);
                    }
                    catch (Exception ex)
                    {
                        // A failed search is only reported. The computer is still marked done
                        // below, so the spinner can stop.
                        MainWindow.TheMainWindow.TalnerelMessage("[?SearchResultWindow.Search] " + ex.Message);
                    }
                    computer.CurrentSearchStatus = SearchStatusType.DONE_SEARCH;
                    // The task runs off the UI thread, so the refresh goes through the Dispatcher.
                    // It redraws the displayed computer, which need not be the one that just
                    // finished.
                    Dispatcher.BeginInvoke(new Action(() => { PopulateSearchListTxn(); }));
                });
            }
        }

        /// <summary>
        /// Shows the displayed computer's results for the current query, with their transfer state.
        /// </summary>
        public void PopulateSearchListTxn()
        {
            ItemComputer computer = m_FileBrowserUtil.DisplayedComputer;
            string query = MainWindow.TheMainWindow.QueryText;
            // The empty string matches the "" that Search passes with the query to
            // AetherSearchFromDevice, so both build the same key.
            string keyOfSearch = Utils.KeyOfSearch(computer.Id, "", query);
            DataSourceCommon<Item> results = computer.GetSearchHistory(keyOfSearch);
            MyComputerName.Text = computer.Title + " " + computer.GetComputerSearchResult(keyOfSearch);
            // Cleared first so that a computer with no history for this key shows an empty list,
            // not the previous computer's results.
            MySearchList.ItemsSource = null;
            if (results != null)
            {
                MainWindow.TheMainWindow.TheDataSourceComponent.UpdateItemsTxnStatus(results.Collection);
                // ToList hands the view a new list, so later additions to the collection appear
                // only on the next populate.
                MySearchList.ItemsSource = results.Collection.ToList();
            }
            // The spinner stops only once no searched computer is still BEING_SEARCHED, that is,
            // when the last search ends.
            if (!MainWindow.TheMainWindow.TheDataSourceComponent.GetSearchedComputers().Collection.Any(c => c.CurrentSearchStatus == SearchStatusType.BEING_SEARCHED))
            {
                MyWaitCircle.DisableSpinner();
            }
        }

        private void MyClose_Click(object sender, RoutedEventArgs e)
        {
            HideMe();
        }

        private void MyComputerName_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The bottom-left corner of the name, in screen pixels, so the computer list opens
            // just below it.
            Point point = MyComputerName.PointToScreen(new Point(0, MyComputerName.ActualHeight));
            m_FileBrowserUtil.ShowSearchComputers(point.X, point.Y);
        }

        private void MySearchList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Item item = MySearchList.SelectedItem as Item;
            if (item != null)
            {
                m_FileBrowserUtil.HandleDoubleClickFile(item);
            }
        }

        private void MySearchList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (MySearchList.SelectedItem == null)
            {
                return;
            }
            // The popup is made once. Its handler reads the selection when a button is clicked,
            // not when the menu was opened.
            if (m_PopupSearchFile == null)
            {
                m_PopupSearchFile = new PopupSearchFile();
                m_PopupSearchFile.ButtonClicked += (action, args) =>
                {
                    Item item = MySearchList.SelectedItem as Item;
                    if (item != null)
                    {
                        m_FileBrowserUtil.HandleFileAction((string)action, item);
                    }
                };
            }
            // Windows Forms' MousePosition is in screen coordinates and is passed to the popup as
            // is.
            System.Drawing.Point mouse = System.Windows.Forms.Control.MousePosition;
            m_PopupSearchFile.ShowAsPopup(mouse.X, mouse.Y);
        }
    }
}
