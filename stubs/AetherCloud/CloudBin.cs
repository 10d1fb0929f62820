// Stand-in for PocketCloud's CloudBin storage server: each user's CloudBin is a folder under CloudStore.Root.
namespace AetherCloud
{
    public static class CloudBin
    {
        public static string Folder(string username)
        {
            return CloudStore.Folder("CloudBin", username);
        }

        public static void GetStorage(string username, out ulong totalspace, out ulong usedspace)
        {
            bool subscribed;
            uint computers;
            string expiration;
            ulong uploadlimit;
            AccountService.GetPremiumInfo(username, out subscribed, out computers, out expiration, out uploadlimit, out totalspace);
            usedspace = CloudStore.UsedBytes(Folder(username));
        }
    }
}
