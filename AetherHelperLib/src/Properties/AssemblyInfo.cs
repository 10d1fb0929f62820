using System.Runtime.CompilerServices;

// The tests write and read the internal AppConfiguration and decode Dropbox replies.
[assembly: InternalsVisibleTo("AetherHelperLib.Tests")]
