/*
 * Holds one computer's root folders. The parameterless constructor adds nothing, while passing an
 * Id fills six sample folders that share that Id, a fixed path and the current time.
 */
using System;
using System.IO;
using PocketCloudDesktopApp.Miscellaneous;

#pragma warning disable 1591

namespace PocketCloudDesktopApp.DataSource
{
  public class DataSourceRootFolders : DataSourceCommon<Item>
  {
    public DataSourceRootFolders()
    {
    }

    public DataSourceRootFolders(String computerId)
    {
      PopulateDummyFolders(computerId);
    }

    private void PopulateDummyFolders(String computerId)
    {
      // The seed is the current millisecond, 0 to 999, so instances made within the same
      // millisecond get equal values. Each Next(0, 100) call yields a value from 0 to 99.
      Random rand = new Random(DateTime.Now.Millisecond);
      Item item = null;
      DateTime dt = DateTime.Now;

      item = new Item(computerId, "A Computer", ItemCategory.FOLDER, "Desktop", @"Path/Name/Tbd", 0, dt, 0, (UInt32)rand.Next(0, 100));
      Collection.Add(item);

      item = new Item(computerId, "A Computer", ItemCategory.FOLDER, "Documents", @"Path/Name/Tbd", 0, dt, 0, (UInt32)rand.Next(0, 100));
      Collection.Add(item);

      item = new Item(computerId, "A Computer", ItemCategory.FOLDER, "Videos", @"Path/Name/Tbd", 0, dt, 0, (UInt32)rand.Next(0, 100));
      Collection.Add(item);

      item = new Item(computerId, "A Computer", ItemCategory.FOLDER, "Pictures", @"Path/Name/Tbd", 0, dt, 0, (UInt32)rand.Next(0, 100));
      Collection.Add(item);

      item = new Item(computerId, "A Computer", ItemCategory.FOLDER, "Music", @"Path/Name/Tbd", 0, dt, 0, (UInt32)rand.Next(0, 100));
      Collection.Add(item);

      item = new Item(computerId, "A Computer", ItemCategory.FOLDER, "Recent", @"Path/Name/Tbd", 0, dt, 0, (UInt32)rand.Next(0, 100));
      Collection.Add(item);
    }
  }
}
