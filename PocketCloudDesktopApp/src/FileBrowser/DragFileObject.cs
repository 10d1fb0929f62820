/*
 * Holds a dragged file's computer id, item id and path. The parameterless constructor leaves all
 * three as empty strings rather than null.
 */
namespace PocketCloudDesktopApp.FileBrowser
{
    using System.Windows;
    using System.Windows.Controls;

    public class DragFileObject
    {
        public string ComputerId;
        public string ItemId;
        public string FilePath = "";

        public DragFileObject()
        {
            ComputerId = "";
            ItemId = "";
            FilePath = "";
        }
        public DragFileObject(string uniqueid, string itemId, string filepath)
        {
            ComputerId = uniqueid;
            ItemId = itemId;
            FilePath = filepath;
        }
    }
}
