/*
 * Shared strings: the parts of the session-scoped pipe path, the package ID to install, and the
 * output markers used to judge and report the install outcome.
 */
namespace WinGetDownloader
{
    internal static class Constants
    {
        public const string Sessions = "Sessions";
        public const string AppContainerNamedObjects = "AppContainerNamedObjects";
        public const string mypipe = "mypipe";
        public const string HPXAppID = "9N9PHDT62W94";
        public const string Successfully = "Successfully";
        public const string Failed = "Failed";
        public const string AlreadyInstalled = "already installed";
    }
}
