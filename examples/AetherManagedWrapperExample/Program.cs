using System;
using AetherLibrary;

// Example: the managed wrapper over the stand-in native core. A native transaction list is counted
// and released, the network monitor hears an address change, and a controller takes a debug level.
public static unsafe class Program
{
    public static void Main()
    {
        AetherLibrary.TransactionList* native = (AetherLibrary.TransactionList*)Operators.@new((uint)sizeof(AetherLibrary.TransactionList));
        native->total_records_count_ = 3;
        using (AetherManagedWrapper.TransactionList list = new AetherManagedWrapper.TransactionList(native))
        {
            Console.WriteLine("transactions: " + list.GetTotalCount());
        }
        Console.WriteLine("native list still allocated: " + Operators.IsAllocated(native));

        NetworkMonitorWindows* monitor = (NetworkMonitorWindows*)Operators.@new((uint)sizeof(NetworkMonitorWindows));
        using (NetworkStatusListener listener = new NetworkStatusListener(monitor))
        {
            listener.NetworkAddressChangedProc(null, EventArgs.Empty);
        }
        Console.WriteLine("network monitor: " + monitor->state_ + ", " + monitor->type_);
        Operators.delete(monitor);

        using (AetherManagedWrapper.AetherController controller = new AetherManagedWrapper.AetherController())
        {
            controller.UpdateDebugState(2);
            Console.WriteLine("controller: debug level 2 handed to the native controller");
        }
    }
}
