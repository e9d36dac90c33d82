/*
 * Wraps a native WAVData block in a managed WavData object that owns the pointer. Factory methods
 * build the block from format fields or from a marshaled header, and return null when native
 * creation returns null. Chunk names go to native code as null-terminated ANSI strings that are
 * freed right after each call. Release destroys the block and clears the pointer, so later Dispose
 * calls do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

// Suppress warnings for uninitialized and unreferenced fields
#pragma warning disable CS0649
#pragma warning disable CS0169

[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct WAVData
{
	private long storage;
}

namespace Brivonix.Audio
{
	public class ChunkInfo
	{
		public string name;
		public long offset;
		public int size;
	};

	public partial class WavData : IDisposable
	{
		/// <summary>
		/// Reads the first four bytes of the native block as a float, so info_ must still be set
		/// and not yet released.
		/// </summary>
		public unsafe float Duration { get { return *(float*)info_; } }

		public unsafe void AddChunk(string name, int size, long fileOffset)
		{
			IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(name);
			sbyte* aName = (sbyte*)nameBuffer.ToPointer();

			Add_Chunk(info_, aName, size, fileOffset);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
		}

		public unsafe void RemoveChunk(ChunkInfo chunk)
		{
			IntPtr nameBuffer = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(chunk.name);
			sbyte* aName = (sbyte*)nameBuffer.ToPointer();

			Remove_Chunk(info_, aName, chunk.size, chunk.offset);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(nameBuffer);
		}

		public unsafe void Validate()
		{
			Validate_WAV(info_);
		}

		public static unsafe WavData Create(int nChannels, int samplesPerSec,
			int bitsPerSample, int format)
		{
			WAVData* info = Create_Format(nChannels, samplesPerSec, bitsPerSample, format);
			if (info != null)
			{
				WavData wav = new WavData();
				wav.info_ = info;
				return wav;
			}

			return null;
		}

		public static unsafe WavData CreateWithCustomHeader(object wavFormatData)
		{
			// The size comes from the runtime type of wavFormatData, which must be a struct or a
			// class with a sequential or explicit layout for SizeOf and StructureToPtr to accept
			// it.
			IntPtr intData = Marshal.AllocHGlobal(Marshal.SizeOf(wavFormatData));
			Marshal.StructureToPtr(wavFormatData, intData, false);

			WAVData* info = Create_Format((tWAVEFORMATEX*)intData.ToPointer());

			// The header copy is freed as soon as Create_Format returns, whether or not creation
			// succeeded.
			Marshal.FreeHGlobal(intData);

			if (info != null)
			{
				WavData wav = new WavData();
				wav.info_ = info;
				return wav;
			}

			return null;
		}

		/////////////////////////////////////////////////////////////////////////////////

		private void Free()
		{
			Release();
		}

		private unsafe void Release()
		{
			WAVData* info = info_;
			if (info != null)
			{
				Destroy_Format(info);
				info_ = null;
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both branches release the native block, so the finalizer path and explicit disposal
			// behave the same.
			if (disposing)
			{
				Release();
			}
			else
			{
				Release();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/////////////////////////////////////////////////////////////////////////////////

		private unsafe WAVData* info_;
	}
}
