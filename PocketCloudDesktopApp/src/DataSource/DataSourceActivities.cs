/*
 * Keeps the list of transfer activities and reports changes through the ActivityChanged event. The
 * event's property name carries a pipe-separated message rather than a real property name. The two
 * add methods build a Pending ItemActivity with a total size of zero. When an earlier transaction
 * id is given, they look that id up in the main window's shared activity list and put the new
 * activity in its place at the same position. Otherwise the new activity is appended to this
 * source's own collection. TransactionNotified and CleanActivityManually only raise the event and
 * change no list.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;

namespace PocketCloudDesktopApp.DataSource
{
    public class DataSourceActivities : DataSourceCommon<ItemActivity>
    {
        #region Events
        public event PropertyChangedEventHandler ActivityChanged;

        /// <summary>
        /// The delegate is copied to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot leave a null to invoke.
        /// </summary>
        protected void OnPropertyChangedActivity(string propertyName)
        {
            var eh = ActivityChanged;
            if (eh != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                eh(this, e);
            }
        }
        #endregion
        public DataSourceActivities()
        {
        }

        /// <summary>
        /// The activity starts with total size 0 and status Pending, so its progress reads 0 and
        /// its size text reads "Preparing..." until TotalToDownload is set.
        /// </summary>
        public void AddDownloadItem(string tranId, string fileName, ItemComputer transferOriginComputer, ItemComputer transferTargetComputer, ItemActivity.TransferType fileTransferType, Item downloadItem, Item downloadItemFolder, ItemActivity.LaunchType launchAfterwards, ItemActivity.PreviewDownloadType downloadType,PropertyChangedEventHandler previewHandler,string origTran)
        {
            ItemActivity newActivity = new ItemActivity(tranId, fileName, transferOriginComputer, transferTargetComputer, fileTransferType, 0, ItemActivity.ActivityStatus.Pending, downloadItem, downloadItemFolder, launchAfterwards, downloadType, null);
            // previewHandler is attached only for Launch2_PreviewLaunch; the activity raises it
            // once its status turns to Success.
            if (launchAfterwards == ItemActivity.LaunchType.Launch2_PreviewLaunch)
            {
                newActivity.ItemActivityPreviewReady += previewHandler;
            }
            bool replaced = false;
            // When origTran is given, the activity with that id is swapped out in place rather
            // than a second entry being added.
            if (origTran != null)
            {
                // The lock is taken on the main window's activity collection object, so other code
                // locking that same object is kept out while the list is searched and edited.
                lock (MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection)
                {
                    foreach (ItemActivity activity in MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection)
                    {
                        if (activity.Id == origTran)
                        {
                            // The index is read before removal so the insert lands at the old
                            // activity's position; for example, an old activity at index 2 of 5 is
                            // removed, leaving 4, and the new one is inserted at index 2.
                            int index = MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.TheCollection.IndexOf(activity);
                            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.Remove(activity);
                            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.Insert(index, newActivity);
                            replaced = true;
                            // Leaving the loop right after the edit keeps the foreach from
                            // advancing over a collection it has just changed.
                            break;
                        }
                    }
                }
            }
            // If origTran was null or matched no id, the activity is appended to this data
            // source's own collection instead.
            if (replaced == false)
            {
                Collection.Add(newActivity);
            }
            // The message reads "AddDownloadItem|txn=<tranId>|Item=<item id>|computer=<computer
            // id>"; downloadItem must be non-null here and in the ItemActivity constructor.
            OnPropertyChangedActivity("AddDownloadItem|txn=" + tranId
                                                 +"|Item="+downloadItem.Id
                                                 +"|computer="+downloadItem.ComputerId);
        }

        /// <summary>
        /// Follows the same replace-or-append flow as AddDownloadItem. Uploads never get a preview
        /// handler and are always created with the silent preview type; storageFile is handed to
        /// the constructor.
        /// </summary>
        public void AddUploadItem(string tranId, string fileName, ItemComputer transferOriginComputer, ItemComputer transferTargetComputer, ItemActivity.TransferType fileTransferType, Item uploadItem, Item targetFolderItem, ItemActivity.LaunchType launchAfterwards,string storageFile, string origTran)
        {
            ItemActivity newActivity = new ItemActivity(tranId, fileName, transferOriginComputer, transferTargetComputer, fileTransferType, 0, ItemActivity.ActivityStatus.Pending, uploadItem, targetFolderItem, launchAfterwards, ItemActivity.PreviewDownloadType.Download0_Silent, storageFile);
            bool replaced = false;
            if (origTran != null)
            {
                lock (MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection)
                {
                    foreach (ItemActivity activity in MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection)
                    {
                        if (activity.Id == origTran)
                        {
                            int index = MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.TheCollection.IndexOf(activity);
                            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.Remove(activity);
                            MainWindow.TheMainWindow.TheDataSourceComponent.MyActivityList.Collection.Insert(index, newActivity);
                            replaced = true;
                            break;
                        }
                    }
                }
            }
            if (replaced == false)
            {
                Collection.Add(newActivity);
            }
            OnPropertyChangedActivity("AddUploadItem|txn=" + tranId
                                                 + "|Item=" + uploadItem.Id
                                                 + "|computer=" + uploadItem.ComputerId);
        }
                
        /// <summary>
        /// Raises "TransactionNotified|txn=&lt;tranId&gt;|" without touching any collection.
        /// </summary>
        public void TransactionNotified(string tranId)
        {
            OnPropertyChangedActivity("TransactionNotified|txn=" + tranId+"|");
        }

        /// <summary>
        /// Raises the event with an empty name; nothing is removed by this method itself.
        /// </summary>
        public void CleanActivityManually() 
        {
            OnPropertyChangedActivity("");
        }        
    }
}
