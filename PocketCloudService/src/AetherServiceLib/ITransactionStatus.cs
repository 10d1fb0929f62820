using System.Runtime.Serialization;

namespace AetherServiceLib
{
    /// <summary>
    /// The transStatus values of NotifyTransaction (IAetherFileExplorerCallbacks and
    /// IAetherCallbacks), sent as int. The desktop client maps them onto ItemActivity.ActivityStatus.
    /// </summary>
    [DataContract(Namespace = "http://www.companion-host.example/companion/2013/04")]
    public enum ITransactionStatus
    {
        [EnumMember]
        TRANSACTION_INPROGRESS = 0,
        [EnumMember]
        TRANSACTION_COMPLETED,
        [EnumMember]
        TRANSACTION_FAILED,
        [EnumMember]
        TRANSACTION_SUSPENDED,
        [EnumMember]
        TRANSACTION_RESUMED,
        [EnumMember]
        TRANSACTION_CANCELLED
    }
}
