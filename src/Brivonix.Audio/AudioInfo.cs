/*
 * Wraps a pointer to an opaque 32-byte native AudioInfo block and exposes its leading int as the
 * channel count.
 */
using System.Runtime.InteropServices;

// Suppress warnings for uninitialized and unreferenced fields
#pragma warning disable CS0649
#pragma warning disable CS0169

namespace Brivonix.Audio
{
	public partial class AudioInfo
	{
		/// <summary>
		/// Reads the first four bytes of the native block and requires info_ to be non-null.
		/// </summary>
		public unsafe int Channels { get { return *(int*)info_; } }

		private unsafe global::AudioInfo* info_;
	}
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct AudioInfo
{
	private long storage;
}
