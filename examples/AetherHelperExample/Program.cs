using System;
using System.Collections.Generic;
using System.IO;
using AetherHelperLib;

namespace AetherHelperExample
{
    /// <summary>
    /// AetherHelperExample &lt;folder&gt; &lt;name pattern&gt;: lists the folder through AetherHelper (folders
    /// first, then by name, with size, date and MD5 of each file), searches the pattern under it,
    /// copies the folder to "&lt;folder&gt; copy", zips that copy and prints the zip's MD5.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: AetherHelperExample <folder> <name pattern>");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]).TrimEnd('/', '\\');
            AetherHelper helper = new AetherHelper(null);

            List<string> entries = new List<string>();
            Console.WriteLine("list " + folder + ": " + helper.GetFolderEntries(folder, AetherHelperFileType.FILETYPE_ALL, AetherHelperOrderBy.ORDERBY_FOLDER, true, ref entries));
            foreach (string entry in entries)
            {
                if (helper.IsDirectoryExists(entry))
                    Console.WriteLine("  [folder] " + entry);
                else
                    Console.WriteLine("  " + entry + "  " + helper.GetFileSize(entry) + " bytes, " + helper.GetModifiedDate(entry) + ", md5 " + helper.GetFileMD5(entry));
            }

            List<string> found = new List<string>();
            Console.WriteLine("search \"" + args[1] + "\": " + helper.Search(args[1], new List<string> { folder }, ref found));
            foreach (string path in found)
                Console.WriteLine("  " + path);

            string copy = folder + " copy";
            Console.WriteLine("copy to " + copy + ": " + helper.CopyFile(folder, copy));
            string zip = helper.ZipFile(copy);
            Console.WriteLine("zip " + zip + ": " + helper.GetFileSize(zip) + " bytes, md5 " + helper.GetFileMD5(zip));
            return 0;
        }
    }
}
