namespace PocketCloudDesktopApp.DataSource
{
    /// <summary>
    /// What an item in a list stands for. Part of the saved connection file (Utils.CnxFile).
    /// </summary>
    public enum ItemCategory
    {
        COMPUTER,
        THISDEVICE,
        CLOUBIN,
        DROPBOX,
        FOLDER,
        FILE,
        LABEL
    }

    /// <summary>
    /// What the items of a DataSourceCommon list are.
    /// </summary>
    public enum DataSourceType
    {
        FILEFOLDERS
    }

    /// <summary>
    /// Where a computer stands in the current search. NONE: not part of it.
    /// </summary>
    public enum SearchStatusType
    {
        NONE,
        TOBE_SEARCHED,
        BEING_SEARCHED,
        DONE_SEARCH
    }

    /// <summary>
    /// Work asked of a computer that waits until it is reachable.
    /// </summary>
    public enum PendingTaskType
    {
        FILE_BROWSE,
        SEARCH
    }

    /// <summary>
    /// What the main window's waiting view tells the user it waits for.
    /// </summary>
    public enum WaitingMode
    {
        UNKNOWN,
        SIGNING_IN,
        SIGNING_OUT,
        SIGNING_OUT_EXIT,
        PREP_CLOUD
    }

    /// <summary>
    /// Which wizard the app runs at start: none, the first-use wizard, the plain sign-in, or the
    /// wizard asked for on the command line.
    /// </summary>
    public enum WizardMode
    {
        UNKNOWN,
        NONE,
        USER_WIZARD,
        SIMPLE_SIGNIN,
        CIRRUS_WIZARD
    }
}
