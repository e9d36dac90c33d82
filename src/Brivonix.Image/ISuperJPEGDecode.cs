/*
 * Declares the decoder contract for .tgt level coefficients and sets up SuperJPEGNativeDecoder.
 * Its state is the block size, ordering, transform and bytes per pixel, plus an unmanaged working
 * block copying the transform when HasSSE is true. Decode pins its arrays and uses the
 * working-block path when that block exists, else the basic path.
 */
using System;
using System.Runtime.InteropServices;

namespace Brivonix.Image
{
	/// <summary>
	/// Decodes the block-transform data of a .tgt level (see ImageNatives.DecompressSuperJPEGBasic for the layout).
	/// </summary>
	public interface ISuperJPEGDecode : IDisposable
	{
		int Decode(int[] coefficients, double[] quant, int width, int height, byte[] output);
	}

	public unsafe partial class SuperJPEGNativeDecoder
	{
		private SuperJPEGNativeDecoder(int blockSize, int[,] blockOrdering, double[,,,] transform, int bytesPerPixel)
		{
			blockSize_ = blockSize;
			blockOrdering_ = blockOrdering;
			transform_ = transform;
			bpp_ = bytesPerPixel;
			if (ImageNatives.HasSSE())
			{
				// AllocHGlobal gives the struct its memory and ConstructSSEWorkingData fills it;
				// the transform stays pinned only while it is copied.
				fixed (double* t = transform)
					data_ = ImageNatives.ConstructSSEWorkingData((SSEWorkingData*)Marshal.AllocHGlobal(sizeof(SSEWorkingData)), blockSize, t);
			}
		}

		~SuperJPEGNativeDecoder()
		{
			Dispose(false);
		}

		public int Decode(int[] coefficients, double[] quant, int width, int height, byte[] output)
		{
			fixed (int* c = coefficients, o = blockOrdering_)
			fixed (double* q = quant, t = transform_)
			fixed (byte* p = output)
			{
				if (data_ != null)
					return ImageNatives.DecompressSuperJPEGSSE(c, q, blockSize_, width, height, o, data_, bpp_, p);
				return ImageNatives.DecompressSuperJPEGBasic(c, q, blockSize_, width, height, o, t, bpp_, p);
			}
		}
	}
}
