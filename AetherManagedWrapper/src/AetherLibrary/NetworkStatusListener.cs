/*
 * Bridges .NET network change notifications to a native network monitor. The constructor stores
 * the native pointer and subscribes two handlers to the process-wide NetworkChange events. Each
 * handler turns its event into a state and type pair and passes it with the pointer to
 * NetworkMonitorWindows_v0_01.ConnectedListner. Dispose must be called to detach, since static
 * events keep their subscribers alive.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace AetherLibrary
{
    public class NetworkStatusListener : IDisposable
    {
        private unsafe NetworkMonitorWindows* listener_instance_;

        public unsafe NetworkStatusListener(NetworkMonitorWindows* instance)
        {
            listener_instance_ = instance;
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkAvailabilityChangedProc);
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkAddressChangedProc);
        }

        private unsafe void ReleaseResources()
        {
            // Removing with a new delegate works because delegates compare equal by target and
            // method, so these lines detach the handlers added in the constructor.
            NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(NetworkAvailabilityChangedProc);
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkAddressChangedProc);

            // Nulled after unsubscribing, so a callback still in flight skips the native call.
            listener_instance_ = null;
        }

        public unsafe void NetworkAvailabilityChangedProc(object sender, NetworkAvailabilityEventArgs e)
        {
            if (listener_instance_ != null)
            {
                // True is reported as Up with Ethernet and false as Down with None; the type is
                // fixed here, not read from any adapter.
                if (e.IsAvailable)
                {
                    NetworkMonitorWindows_v0_01.ConnectedListner(listener_instance_, NetworkState.Network_State_Up, NetworkType.Network_Ethernet);
                }
                else
                {
                    NetworkMonitorWindows_v0_01.ConnectedListner(listener_instance_, NetworkState.Network_State_Down, NetworkType.Network_None);
                }
            }
        }

        public unsafe void NetworkAddressChangedProc(object sender, EventArgs e)
        {
            if (listener_instance_ != null)
            {
                // Every address change is sent as Modified with Ethernet, whatever the current
                // availability.
                NetworkMonitorWindows_v0_01.ConnectedListner(listener_instance_, NetworkState.Network_State_Modified, NetworkType.Network_Ethernet);
            }
        }

        /// <summary>
        /// With disposing false nothing happens, so both handlers stay attached to the static
        /// events.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
