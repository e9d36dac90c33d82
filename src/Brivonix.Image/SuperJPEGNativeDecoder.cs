/*
 * Holds a pointer to native working data and releases it through ImageNatives when disposed.
 * Create returns a new decoder built from a block size, an ordering, a transform table and a
 * bytes-per-pixel count.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Brivonix.Image
{
	public unsafe partial class SuperJPEGNativeDecoder : ISuperJPEGDecode, IDisposable
	{
		/// <summary>
		/// Null when no native block is held.
		/// </summary>
		private unsafe SSEWorkingData* data_;

		private int[,] blockOrdering_;

		private double[,,,] transform_;

		private int blockSize_;

		private int bpp_;

		private void Destroy()
		{
			FreeWorkingData();
		}

		private unsafe void FreeWorkingData()
		{
			SSEWorkingData* data = data_;
			if (data != null)
			{
				ImageNatives.DestructSSEWorkingData(data);
				ImageNatives.delete(data);
				// Resetting to null makes any later call to FreeWorkingData do nothing.
				data_ = null;
			}
		}

		public static ISuperJPEGDecode Create(int blockSize, int[,] blockOrdering, double[,,,] transform, int bytesPerPixel)
		{
			return new SuperJPEGNativeDecoder(blockSize, blockOrdering, transform, bytesPerPixel);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both branches only release the native block.
			if (disposing)
			{
				FreeWorkingData();
				return;
			}
			FreeWorkingData();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
