/*
 * Wraps native AetherLibrary objects in disposable managed classes. Each wrapper keeps the raw
 * pointer handed to its constructor and releases it when Dispose(true) runs: the record list
 * wrappers call ReleaseRecordList, while the account and profile wrappers free the native contents
 * and then delete the struct. Several interface classes hold no state, and their Dispose does
 * nothing. AetherController also keeps process-wide static state: a helper object, a service flag
 * and a debug path shared by all instances.
 */
using System;

using System.Runtime.InteropServices;

using AetherHelperLib;

namespace AetherManagedWrapper {
    public partial class TransactionList : IDisposable
    {
        /// <summary>
        /// GetTotalCount dereferences this pointer, so it must be non-null and must be read before
        /// Dispose releases the list.
        /// </summary>
        private unsafe AetherLibrary.TransactionList* recordlist_;

        public unsafe TransactionList(AetherLibrary.TransactionList* list)
        {
            recordlist_ = list;
        }

        public unsafe UInt32 GetTotalCount()
        {
            // Reads total_records_count_ from native memory on every call rather than caching it,
            // so the result follows changes made on the native side.
            return (UInt32)recordlist_->total_records_count_;
        }

        /// <summary>
        /// The list is released only when disposing is true, which Dispose() supplies; a call with
        /// false leaves it in place.
        /// </summary>
        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            if(disposing)
            {
                ReleaseRecordList();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    
    public partial class FileRecordListInterface : IDisposable
    {
        /// <summary>
        /// Same pattern as TransactionList: the pointer comes from the constructor and is released
        /// through ReleaseRecordList on Dispose.
        /// </summary>
        private unsafe AetherLibrary.FileRecordListInterface* recordlist_;

        public unsafe FileRecordListInterface(AetherLibrary.FileRecordListInterface* list)
        {
            recordlist_ = list;
        }

        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseRecordList();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Base for notification payloads: subclasses report their kind through GetNotificationType and
    /// may override Dispose(bool), whose base version releases nothing.
    /// </summary>
    public abstract class NotificationData : IDisposable
    {
        public abstract NotificationType GetNotificationType();

        public NotificationData (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class NotificationListener : IDisposable
    {
        /// <summary>
        /// Protected so derived listeners can reach the native listener; it is set through
        /// SetWrapperObject, not the constructor, so it stays null until that call.
        /// </summary>
        protected unsafe AetherLibrary.NotificationListener* wrapper_object_;

        /// <summary>
        /// Releases nothing, so disposing this listener leaves wrapper_object_ and the native
        /// object it points to untouched; whoever created that object still owns it.
        /// </summary>
        private void ReleaseResources (  )
        {
        }
                
        public unsafe void SetWrapperObject(AetherLibrary.NotificationListener* listener)
        {
            wrapper_object_ = listener;
        }

        public unsafe AetherLibrary.NotificationListener* GetWrapperObject()
        {
            return wrapper_object_;
        }

        public NotificationListener (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
            if (disposing) {
                this.ReleaseResources ();
            }
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public partial class SharedFileListInterface : IDisposable
    {
        /// <summary>
        /// Released through ReleaseRecordList on Dispose, like the other record list wrappers.
        /// </summary>
        private unsafe AetherLibrary.SharedFileListInterface* recordlist_;

        public unsafe SharedFileListInterface(AetherLibrary.SharedFileListInterface* list)
        {
            recordlist_ = list;
        }

        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseRecordList();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class WPCWSAccountInfo : IDisposable
    {
        private unsafe AetherLibrary.WPCWSAccountInfo* account_info_;

        public unsafe WPCWSAccountInfo(AetherLibrary.WPCWSAccountInfo* record)
        {
            account_info_ = record;
        }

        private unsafe void ReleaseResources ()
        {
            // The local copy and null check make a second Dispose a no-op. The passcode is freed
            // first because free_passcode takes the struct pointer, which is no longer valid after
            // Operators.delete frees it; swapping the two calls would hand freed memory to the
            // native code.
            AetherLibrary.WPCWSAccountInfo* info = this.account_info_;
            if (info != null) {
                WPCWSAccountInfo_v0_00.WPCWSAccountInfo_v0_00_free_passcode(info);
                Operators.delete(info);
                this.account_info_ = null;
            }
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
            if (disposing) {
                this.ReleaseResources ();
            }
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class DropboxProfile : IDisposable
    {
        private unsafe AetherLibrary.DropboxProfile* profile_info_;

        public unsafe DropboxProfile(AetherLibrary.DropboxProfile* profile)
        {
            profile_info_ = profile;
        }

        private unsafe void ReleaseResources ()
        {
            // Same order as WPCWSAccountInfo: DropboxProfile_v0_00_freenull releases the contents
            // before the struct itself is deleted, and the field is cleared so a repeat disposal
            // skips this block.
            AetherLibrary.DropboxProfile* profile = this.profile_info_;
            if (profile != null) {
                DropboxProfile_v0_00.DropboxProfile_v0_00_freenull ( profile );
                Operators.delete(profile);
                this.profile_info_ = null;
            }
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
            if (disposing) {
                this.ReleaseResources ();
            }
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class AetherFileExploreInterface : IDisposable
    {
        /// <summary>
        /// Holds no native pointer; the constructor and Dispose(bool) do nothing, as in the other
        /// interface classes that follow.
        /// </summary>
        public AetherFileExploreInterface (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class AetherRemoteWakeupClientFsmInterface : IDisposable
    {
        public AetherRemoteWakeupClientFsmInterface (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class AetherMultimediaInterface : IDisposable
    {
        public AetherMultimediaInterface (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class AetherXactoInterface : IDisposable
    {
        public AetherXactoInterface (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class AetherWPCWSInterface : IDisposable
    {
        public AetherWPCWSInterface (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class AetherDropboxInterface : IDisposable
    {
        public AetherDropboxInterface (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public class AetherRelayManagerInterface : IDisposable
    {
        public AetherRelayManagerInterface (  )
        {
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }

    public partial class AetherController : IDisposable
    {
        /// <summary>
        /// Native controller and remote-wake pointers; Dispose(true) hands their cleanup to
        /// ReleaseResources.
        /// </summary>
        private unsafe AetherLibrary.AetherController* aether_controller_;
        private unsafe AetherLibrary.RemoteWakePlatformInterface* aether_remotewake_;

        /// <summary>
        /// Static, so one helper and one service flag are shared by every controller in the
        /// process.
        /// </summary>
        static AetherHelper aether_helper_;
        static bool runing_as_service_;

        public static string debug_path_;


        public void UpdateDebugState()
        {
            // The parameterless form passes 0 to the overload that takes an argument.
            UpdateDebugState(0);
        }
                

        public static AetherHelper GetAetherHelper()
        {
            return aether_helper_;
        }

        /// <summary>
        /// Marshals the bool as a single byte for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsRunningAsService()
        {
            return runing_as_service_;
        }

        /// <summary>
        /// Setting a helper is what marks the process as a service. The flag becomes true here, and
        /// no member in this class sets it back to false, so passing null still leaves
        /// IsRunningAsService returning true.
        /// </summary>
        public static void SetAetherHelper(AetherHelper helper)
        {
            aether_helper_ = helper;
            runing_as_service_ = true;
        }

        protected virtual void Dispose ( [MarshalAs(UnmanagedType.U1)] bool disposing )
        {
            if (disposing) {
                this.ReleaseResources ();
            }
        }

        public void Dispose (  )
        {
            this.Dispose ( true );
            System.GC.SuppressFinalize ( this );
        }
    }
}
