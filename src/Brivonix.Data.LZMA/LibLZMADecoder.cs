/*
 * Wraps a pointer to an unmanaged lzma_stream with an end-of-stream flag, and frees that stream on
 * Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace Brivonix.Data
{
	public class LibLZMADecoder : IDisposable
	{
		private unsafe lzma_stream* mpStreamDef;
		private lzma_ret mDecoderSetupRet;
		private bool mEndOfStream;
		private unsafe void FreeStream()
		{
			lzma_stream* stream = mpStreamDef;
			if (stream != null)
			{
				CRuntime.free(stream);
				// Clearing the pointer makes a second Dispose skip the free instead of releasing
				// the block twice.
				mpStreamDef = null;
			}
		}
		[return: MarshalAs(UnmanagedType.U1)]
		public bool EndOfStream()
		{
			return mEndOfStream;
		}
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				FreeStream();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
