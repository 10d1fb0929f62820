/*
 * Builds the list of folders from the folder config file or from a default list. Only records
 * whose path is non-empty and exists on disk are kept. Records that do not compare as "Normal"
 * take their path from the user's special folder for that id. When any record is dropped, the
 * config file is rewritten with only the kept entries.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows;
using System.Collections.Generic;
using PocketCloudDesktopApp.Miscellaneous;

#pragma warning disable 1591

namespace PocketCloudDesktopApp.DataSource
{
  [Serializable]
  public class DataSourceExposedFolders : DataSourceCommon<Item>
  {
    /// <summary>
    /// Shared by all instances, so the first mock list names its folder AFolder1 and the next one
    /// AFolder2.
    /// </summary>
    private static Int32 count = 1;

    public DataSourceExposedFolders(Boolean fromFile)
    {
      LoadFolderListFromConfigFileOrDefault(fromFile);
    }

    /// <summary>
    /// The string argument is not used.
    /// </summary>
    public DataSourceExposedFolders(String test)
    {
      PopulateMockFolders();
    }

    private void LoadFolderListFromConfigFileOrDefault(Boolean fromFile)
    {
      // A failure partway through leaves the folders added so far in the list and skips the config
      // rewrite.
      try
      {
        Collection.RemoveAll();
        ArrayList folderList = null;

        if (fromFile)
        {
          // Read list of tags with paths from the config file.
          folderList = Utils.ParseFolderConfigFile();
        }
        else
        {
          // Take the default list.
          folderList = Utils.DefaultFolderList();
        }

        // Fill the main folder list.
        List<Item> processedFolderList = new List<Item>();
        foreach (Utils.CommandInfo.FolderRecord folder in folderList)
        {
          if (folder.folderpath != null && 0 < folder.folderpath.Length)
          {
            // Existence is tested on the recorded path, before the special-folder substitution
            // below.
            if (Directory.Exists(folder.folderpath))
            {
              String pathName = folder.folderpath;
              if (!Utils.CompareString(folder.id, "Normal"))
              {
                // This is a special Windows folder. May not be available.
                pathName = Utils.GetUserSpecialFolderPath(folder.id);
              }

              ItemComputer item = new ItemComputer(folder.id /* tag name */, pathName,
                TalnerelFiles.GetRootFoldersImage(pathName), null);
              Collection.Add(item);

              // Make a new list with added folders only.
              processedFolderList.Add(item);
            }
          }
        }

        // For example, five records with two missing paths leave three items; 5 is not 3, so the
        // file is rewritten with those three.
        if (folderList.Count != processedFolderList.Count)
        {
          // Something is not found. Update the config file to reflect newly processed items.
          Utils.ApplyChangesToConfigFile(processedFolderList);
        }
      }
      catch (Exception e)
      {
        MainWindow.TheMainWindow.TalnerelMessage("[?LoadFolderListFromConfigFileOrDefault] " + e.Message);
      }
    }

    /// <summary>
    /// Each path is followed by '|', so C:\A and C:\B give C:\A|C:\B| with a trailing separator. An
    /// empty list gives an empty string.
    /// </summary>
    public String FolderListAsString()
    {
      String folderList = "";

      foreach (Item folder in Collection)
      {
        folderList += folder.Pathname + "|";
      }

      return folderList;
    }

    private void PopulateMockFolders()
    {
      Item item = new Item("AFolder" + count++, @"C:\Users\SampleUser\Downloads\WpfApplication", TalnerelFiles.FolderClosed);
      Collection.Add(item);

      item = new Item("AFolder", @"C:\Windows", TalnerelFiles.FolderClosed);
      Collection.Add(item);

      item = new Item("AFolder", @"C:\SampleUserWin8\Projects\WorkArea\PCDesktopAppDev\PocketCloudDesktopApp\PocketCloudDesktopApp\bin\Debug", TalnerelFiles.FolderClosed);
      Collection.Add(item);

      item = new Item("AFolder", @"C:\Windows", TalnerelFiles.FolderClosed);
      Collection.Add(item);
    }
  }
}
