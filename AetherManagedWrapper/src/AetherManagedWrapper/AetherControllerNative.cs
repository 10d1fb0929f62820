/*
 * Allocates and frees the native objects behind four managed wrappers through Operators.@new and
 * Operators.delete. The three list classes share one release pattern: read the pointer field,
 * delete it when it is not null, then clear the field. AetherController allocates its two native
 * objects in its constructor and frees both in ReleaseResources, nulling each pointer after its
 * delete.
 */
namespace AetherManagedWrapper {
    public partial class TransactionList
    {
        /// <summary>
        /// Deletes the native list; the field is cleared so that a second Dispose deletes nothing.
        /// </summary>
        private unsafe void ReleaseRecordList()
        {
            AetherLibrary.TransactionList* list = this.recordlist_;
            // A null field means the list was never created or was already released, so a repeated
            // release does nothing.
            if (list != null) {
                Operators.delete(list);
                this.recordlist_ = null;
            }
        }
    }

    public partial class FileRecordListInterface
    {
        private unsafe void ReleaseRecordList()
        {
            AetherLibrary.FileRecordListInterface* list = this.recordlist_;
            if (list != null) {
                // Same pattern as TransactionList: the delete goes through the local copy, and the
                // cleared field makes any later call do nothing.
                Operators.delete(list);
                this.recordlist_ = null;
            }
        }
    }

    public partial class SharedFileListInterface
    {
        private unsafe void ReleaseRecordList()
        {
            AetherLibrary.SharedFileListInterface* list = this.recordlist_;
            if (list != null) {
                Operators.delete(list);
                this.recordlist_ = null;
            }
        }
    }

    public partial class AetherController
    {
        /// <summary>
        /// Creates the native controller and its remote-wake platform interface; Dispose deletes both.
        /// </summary>
        public unsafe AetherController (  )
        {
            // Each object gets exactly sizeof of its native type from Operators.@new, and the
            // controller pointer is what UpdateDebugState writes through.
            this.aether_remotewake_ = (AetherLibrary.RemoteWakePlatformInterface*)Operators.@new((uint)sizeof(AetherLibrary.RemoteWakePlatformInterface));
            this.aether_controller_ = (AetherLibrary.AetherController*)Operators.@new((uint)sizeof(AetherLibrary.AetherController));
        }

        public unsafe void UpdateDebugState(int level)
        {
            // This writes straight into native memory, so it may only be called between the
            // constructor and ReleaseResources, which sets the pointer to null.
            this.aether_controller_->debug_level_ = level;
        }

        private unsafe void ReleaseResources ()
        {
            Operators.delete(this.aether_controller_);
            // Each pointer is nulled right after its delete, so the wrapper never keeps an address
            // that has already been freed.
            this.aether_controller_ = null;
            Operators.delete(this.aether_remotewake_);
            this.aether_remotewake_ = null;
        }
    }
}
