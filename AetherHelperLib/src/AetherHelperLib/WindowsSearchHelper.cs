/*
 * Finds files whose names match a pattern under a list of folders and appends their paths to a
 * caller-supplied list, which is never cleared, so earlier entries stay. PerformSearch checks a
 * registry key to choose a method. If the key is present, it builds a Windows Search SQL query
 * scoped to the folders and reads item URLs over OLE DB. Otherwise it walks each folder
 * recursively with a wildcard match and skips hidden files and folders. Many failures are caught
 * and ignored.
 */
using Microsoft.Search.Interop;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using Microsoft.Win32;

namespace AetherHelperLib
{
    public class WindowsSearchHelper
    {
        /// <summary>
        /// Returns true only if the key opens under HKLM. Any exception, such as denied access,
        /// leaves the result false.
        /// </summary>
        public bool IsWinSearchEnabled()
        {
            bool status = false;
            try
            {
                RegistryKey localMachine = Registry.LocalMachine;
                string keyName = "SOFTWARE\\Microsoft\\Windows Desktop Search";
                RegistryKey regkey = localMachine.OpenSubKey(keyName);
                if (regkey != null)
                {
                    status = true;
                    regkey.Close();
                }
                localMachine.Close();
            }
            catch (Exception)
            { }
            return status;
        }

        /// <summary>
        /// With an empty folder list, the custom search adds nothing and returns 0, while the
        /// indexed search returns -1.
        /// </summary>
        public int PerformSearch(string pattern, List<string> folders, ref List<string> results)
        {
            if (!IsWinSearchEnabled())
                return PerformCustomSearch(pattern, folders, ref results);
            else
                return PerformWindowsSearch(pattern, folders, ref results);
        }

        public int PerformCustomSearch(string pattern, List<string> folders, ref List<string> results)
        {
            foreach (string foldername in folders)
            {
                SearchInFolder(foldername, pattern, ref results);
            }
            return 0;
        }

        /// <summary>
        /// An exception from a bad or inaccessible top folder abandons only that folder, and the
        /// loop in PerformCustomSearch goes on with the next one.
        /// </summary>
        public int SearchInFolder(string foldername, string searchstring, ref List<string> results)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(foldername);
                SearchFiles(dirInfo, searchstring, ref results);
            }
            catch (Exception)
            { }
            return 0;
        }

        public int SearchFiles(DirectoryInfo dirInfo, string searchstring, ref List<string> results)
        {
            // Matching covers only this directory: "rep" becomes "*rep*", which matches
            // "report.doc".
            FileInfo[] allFiles = dirInfo.GetFiles("*" + searchstring + "*");
            IterateFiles(allFiles, ref results);

            // Every subdirectory is descended into whatever the pattern. A hidden one is skipped
            // with its whole subtree, and an exception inside one subtree ends only that branch.
            DirectoryInfo[] allDirectory = dirInfo.GetDirectories();
            foreach (DirectoryInfo di in allDirectory)
            {
                try
                {
                    if (!IsFileOrDirectoryHidden(di.FullName))
                    {
                        SearchFiles(di, searchstring, ref results);
                    }
                }
                catch (Exception)
                { }
            }
            return 0;
        }

        /// <summary>
        /// IsFileOrDirectoryHidden catches its own errors and reports true, so a file whose
        /// attributes can't be read is left out rather than added.
        /// </summary>
        public int IterateFiles(FileInfo[] relevantFiles, ref List<string> results)
        {
            int fileIndex;
            FileInfo currentFile;

            for (fileIndex = 0; fileIndex < relevantFiles.Length; fileIndex++)
            {
                currentFile = relevantFiles[fileIndex];
                try
                {
                    if (!IsFileOrDirectoryHidden(currentFile.FullName))
                    {
                        results.Add(currentFile.FullName);
                    }
                }
                catch (Exception)
                { }
            }
            return 0;
        }

        /// <summary>
        /// Returns true when the Hidden bit is set or when reading attributes throws. Returns false
        /// when the path is neither an existing file nor an existing directory.
        /// </summary>
        public static bool IsFileOrDirectoryHidden(string filepath)
        {
            //Normalize the file path
            try
            {
                string normalizedpath = filepath;
                if (filepath.StartsWith("file:"))
                {
                    // "file:C:/x" becomes "C:/x".
                    normalizedpath = filepath.Remove(0, "file:".Length);
                }

                if (File.Exists(normalizedpath))
                {
                    return ((File.GetAttributes(normalizedpath) & FileAttributes.Hidden) == FileAttributes.Hidden);
                }
                else if (Directory.Exists(normalizedpath))
                {
                    var di = new DirectoryInfo(normalizedpath);
                    return ((di.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden);
                }
            }
            catch (Exception)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the "SystemIndex" catalog for item URLs only, highest rank first.
        /// </summary>
        public int PerformWindowsSearch(string pattern, List<string> folders, ref List<string> results)
        {
            CSearchManager manager = new CSearchManager();
            CSearchCatalogManager catalogManager = manager.GetCatalog("SystemIndex");
            ISearchQueryHelper queryHelper = catalogManager.GetQueryHelper();

            queryHelper.QuerySelectColumns = "System.ItemUrl";
            queryHelper.QuerySorting = "System.Search.Rank DESC";

            if (folders.Count > 0)
            {
                queryHelper.QueryWhereRestrictions = "AND (";
                for (int index = 0; index < folders.Count; index++)
                {
                    // Backslashes become forward slashes, and single quotes are doubled to fit
                    // inside the SQL literal: C:\It's becomes C:/It''s.
                    string filepath = folders[index].Replace("\\", "/").Replace("'", "''");

                    // With two folders, this builds "AND (scope='file:C:/a' OR
                    // scope='file:D:/b')".
                    if (index == folders.Count - 1)
                        queryHelper.QueryWhereRestrictions += "scope='file:" + filepath + "'";
                    else
                        queryHelper.QueryWhereRestrictions += "scope='file:" + filepath + "' OR ";
                }
                queryHelper.QueryWhereRestrictions += ")";
            }
            else
                return -1;

            // The select, sort and where settings above must already be set, because this call
            // folds them into the generated SQL along with the pattern.
            string queryString = queryHelper.GenerateSQLFromUserQuery(pattern);
            return GetSearchResult(queryString, ref results);
        }

        /// <summary>
        /// An OleDbException returns 0, just as no rows does. The finally block releases the reader
        /// and connection on every exit path.
        /// </summary>
        private int GetSearchResult(string query, ref List<string> results)
        {
            OleDbDataReader dataReader = null;
            OleDbConnection connection = null;
            try
            {
                connection = new OleDbConnection("Provider=Search.CollatorDSO;Extended Properties=\"Application=Windows\"");
                OleDbCommand command = new OleDbCommand(query, connection);
                connection.Open();
                dataReader = command.ExecuteReader();

                if (!dataReader.HasRows)
                    return 0;

                while (dataReader.Read())
                {
                    for (int counter = 0; counter < dataReader.FieldCount; ++counter)
                    {
                        // Null columns and nested-reader columns are skipped, and the cast below
                        // needs the remaining values to be strings.
                        if (!dataReader.IsDBNull(counter) && dataReader.GetFieldType(counter).ToString() != "System.Data.IDataReader")
                        {
                            string rowvalue = (string)dataReader.GetValue(counter);
                            if (rowvalue.Length > 0)
                            {
                                try
                                {
                                    string filepath = new Uri(rowvalue).LocalPath;
                                    results.Add(filepath);
                                }
                                catch
                                { }
                            }
                        }
                    }
                }
                return 0;
            }
            catch (OleDbException)
            {
                return 0;
            }
            finally
            {
                if (dataReader != null)
                    dataReader.Close();
                // Close is called only on a connection that reached the Open state.
                if (connection != null && connection.State == System.Data.ConnectionState.Open)
                    connection.Close();
            }
        }
    }
}
