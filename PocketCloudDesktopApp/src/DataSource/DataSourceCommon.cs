/*
 * Holds a list of loaded items with the data needed for paging: a search key, an item type and a
 * virtual total count. DataSourceCommon only creates an ItemCollection and fills in these values
 * from its constructors. ItemCollection keeps the items in an ObservableCollection so bound views
 * see each change, and it compares the total with the loaded count to tell whether more items
 * remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace PocketCloudDesktopApp.DataSource
{   
    [Serializable()]
    public class ItemCollection<T> : IEnumerable<T>
    {
        ObservableCollection<T> itemCollection = new ObservableCollection<T>();
        public ObservableCollection<T> TheCollection
        {
            get { return itemCollection; }
            // This swaps the instance itself, so handlers attached to the old collection stop
            // seeing changes.
            set { itemCollection = value; }
        }

        
        public IEnumerator<T> GetEnumerator()
        {
            return itemCollection.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(T item)
        {
            this.itemCollection.Add(item);
        }

        public void Insert(int index, T item)
        {
            this.itemCollection.Insert(index, item);
        }

        public void Remove(T item)
        {
            this.itemCollection.Remove(item);
        }

        /// <summary>
        /// Removing from the last index down keeps each index valid, and it raises one Remove
        /// notification per item instead of the single Reset that Clear raises.
        /// </summary>
        public void RemoveAll()
        {
            int count = this.itemCollection.Count();
            for (int i = count - 1; i >= 0; i--)
                this.itemCollection.RemoveAt(i);
        }

        /// <summary>
        /// Binary serialization skips this field, so after deserialization it holds its default
        /// value, not the empty string.
        /// </summary>
        [NonSerialized]
        private string m_KeyOfSearch = "";
        public string KeyOfSearch
        {
            get { return m_KeyOfSearch; }
            set { m_KeyOfSearch = value; }
        }

        private DataSourceType m_DataSourceItemsType;
        public DataSourceType DataSourceItemsType
        {
            get { return m_DataSourceItemsType; }
            set { m_DataSourceItemsType = value; }
        }

        /// <summary>
        /// Binary serialization skips this field too, so it reads 0 afterwards and HasMoreItems
        /// becomes false.
        /// </summary>
        [NonSerialized]
        private int m_virtualCount;

        public int VirtualCount
        {
            get { return m_virtualCount; }
            set { m_virtualCount = value; }
        }

        public Boolean HasMoreItems
        {
            get {
                // An empty list reports no more items even when VirtualCount is positive.
                if (this.itemCollection.Count() == 0)
                    return false;
                // For example, a VirtualCount of 50 with 20 items loaded gives true, and with 50
                // loaded gives false.
                return (VirtualCount > this.itemCollection.Count());
            }
        }
    }

    [Serializable()]
    public class DataSourceCommon<T>
    {
        private ItemCollection<T> _Collection;
        public DataSourceCommon()
        {
            _Collection = new ItemCollection<T>();
        }

        public DataSourceCommon(DataSourceType itemType)
        {
            _Collection = new ItemCollection<T>();
            _Collection.DataSourceItemsType = itemType;
        }

        public DataSourceCommon(DataSourceType itemType, int virtualcount, String kos)
        {
            _Collection = new ItemCollection<T>();
            _Collection.DataSourceItemsType = itemType;
            _Collection.VirtualCount = virtualcount;
            _Collection.KeyOfSearch = kos;
        }
        
        public ItemCollection<T> Collection
        {
            get
            {
                return (_Collection);
            }
            set
            {
                _Collection = value;
            }
        }
    }
}
