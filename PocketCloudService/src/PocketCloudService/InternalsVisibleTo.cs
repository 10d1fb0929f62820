using System.Runtime.CompilerServices;

// The desktop client's Miscellaneous.Utils reads the registry through PocketCloudService.Utility.
[assembly: InternalsVisibleTo("PocketCloudDesktopApp")]
