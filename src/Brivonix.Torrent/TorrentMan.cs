/*
 * Wraps native torrent objects in managed disposable classes. TorrentMan keeps a lock-guarded map
 * from a 64-bit hash to weak references of Torrent wrappers, so a lookup can find a live wrapper
 * without keeping it from being collected. TorrentGenerator allocates a fixed-size native block
 * and constructs the generator in it. It forwards calls through the resulting pointer and frees
 * the block in Cleanup, which Dispose invokes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace Brivonix.Torrent
{
    public unsafe partial class TorrentMan : IDisposable
    {
        unsafe TorrentEventProxy* eventProxy_;
        unsafe Internal.ITorrentManager* pTorrentMan_;
        /// <summary>
        /// Weak references let Torrent wrappers be collected while still registered, and a dead
        /// entry is treated like a missing one.
        /// </summary>
        Dictionary<ulong, WeakReference> torrents_;
        Service service_;

        unsafe void CleanupAndSuppressFinalize()
        {
          this.Cleanup();
          GC.SuppressFinalize(this);
        }

        public Torrent GetTorrentForHash(ulong hash)
        {
          // Locking on the dictionary itself serializes this lookup with any other code that locks
          // torrents_.
          lock (torrents_)
          {
            WeakReference reference = null;
            if (torrents_.TryGetValue(hash, out reference) && reference.IsAlive)
              return (Torrent) reference.Target;
          }
          // Reached when the hash is absent or its wrapper has already been collected.
          return null;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
          if (disposing)
          {
            this.Cleanup();
            GC.SuppressFinalize(this);
          }
          else
          {
            this.Cleanup();
          }
        }

        public void Dispose()
        {
          this.Dispose(true);
          GC.SuppressFinalize(this);
        }
    }

    public unsafe partial class TorrentGenerator : IDisposable
    {
        const ulong NativeSize = 144UL;

        unsafe Native.TorrentGenerator* pTorrentGen_;

        public TorrentGenerator()
        {
            // NativeSize bytes are raw storage, and torrent_gen_construct builds the generator in
            // place inside them.
            Native.TorrentGenerator* memory = (Native.TorrentGenerator*) NativeMethods.Allocate(NativeSize);
            Native.TorrentGenerator* pTorrentGen = null;
            bool constructed = false;
            try
            {
                // If allocation returns null, nothing is constructed and pTorrentGen_ ends up
                // null, which Cleanup skips.
                if (memory != null)
                {
                    pTorrentGen = NativeMethods.torrent_gen_construct(memory);
                }
                // This is set only after construction returns, so an exception from
                // torrent_gen_construct leaves it false and the finally block releases the
                // allocation.
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    NativeMethods.Delete(memory, NativeSize);
                }
            }
            pTorrentGen_ = pTorrentGen;
        }

        void ReleaseNative()
        {
            Cleanup();
        }

        void Cleanup()
        {
            unsafe
            {
                Native.TorrentGenerator* pTorrentGen = pTorrentGen_;
                if (pTorrentGen != null)
                {
                    // The native object is torn down before its storage is released, the reverse
                    // of allocate-then-construct.
                    NativeMethods.torrent_gen_free(pTorrentGen);
                    NativeMethods.Delete(pTorrentGen, NativeSize);
                    // Nulling the pointer makes later Cleanup calls no-ops, so Dispose can run
                    // more than once.
                    pTorrentGen_ = null;
                }
            }
        }

        public void SetPieceSize(int size)
        {
            unsafe
            {
                NativeMethods.torrent_gen_set_piece_size(pTorrentGen_, size);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
          // Both branches release the native generator in the same way.
          if (disposing)
          {
            this.Cleanup();
          }
          else
          {
            this.Cleanup();
          }
        }

        public void Dispose()
        {
          this.Dispose(true);
          GC.SuppressFinalize(this);
        }
    }
}
