/*
 * Holds the shared-file entries and reports changes through ShareChanged with pipe-separated
 * messages. AddItem and RemoveAllItem raise nothing, so additions reach listeners only when
 * ItemShareChangedToUI is called. RemoveItem raises its own message.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;

namespace PocketCloudDesktopApp.DataSource
{
    public class DataSourceShare : DataSourceCommon<ItemShare>
    {
        /// <summary>
        /// Starts true; in the code here it is only stored and returned through ActionFinish.
        /// </summary>
        private bool actionFinish = true;

        #region Events
        public event PropertyChangedEventHandler ShareChanged;

        protected void OnPropertyChangedShare(string propertyName)
        {
            var eh = ShareChanged;
            if (eh != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                eh(this, e);
            }
        }
        #endregion
        public DataSourceShare()
        {
        }

        public void AddItem(ItemShare itemShare)
        {
            Collection.Add(itemShare);
        }

        public void ItemShareChangedToUI()
        {            
            OnPropertyChangedShare("AddShareItem|");
        }

        /// <summary>
        /// Removes only the first entry whose Id matches, then raises
        /// "RemoveShareItem||Item=&lt;id&gt;". The break stops the loop over the changed
        /// collection; no match raises nothing.
        /// </summary>
        public void RemoveItem(ItemShare itemShare)
        {
            foreach (ItemShare item in this.Collection)
            {
                if (item.Id == itemShare.Id)
                {
                    this.Collection.Remove(item);
                    OnPropertyChangedShare("RemoveShareItem||Item=" + item.Id);
                    break;
                }
            }
        }

        public void RemoveAllItem()
        {
            // Iterating a copied list lets each entry be removed from the live collection without
            // disturbing the loop.
            foreach (ItemShare item in new System.Collections.Generic.List<ItemShare>(this.Collection))
            {
                this.Collection.Remove(item);
            }
        }

        public bool ActionFinish
        {
            get { return actionFinish; }
            set { actionFinish = value; }
        }
    }
}
