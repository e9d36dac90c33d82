/*
 * Mirrors liblzma's stream state and return codes for interop, and frees unmanaged blocks through
 * Marshal.FreeHGlobal.
 */
using System;
using System.Runtime.InteropServices;

namespace Brivonix.Data
{
	// liblzma's stream state (lzma/base.h).
	[StructLayout(LayoutKind.Sequential)]
	public struct lzma_stream
	{
		public IntPtr next_in;
		/// <summary>
		/// UIntPtr matches C size_t, so the field stays pointer-sized on both 32-bit and 64-bit
		/// processes.
		/// </summary>
		public UIntPtr avail_in;
		public ulong total_in;
		public IntPtr next_out;
		public UIntPtr avail_out;
		public ulong total_out;
		public IntPtr allocator;
		/// <summary>
		/// The @ lets the C field name internal, a C# keyword, stand as a field name.
		/// </summary>
		public IntPtr @internal;
		public IntPtr reserved_ptr1, reserved_ptr2, reserved_ptr3, reserved_ptr4;
		public ulong seek_pos, reserved_int2;
		public UIntPtr reserved_int3, reserved_int4;
		/// <summary>
		/// C enums are int-sized here, keeping the struct's layout in step with the native one.
		/// </summary>
		public int reserved_enum1, reserved_enum2;
	}

	// liblzma's return codes (lzma/base.h).
	public enum lzma_ret : int
	{
		LZMA_OK = 0,
		LZMA_STREAM_END = 1,
		LZMA_NO_CHECK = 2,
		LZMA_UNSUPPORTED_CHECK = 3,
		LZMA_GET_CHECK = 4,
		LZMA_MEM_ERROR = 5,
		LZMA_MEMLIMIT_ERROR = 6,
		LZMA_FORMAT_ERROR = 7,
		LZMA_OPTIONS_ERROR = 8,
		LZMA_DATA_ERROR = 9,
		LZMA_BUF_ERROR = 10,
		LZMA_PROG_ERROR = 11,
		LZMA_SEEK_NEEDED = 12
	}

	// The C runtime's free, for blocks from the unmanaged heap.
	internal static class CRuntime
	{
		public static unsafe void free(void* block)
		{
			// Only blocks from Marshal.AllocHGlobal may be passed here.
			Marshal.FreeHGlobal((IntPtr)block);
		}
	}
}
