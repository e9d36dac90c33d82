// Stand-in for the native half of Brivonix.Torrent (the torrent engine): the
// opaque handle types, the generator block and the native entry points the managed half calls.
// Handles are GCHandles of the managed engine objects in TorrentEngine.cs.
using System;
using System.Runtime.InteropServices;

namespace Brivonix.Torrent.Internal
{
	public struct ITorrent { }
	struct ITorrentManager { }
}

namespace Brivonix.Torrent.Native
{
	struct TorrentGenerator
	{
		public int pieceSize;
	}
}

namespace Brivonix.Torrent
{
	struct TorrentEventProxy { }
	class Service { }

	static unsafe class NativeMethods
	{
		public static void* Allocate(ulong size)
		{
			return (void*) Marshal.AllocHGlobal((IntPtr) (long) size);
		}

		public static void Delete(void* p, ulong size)
		{
			Marshal.FreeHGlobal((IntPtr) p);
		}

		public static Native.TorrentGenerator* torrent_gen_construct(Native.TorrentGenerator* p)
		{
			p->pieceSize = 256 * 1024;
			return p;
		}

		public static void torrent_gen_free(Native.TorrentGenerator* p) { }

		public static void torrent_gen_set_piece_size(Native.TorrentGenerator* p, int size)
		{
			p->pieceSize = size;
		}

		public static void* Pin(object o)
		{
			return (void*) GCHandle.ToIntPtr(GCHandle.Alloc(o));
		}

		public static T Get<T>(void* p)
		{
			return (T) GCHandle.FromIntPtr((IntPtr) p).Target;
		}

		public static void Free(void* p)
		{
			GCHandle.FromIntPtr((IntPtr) p).Free();
		}
	}
}
