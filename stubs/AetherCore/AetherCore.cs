// Stand-in for the maker's native Aether core (C++ classes in namespace AetherLibrary, its global
// functions and the C++ heap behind operator new/delete), which cannot be had: only what
// AetherManagedWrapper names. The native classes are unmanaged structs in unmanaged memory
// (Marshal.AllocHGlobal); the global functions sit in the global namespace, as a mixed-mode
// assembly's module functions do.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AetherLibrary
{
    public struct TransactionList
    {
        public ulong total_records_count_;
    }

    public struct FileRecordListInterface
    {
    }

    public struct NotificationListener
    {
    }

    public struct SharedFileListInterface
    {
    }

    public unsafe struct WPCWSAccountInfo
    {
        public byte* passcode_;
    }

    public unsafe struct DropboxProfile
    {
        public byte* display_name_;
    }

    public struct AetherController
    {
        public int debug_level_;
    }

    public struct RemoteWakePlatformInterface
    {
    }

    public struct NetworkMonitorWindows
    {
        public NetworkState state_;
        public NetworkType type_;
    }

    public enum NetworkState
    {
        Network_State_Down,
        Network_State_Up,
        Network_State_Modified
    }

    public enum NetworkType
    {
        Network_None,
        Network_Ethernet
    }
}

/// <summary>
/// Kind of a notification payload; the wrapper names the type but no value of it.
/// </summary>
public enum NotificationType
{
}

/// <summary>
/// The C++ heap: operator new hands out zeroed blocks, operator delete frees them. Freeing a block
/// that is not (or no longer) allocated throws, as a debug heap stops on a double delete.
/// </summary>
public static unsafe class Operators
{
    private static readonly HashSet<IntPtr> blocks_ = new HashSet<IntPtr>();

    public static void* @new(uint size)
    {
        IntPtr block = Marshal.AllocHGlobal((int)size);
        for (uint i = 0; i < size; i++)
        {
            ((byte*)block)[i] = 0;
        }
        lock (blocks_)
        {
            blocks_.Add(block);
        }
        return (void*)block;
    }

    public static void delete(void* p)
    {
        if (p == null)
        {
            return;
        }
        lock (blocks_)
        {
            if (!blocks_.Remove((IntPtr)p))
            {
                throw new InvalidOperationException("delete of a block that is not allocated: 0x" + ((long)p).ToString("x"));
            }
        }
        Marshal.FreeHGlobal((IntPtr)p);
    }

    public static bool IsAllocated(void* p)
    {
        lock (blocks_)
        {
            return blocks_.Contains((IntPtr)p);
        }
    }
}

public static unsafe class WPCWSAccountInfo_v0_00
{
    /// <summary>
    /// Frees the record's passcode and clears it; the record itself must still be allocated.
    /// </summary>
    public static void WPCWSAccountInfo_v0_00_free_passcode(AetherLibrary.WPCWSAccountInfo* info)
    {
        if (!Operators.IsAllocated(info))
        {
            throw new InvalidOperationException("account record used after delete");
        }
        Operators.delete(info->passcode_);
        info->passcode_ = null;
    }
}

public static unsafe class DropboxProfile_v0_00
{
    /// <summary>
    /// Frees the profile's contents and sets them to null; the profile itself must still be allocated.
    /// </summary>
    public static void DropboxProfile_v0_00_freenull(AetherLibrary.DropboxProfile* profile)
    {
        if (!Operators.IsAllocated(profile))
        {
            throw new InvalidOperationException("Dropbox profile used after delete");
        }
        Operators.delete(profile->display_name_);
        profile->display_name_ = null;
    }
}

public static unsafe class NetworkMonitorWindows_v0_01
{
    /// <summary>
    /// Records the network state and adapter type the monitor is told; a null monitor hears nothing.
    /// </summary>
    public static void ConnectedListner(AetherLibrary.NetworkMonitorWindows* listener, AetherLibrary.NetworkState state, AetherLibrary.NetworkType type)
    {
        if (listener != null)
        {
            listener->state_ = state;
            listener->type_ = type;
        }
    }
}
