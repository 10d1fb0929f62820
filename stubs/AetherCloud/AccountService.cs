// Stand-in for the PocketCloud account and premium (billing) service: no account has paid, so every user
// gets the free plan's limits.
namespace AetherCloud
{
    public static class AccountService
    {
        public const uint FreeComputerCount = 2;
        public const ulong FreeUploadLimit = 1024UL * 1024 * 1024; // a day
        public const ulong FreeCloudBinLimit = 1024UL * 1024 * 1024;

        public static void GetPremiumInfo(string username, out bool subscribed, out uint computercount, out string expirationdate, out ulong uploadlimit, out ulong cloudbinlimit)
        {
            subscribed = false;
            computercount = FreeComputerCount;
            expirationdate = "";
            uploadlimit = FreeUploadLimit;
            cloudbinlimit = FreeCloudBinLimit;
        }
    }
}
