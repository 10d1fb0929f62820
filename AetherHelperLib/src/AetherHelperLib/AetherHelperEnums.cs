/*
 * Three enums that number file attributes, file-type filters and sort orders, each member taking
 * the next integer after the one before it.
 */
namespace AetherHelperLib
{
    public enum AetherHelperFileAttribute
    {
        FILEATTR_NORMAL = 0,
        FILEATTR_HIDDEN,
        FILEATTR_ARCHIVED,
        FILEATTR_READONLY,
        FILEATTR_SYSTEM,
    }

    public enum AetherHelperFileType
    {
        /// <summary>
        /// Starts at 1, unlike the other two enums.
        /// </summary>
        FILETYPE_MORE = 1,
        FILETYPE_FILE,
        FILETYPE_FOLDER,
        FILETYPE_ALL,
        FILETYPE_AUDIO,
        FILETYPE_VIDEO,
        FILETYPE_IMAGE
    }

    public enum AetherHelperOrderBy
    {
        ORDERBY_SIZE = 0,
        ORDERBY_DATE,
        ORDERBY_NAME,
        ORDERBY_FOLDER
    }
}
