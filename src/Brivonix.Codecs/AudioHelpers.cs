/*
 * Preloads two native audio libraries once per process from a static constructor, resolving each
 * path through Delivery.Utils.ExeLocation. Initialised records the result that AudioCodec checks
 * before setting its extensions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Brivonix.Data;
using Brivonix.Audio;

namespace Brivonix.Codecs
{
	public static class AudioHelpers
    {
		public static bool Initialised = false;

		const string implLib = "AudioCompress.dll";

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr LoadLibrary(string filename);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr LoadLibraryEx(string filename, IntPtr zeroHandle, uint flags);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] 
		static extern int SetDllDirectory(string dirName);
		[DllImport("kernel32.dll")]
		private static extern uint SetErrorMode(uint Mode);


		static AudioHelpers()
		{
			Initialised = InitialiseAudio();
			InitialiseAudio();
		}

		static bool InitialiseAudio()
		{
			LoadDDRuntimeLibrary("libsamplerate-0.dll");
			LoadDDRuntimeLibrary("libsndfile-1.dll");
			// The handles from the loads are not inspected, so the result is true once both calls
			// return.
			return true;
		}

		static IntPtr LoadDDRuntimeLibrary(string implLib)
		{
			var LoadedPtr = IntPtr.Zero;
			var LibPath = Delivery.Utils.ExeLocation(implLib);

			if (!string.IsNullOrEmpty(LibPath))
			{
				// The previous error mode is kept and restored after the load, so the change only
				// spans these calls.
				uint OldErrorMode = SetErrorMode(0x0001);

				LoadedPtr = LoadLibraryEx(LibPath, IntPtr.Zero, 0x00000100 | 0x00001000);
				if (LoadedPtr == IntPtr.Zero)
				{
					// Fallback when the first load gives no handle: the library's own folder
					// becomes the DLL search directory so that dependencies beside it can resolve.
					SetDllDirectory(Path.GetDirectoryName(LibPath));

					LoadedPtr = LoadLibrary(LibPath);

					SetDllDirectory("");
				}
				SetErrorMode(OldErrorMode);
			}

			return LoadedPtr;
		}
    }
}
