/*
 * The folder settings page lists the exposed folders from the data source component, lets the user
 * select, add and remove entries, and marks the settings modified after an add or a remove. Loaded
 * shows the current folder list, and LoadDefaultFolderList shows the default one. Selecting an
 * entry swaps each item's two visibility flags so that only the chosen row shows its options.
 * Every list change goes through UpdateListViewItems, which rebinds the ListView and restores the
 * remembered selection while the SelectionChanged handler is detached.
 */
using PocketCloudDesktopApp.DataSource;
using PocketCloudDesktopApp.Properties;
using System.Windows.Controls;
using System.Windows;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using System;
using System.Linq;

namespace PocketCloudDesktopApp.UserControls
{
    /// <summary>
    /// Interaction logic for SettingsControlFolder.xaml
    /// </summary>
    public partial class SettingsControlFolder : UserControl
    {
        /// <summary>
        /// The selected folder, kept across rebinds. It is set by the selection and button handlers
        /// and cleared after a removal.
        /// </summary>
        ItemComputer m_CurrentSelectedItem;
 
        public SettingsControlFolder()
        {
            InitializeComponent();
            Loaded += SettingsControlFolder_Loaded;
        }

  
        void SettingsControlFolder_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors while reading the current folders are swallowed, and the list keeps
                // whatever it showed before.
                ItemCollection<Item> MyCollection = MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFoldersCurrent().Collection;
                UpdateListViewItems(MyCollection);
            }
            catch
            { }
        }
        public void LoadDefaultFolderList()
        {

            ItemCollection<Item> MyCollection = MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFoldersDefault().Collection;
            UpdateListViewItems(MyCollection);
        }

        void UpdateListViewItems(ItemCollection<Item> coll)
        {
            if (MainWindow.TheMainWindow == null)
            {
                return;
            }
            // The handler is detached during the rebind, because clearing ItemsSource and
            // restoring the selection would otherwise raise SelectionChanged and re-enter
            // HandleSelection, which rebinds again.
            MyExposedFolderList.SelectionChanged -= MyExposedFolderList_SelectionChanged;
            // Setting null first makes the ListView drop its items and read them again, even when
            // the same collection instance is assigned back.
            MyExposedFolderList.ItemsSource = null;
            MyExposedFolderList.ItemsSource = coll;
            if (coll != null)
            {
                if (m_CurrentSelectedItem != null)
                {
                    // The selection is restored only if the remembered item is still in the new
                    // collection.
                    if (coll.Contains(m_CurrentSelectedItem))
                    {
                        MyExposedFolderList.SelectedItem = m_CurrentSelectedItem;
                    }
                }
            }
            MyExposedFolderList.SelectionChanged += MyExposedFolderList_SelectionChanged;
        }

        void MyExposedFolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared this passes null, and the catch in HandleSelection
            // absorbs the exception that follows.
            m_CurrentSelectedItem = (ItemComputer)MyExposedFolderList.SelectedItem;
            HandleSelection(m_CurrentSelectedItem);
        }

        void HandleSelection(ItemComputer computer)
        {
            try
            {
                // Every folder is reset to the unselected look first, so in the end only the
                // chosen one shows its options.
                foreach (ItemComputer device in MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFolders.Collection)
                {
                    device.OptionsWhenSelected = System.Windows.Visibility.Collapsed;
                    device.OptionsNotSelected = System.Windows.Visibility.Visible;
                }
                computer.OptionsWhenSelected = System.Windows.Visibility.Visible;
                computer.OptionsNotSelected = System.Windows.Visibility.Collapsed;
                // Set before the rebind, which restores the selection from this field.
                m_CurrentSelectedItem = computer;
                ItemCollection<Item> MyCollection = MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFolders.Collection;
                UpdateListViewItems(MyCollection);
            }
            catch
            {
            }
        }

        void MyFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's CommandParameter carries the folder Id. When nothing matches, null
            // reaches HandleSelection, which resets every row and then stops in its catch without
            // rebinding.
            ItemComputer target = FindFolder(sender as Button);
            HandleSelection(target);
        }

        private ItemComputer FindFolder(Button aButton)
        {
            if (aButton == null)
            {
                return null;
            }

            string id = aButton.CommandParameter as string;
            if (id == null)
            {
                return null;
            }

            // Linear search that returns the first folder whose Id matches, or null if there is
            // none.
            foreach (ItemComputer item in MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFolders.Collection)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }

            return null;
        }

        void MyRemoveFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ItemComputer selectedItem = m_CurrentSelectedItem;
            // Without a remembered selection, a message is shown and nothing is removed.
            if (selectedItem == null)
            {
                MessageBox.Show(Properties.Resources.Inf_RemoveFolder, Properties.Resources.Lbl_PocketCloud, MessageBoxButton.OK);
                return;
            }

            MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFolders.Collection.Remove(selectedItem);
            ItemCollection<Item> MyCollection = MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFolders.Collection;
            // The selection is cleared before the rebind so the removed item is not looked for
            // again.
            m_CurrentSelectedItem = null;
            UpdateListViewItems(MyCollection);
            MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
            SettingsWindow.TheSetting.EnableApply();
        }

        void MyAddFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.ShowNewFolderButton = true;
            DialogResult result = dlg.ShowDialog();
            if (result == DialogResult.OK)
            {
                string MyFolderPath = dlg.SelectedPath;
                // When ContainsFolder reports the path, a message names it and nothing is added.
                if (MainWindow.TheMainWindow.TheDataSourceComponent.ContainsFolder(MyFolderPath) == true)
                {
                    MessageBox.Show(Properties.Resources.Inf_FolderList + "    " + MyFolderPath, Properties.Resources.Lbl_PocketCloud);
                    return;
                }
                string type = "Normal";
                // New entries get the "Normal" type, the closed-folder icon and the grey
                // background.
                ItemComputer item = new ItemComputer(type, MyFolderPath, TalnerelFiles.FolderClosed, TalnerelImages.GreyBack);
                MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFolders.Collection.Add(item);

                ItemCollection<Item> MyCollection = MainWindow.TheMainWindow.TheDataSourceComponent.MyExposedFolders.Collection;
                UpdateListViewItems(MyCollection);
                MainWindow.TheMainWindow.TheMiscellStuff.SettingsModified = true;
                SettingsWindow.TheSetting.EnableApply();
            }
        }
    }
}
