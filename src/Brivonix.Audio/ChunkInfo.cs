using System.Runtime.InteropServices;

// Suppress warnings for uninitialized and unreferenced fields
#pragma warning disable CS0649
#pragma warning disable CS0169

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct ChunkInfo
{
	/// <summary>
	/// Opaque placeholder; the StructLayout attribute fixes the size at 24 bytes.
	/// </summary>
	private long storage;
}
