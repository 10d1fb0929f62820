/*
 * Drives the managed wrappers over native structures that the tests allocate with Operators.@new
 * and fill through pointers. Operators.IsAllocated then shows which blocks each wrapper released.
 * Each wrapper is disposed twice, so the second call has to leave the freed blocks alone. The
 * network test feeds built event arguments to NetworkStatusListener and reads the state it writes
 * into a native monitor.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using AetherHelperLib;
using AetherLibrary;
using Xunit;
using Wrapper = AetherManagedWrapper;

namespace AetherManagedWrapper.Tests
{
    public unsafe class WrapperTests
    {
        /// <summary>
        /// Allocates sizeof(T) bytes with the same allocator IsAllocated checks, and casts the
        /// block to T*. Fields the test does not set are left as the allocator returns them.
        /// </summary>
        private static T* New<T>() where T : unmanaged
        {
            return (T*)Operators.@new((uint)sizeof(T));
        }

        /// <summary>
        /// Allocates one byte per character plus one, and keeps only the low 8 bits of each
        /// character, so it suits the plain ASCII test strings.
        /// </summary>
        private static byte* Text(string s)
        {
            byte* p = (byte*)Operators.@new((uint)s.Length + 1);
            for (int i = 0; i < s.Length; i++)
            {
                p[i] = (byte)s[i];
            }
            return p;
        }

        [Fact]
        public void TransactionListReportsTheNativeTotalCount()
        {
            AetherLibrary.TransactionList* native = New<AetherLibrary.TransactionList>();
            // The wrapper is expected to report this native field as its total count, read at call
            // time.
            native->total_records_count_ = 42;
            using (Wrapper.TransactionList list = new Wrapper.TransactionList(native))
            {
                Assert.Equal(42u, list.GetTotalCount());
            }
        }

        [Fact]
        public void DisposingAListReleasesItsNativeListOnce()
        {
            AetherLibrary.TransactionList* transactions = New<AetherLibrary.TransactionList>();
            AetherLibrary.FileRecordListInterface* files = New<AetherLibrary.FileRecordListInterface>();
            AetherLibrary.SharedFileListInterface* shared = New<AetherLibrary.SharedFileListInterface>();
            IDisposable[] lists = { new Wrapper.TransactionList(transactions), new Wrapper.FileRecordListInterface(files), new Wrapper.SharedFileListInterface(shared) };

            foreach (IDisposable list in lists)
            {
                list.Dispose();
                // The second Dispose must do nothing, because the native block is already gone.
                list.Dispose();
            }
            Assert.False(Operators.IsAllocated(transactions));
            Assert.False(Operators.IsAllocated(files));
            Assert.False(Operators.IsAllocated(shared));
        }

        [Fact]
        public void AccountInfoAndDropboxProfileFreeTheirContentsThenTheRecordOnce()
        {
            AetherLibrary.WPCWSAccountInfo* info = New<AetherLibrary.WPCWSAccountInfo>();
            // The string pointers are kept so the test can check afterwards that the contents were
            // freed along with the record.
            byte* passcode = info->passcode_ = Text("1234");
            AetherLibrary.DropboxProfile* profile = New<AetherLibrary.DropboxProfile>();
            byte* name = profile->display_name_ = Text("someone");
            IDisposable[] records = { new Wrapper.WPCWSAccountInfo(info), new Wrapper.DropboxProfile(profile) };

            foreach (IDisposable record in records)
            {
                record.Dispose();
                record.Dispose();
            }
            Assert.False(Operators.IsAllocated(passcode));
            Assert.False(Operators.IsAllocated(info));
            Assert.False(Operators.IsAllocated(name));
            Assert.False(Operators.IsAllocated(profile));
        }

        [Fact]
        public void NetworkStatusListenerHandsChangesToTheMonitorUntilDisposed()
        {
            NetworkMonitorWindows* monitor = New<NetworkMonitorWindows>();
            NetworkStatusListener listener = new NetworkStatusListener(monitor);

            // The expected mapping is: available gives Up with Ethernet, unavailable gives Down
            // with None, and an address change gives Modified with Ethernet.
            listener.NetworkAvailabilityChangedProc(null, Availability(true));
            Assert.Equal(NetworkState.Network_State_Up, monitor->state_);
            Assert.Equal(NetworkType.Network_Ethernet, monitor->type_);
            listener.NetworkAvailabilityChangedProc(null, Availability(false));
            Assert.Equal(NetworkState.Network_State_Down, monitor->state_);
            Assert.Equal(NetworkType.Network_None, monitor->type_);
            listener.NetworkAddressChangedProc(null, EventArgs.Empty);
            Assert.Equal(NetworkState.Network_State_Modified, monitor->state_);
            Assert.Equal(NetworkType.Network_Ethernet, monitor->type_);

            // Leaves the monitor in Down before disposing, so any event the listener still handled
            // afterwards would visibly change the state or type.
            listener.NetworkAvailabilityChangedProc(null, Availability(false));
            listener.Dispose();
            listener.NetworkAddressChangedProc(null, EventArgs.Empty);
            listener.NetworkAvailabilityChangedProc(null, Availability(true));
            Assert.Equal(NetworkState.Network_State_Down, monitor->state_);
            Assert.Equal(NetworkType.Network_None, monitor->type_);
            Operators.delete(monitor);
        }

        /// <summary>
        /// NetworkAvailabilityEventArgs has no public constructor, so reflection calls the
        /// non-public one that takes the availability flag.
        /// </summary>
        private static NetworkAvailabilityEventArgs Availability(bool available)
        {
            return (NetworkAvailabilityEventArgs)Activator.CreateInstance(typeof(NetworkAvailabilityEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { available }, null);
        }

        [Fact]
        public void SetAetherHelperStoresTheHelperAndMarksTheService()
        {
            AetherHelper helper = new AetherHelper(null);

            // The helper is stored statically on AetherController. The test expects the same
            // instance back and the service flag set as a result of this call.
            Wrapper.AetherController.SetAetherHelper(helper);
            Assert.Same(helper, Wrapper.AetherController.GetAetherHelper());
            Assert.True(Wrapper.AetherController.IsRunningAsService());
        }
    }
}
