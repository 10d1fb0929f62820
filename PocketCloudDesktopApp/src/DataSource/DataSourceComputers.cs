/*
 * Keeps the ordered list of storage and device entries: six fixed entries (labels, cloud services
 * and this device) come first, and remote computers follow. Remote computers are added or updated
 * by Id, removed, or marked offline. Adding, updating and removing renumber the ordinals so that
 * COMPUTER entries count from 0 in list order and every other entry gets -1. Rebuilding, sorting,
 * numbering, the Dropbox update and add-or-modify take the lock on m_CollObj, but lookups, offline
 * marking and removal walk the list without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using PocketCloudDesktopApp.Miscellaneous;


#pragma warning disable 1591

namespace PocketCloudDesktopApp.DataSource
{
  [Serializable]
  public class DataSourceComputers : DataSourceCommon<ItemComputer>
  {
    private Object m_CollectionLock = new Object();
    /// <summary>
    /// Held while the list is rebuilt, searched and added to, renumbered or given its Dropbox
    /// entry. C# locks are re-entrant on one thread, so AddOrModifyComputer can call
    /// EnumeratePremium while it already holds this lock.
    /// </summary>
    private Object m_CollObj = new Object();

    /// <summary>
    /// With populate false, nothing is added here.
    /// </summary>
    public DataSourceComputers(Boolean populate)
    {
      if (populate)
      {
        PopulateDeviceButtons();
      }
    }

    /// <summary>
    /// Appends in this order: 0 Cloud Storages label, 1 My Cloudbin, 2 Dropbox, 3 This Device
    /// label, 4 this device, 5 Remote Devices label. UpdateDropboxLogin reinserts Dropbox at index
    /// 2 to match this layout.
    /// </summary>
    private void PopulateDeviceButtons()
    {
      ItemComputer cloudLabel = new ItemComputer("Cloud Storages", ItemCategory.LABEL, null, null);
      Collection.Add(cloudLabel);

      ItemComputer cloudbin = new ItemComputer("My Cloudbin", ItemCategory.CLOUBIN, TalnerelImages.CloudLogo, TalnerelImages.CloudBack);
      Collection.Add(cloudbin);

      ItemComputer dropbox = new ItemComputer("Dropbox", ItemCategory.DROPBOX, TalnerelImages.DropboxLogo, TalnerelImages.DropboxBack);
      Collection.Add(dropbox);

      ItemComputer thisDeviceLabel = new ItemComputer("This Device", ItemCategory.LABEL, null, null);
      Collection.Add(thisDeviceLabel);

      ItemComputer thisDevice = new ItemComputer(Miscellaneous.Utils.ThisDeviceName, ItemCategory.THISDEVICE, TalnerelImages.WindowLogo, TalnerelImages.WindowBack);
      Collection.Add(thisDevice);

      ItemComputer remoteLabel = new ItemComputer("Remote Devices", ItemCategory.LABEL, null, null);
      Collection.Add(remoteLabel);
    }

    /// <summary>
    /// When the first entry is not a label, every COMPUTER entry is kept in its current order, all
    /// other entries are dropped, and the six fixed entries are recreated ahead of the kept
    /// computers. An empty list also takes this path and ends with only the fixed entries.
    /// </summary>
    public void AnnexLabelXtra()
    {
      lock (m_CollObj)
      {
        // Only the first entry is checked, so a list that starts with any label is left as it is.
        if (Collection.Count() != 0 && Collection.ElementAt(0).Category == ItemCategory.LABEL)
        {
          // Labels are already in place.
          return;
        }

        List<ItemComputer> computers = new List<ItemComputer>();

        // Keep only the remote computers.
        foreach (ItemComputer item in Collection)
        {
          if (item.Category == ItemCategory.COMPUTER)
          {
            computers.Add(item);
          }
        }

        // Put the LABEL names first.
        Collection.RemoveAll();
        // New objects replace the old fixed entries, so state set on them before, such as the
        // Dropbox back image, goes back to its initial value.
        PopulateDeviceButtons();

        foreach (ItemComputer item in computers)
        {
          Collection.Add(item);
        }
      }
    }

    /// <summary>
    /// Fixed entries are checked too. An empty list gives false.
    /// </summary>
    public Boolean HasLiveComputer()
    {
      foreach (ItemComputer computer in this.Collection)
      {
        if (computer.ComputerPresence == AetherServiceLib.IPresenceState.USER_ONLINE)
        {
          return true;
        }
      }

      return false;
    }

    public Boolean HasComputer(String uniqueId)
    {
      foreach (ItemComputer computer in Collection)
      {
        if (computer.Id.Equals(uniqueId))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Copies the fields into an existing entry with the same Id, or appends the computer if no
    /// entry matches. Either way ordinals are renumbered. Returns the Id, or null when an
    /// exception is caught and logged.
    /// </summary>
    public String AddOrModifyComputer(ItemComputer computer)
    {
      try
      {
        // The search and the add hold the lock that relabelling, sorting and the Dropbox entry take.
        lock (m_CollObj)
        {
          foreach (ItemComputer item in Collection)
          {
            // A match copies the incoming fields onto the stored object, so other references to
            // that entry see the change. The passed-in object is not stored.
            if (item.Id.Equals(computer.Id))
            {
              // Modify the existing item.
              item.Title = computer.Title;
              item.ComputerName = computer.ComputerName;
              item.Category = computer.Category;
              item.Gmail = computer.Gmail;
              item.RdpEnabled = computer.RdpEnabled;
              item.VncEnabled = computer.VncEnabled;
              item.CompanionVersion = computer.CompanionVersion;
              item.ClientOSVersion = computer.ClientOSVersion;
              item.Wakeable = computer.Wakeable;
              item.Bewakeup = computer.Bewakeup;
              item.ComputerPresence = computer.ComputerPresence;
              item.ComputerStatus = computer.ComputerStatus;
              item.SetCompanionVersionStatus();

              String prevUniqueId = item.Id;
              // This runs while m_CollObj is still held. The nested lock succeeds because the same
              // thread already owns it.
              EnumeratePremium();
              MainWindow.TheMainWindow.TalnerelMessage("[AddOrModifyComputer] Modifying an existing computer: " + computer.Title);

              return prevUniqueId;
            }
          }

          // Else add a new item.
          Collection.Add(computer);
        }

        // The new entry gets its ordinal here. For example, the first remote computer after the
        // six fixed entries becomes Ordinal 0.
        this.EnumeratePremium();
        MainWindow.TheMainWindow.TalnerelMessage("[AddOrModifyComputer] Adding a new computer: " + computer.Title);

        return computer.Id;
      }
      catch (Exception e)
      {
        // A null computer also ends here, failing on its Id or Title, so the method returns null.
        MainWindow.TheMainWindow.TalnerelMessage("[?AddOrModifyComputer] " + e.Message);
      }

      return null;
    }

    /// <summary>
    /// Rebuilds the list with the non-COMPUTER entries first, in their existing order, then the
    /// COMPUTER entries sorted by title and numbered from 0 in that sorted order.
    /// </summary>
    private void SortByGmailOrg()
    {
      try
      {
        lock (m_CollObj)
        {
          // Separate the regular device names from the the labels.
          List<ItemComputer> notComputers = new List<ItemComputer>();
          foreach (ItemComputer item in Collection)
          {
            if (item.Category != ItemCategory.COMPUTER)
            {
              notComputers.Add(item);
            }
          }

          // Separate the remote computers
          List<ItemComputer> onlyComputers = new List<ItemComputer>();
          foreach (ItemComputer item in Collection)
          {
            if (item.Category == ItemCategory.COMPUTER)
            {
              onlyComputers.Add(item);
            }
          }

          Collection.TheCollection.Clear();

          // Sort only the computers, in alphabetical order, and assign an ordial to them as well.
          onlyComputers.Sort(ComparisonByTitle);

          Int32 ord = 0;
          // Put the LABEL names first.
          foreach (ItemComputer item in notComputers)
          {
            // No entry in notComputers is a COMPUTER, so this branch does not fire, and the fixed
            // entries keep the Ordinal they already had.
            if (item.Category == ItemCategory.COMPUTER)
            {
              item.Ordinal = ord++;
            }

            item.SetPremiumStatus();
            Collection.Add(item);
          }

          foreach (ItemComputer item in onlyComputers)
          {
            if (item.Category == ItemCategory.COMPUTER)
            {
              item.Ordinal = ord++;
            }

            item.SetPremiumStatus();
            Collection.Add(item);
          }
        }
      }
      catch (Exception e)
      {
        MainWindow.TheMainWindow.TalnerelMessage("[?SortByGmailOrg] " + e.Message);
      }
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so the titles Beta, alpha and Alpha sort as
    /// Alpha, Beta, alpha.
    /// </summary>
    private static Int32 ComparisonByTitle(ItemComputer a, ItemComputer b)
    {
      return (String.Compare(a.Title, b.Title, StringComparison.Ordinal));
    }

    /// <summary>
    /// For example, the six fixed entries followed by PC-A and PC-B get six values of -1, then 0
    /// and 1. Every entry also refreshes its premium status.
    /// </summary>
    private void EnumeratePremium()
    {
      try
      {
        Int32 ord = 0;

        lock (m_CollObj)
        {
          foreach (ItemComputer item in Collection)
          {
            if (item.Category == ItemCategory.COMPUTER)
            {
              item.Ordinal = ord++;
            }
            else
            {
              item.Ordinal = -1;
            }
            item.SetPremiumStatus();
          }
        }
      }
      catch (Exception e)
      {
        MainWindow.TheMainWindow.TalnerelMessage("[?EnumeratePremium] " + e.Message);
      }
    }

    /// <summary>
    /// Only the first entry whose Id matches is changed. Ordinals are not renumbered.
    /// </summary>
    public Boolean MarkComputerOffline(String uniqueId)
    {
      foreach (ItemComputer item in Collection)
      {
        if (item.Id.Equals(uniqueId))
        {
          item.ComputerPresence = AetherServiceLib.IPresenceState.USER_OFFLINE;
          item.SetCompanionVersionStatus();
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Searches the list held by the main window's data source component, not this instance's own
    /// list, and returns the first DROPBOX entry or null.
    /// </summary>
    public ItemComputer FindDropBoxComputer()
    {
      ItemComputer itemComputer = null;
      foreach (var item in MainWindow.TheMainWindow.TheDataSourceComponent.MyComputerList.Collection)
      {
        if (ItemCategory.DROPBOX == item.Category)
        {
          itemComputer = item;
          break;
        }
      }
      return itemComputer;
    }

    public Boolean RemoveComputerPermanently(String uniqueId)
    {
      foreach (ItemComputer item in Collection)
      {
        if (item.Id.Equals(uniqueId))
        {
          // The method returns right after Remove, so the loop never advances over the changed
          // list.
          Collection.Remove(item);
          EnumeratePremium();
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// The random Ids run from 101 to 200 inclusive, so they can repeat. An even Id such as 148
    /// gets the tablet text, and an odd Id such as 149 gets the remote text.
    /// </summary>
    private void PopulateDummyComputers()
    {
      ItemComputer item = null;
      Random rand = new Random();

      for (Int32 i = 0; i < 5; i++)
      {
        String id = rand.Next(101, 201).ToString();
        String title = "Computer (" + (i + 1) + ")";
        item = new ItemComputer(id, title);
        item.Subtitle = "Ola! This is Computer (" + (i + 1) + ")";
        if ((Convert.ToInt32(id) % 2) == 0)
        {
          item.Image = TalnerelImages.WindowLogo;
          item.Category = ItemCategory.COMPUTER;
          item.Content = "This tablet device";
        }
        else
        {
          item.Image = TalnerelImages.WindowLogo;
          item.Category = ItemCategory.COMPUTER;
          item.Content = "Remote computer discovered";
        }

        Collection.Add(item);
      }
    }

    /// <summary>
    /// Sets CloudBack when logged in and DropboxBack when not, creating the Dropbox entry first if
    /// none exists.
    /// </summary>
    public void UpdateDropboxLogin(Boolean isLoggedIn)
    {
      if (Collection == null)
      {
        return;
      }

      lock (m_CollObj)
      {
        Boolean exists = false;
        foreach (ItemComputer computer in Collection)
        {
          if (computer.Category == ItemCategory.DROPBOX)
          {
            exists = true;

            if (isLoggedIn)
            {
              // Logged in to Dropbox service.
              computer.ImageBack = TalnerelImages.CloudBack;
            }
            else
            {
              computer.ImageBack = TalnerelImages.DropboxBack;
            }

            return;
          }
        }

        // Not exists. Add new.
        if (!exists)
        {
          ItemComputer computer = new ItemComputer("Dropbox", ItemCategory.DROPBOX, TalnerelImages.DropboxLogo, TalnerelImages.DropboxBack);
          Collection.Insert(2, computer);

          if (isLoggedIn)
          {
            // Logged in to Dropbox service.
            computer.ImageBack = TalnerelImages.CloudBack;
          }
          else
          {
            computer.ImageBack = TalnerelImages.DropboxBack;
          }
        }
      }
    }

    private void CancelAllBrowseAfterWake()
    {
      foreach (ItemComputer computer in Collection)
      {
        computer.CancelBrowseAfterWake();
      }
    }

    /// <summary>
    /// Every pending browse-after-wake is cleared first, so afterwards only the given computer can
    /// hold a request, and only if it is wakable and USER_SLEEPING.
    /// </summary>
    public void RequestBrowseAfterWake(ItemComputer computer)
    {
      CancelAllBrowseAfterWake();

      if (computer.IsWakable && computer.ComputerPresence == AetherServiceLib.IPresenceState.USER_SLEEPING)
      {
        computer.RequestBrowseAfterWake();
      }
    }

    public void CancelAllSearchAfterWake()
    {
      foreach (ItemComputer item in Collection)
      {
        item.CancelSearchAfterWake();
      }
    }
  }
}
