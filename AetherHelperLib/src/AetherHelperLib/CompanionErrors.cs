/*
 * Holds the integer status codes the helper classes return: 0 for success, -1 for an unclassified
 * failure, and values from -100 downward for specific path, access, parameter and file errors.
 */
using System.CodeDom;

namespace AetherHelperLib
{
    class CompanionErrors
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_UNKNOWN = -1;
        public const int ERR_PATH_INVALID = -100;
        public const int ERR_ACCESS_DENIED = -101;
        public const int ERR_FILE_CORRUPTED = -102;
        public const int ERR_FILERECORD_NOTFOUND = -103;
        public const int ERR_GROUPPOLICY_DENIED = -104;
        public const int ERR_PRINTER_INVALID = -105;
        public const int ERR_PARAMETER_INVALID = -106;
        public const int ERR_FILEOP_SRC_DEST_EQ = -107;
        public const int ERR_DIRECTORY_EXIST = -108;
    }
}
