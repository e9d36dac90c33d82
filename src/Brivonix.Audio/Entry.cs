/*
 * Copies both file names into unmanaged memory as null-terminated UTF-16 strings, passes the
 * pointers to Decode, then frees both buffers before returning its result.
 */
using System;
using System.Runtime.InteropServices;

namespace Brivonix.Audio
{
	public partial class Entry
	{
		/// <summary>
		/// The bool result is marshaled as a single byte.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool DecodeOgg(string inputFilename, string outputFilename)
		{
			IntPtr inputBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(inputFilename);
			char* inputFilename_ = (char*)inputBuffer.ToPointer();

			IntPtr outputBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(outputFilename);
			char* outputFilename_ = (char*)outputBuffer.ToPointer();

			bool result = Decode(inputFilename_, outputFilename_);

			System.Runtime.InteropServices.Marshal.FreeHGlobal(inputBuffer);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(outputBuffer);

			return result;
		}
	}
}
