using System;
using System.Runtime.InteropServices;

/// <summary>
/// Managed bodies of the natives declared in ImageNatives.cs.
/// Coefficients are laid out channel by channel, block by block (row-major), blockSize^2 per block
/// in blockOrdering order; quant holds blockSize^2 steps per channel in natural (v, u) order;
/// transform is the orthonormal basis T[v, u, y, x]; output is width*height*bpp interleaved bytes.
/// </summary>
internal partial class ImageNatives
{
    internal static unsafe partial int DecompressSuperJPEGSSE(int* coefficients, double* quant, int blockSize, int width, int height, int* blockOrdering, SSEWorkingData* data, int bytesPerPixel, byte* output)
    {
        return DecompressSuperJPEGBasic(coefficients, quant, blockSize, width, height, blockOrdering, data->Transform, bytesPerPixel, output);
    }

    internal static unsafe partial SSEWorkingData* ConstructSSEWorkingData(SSEWorkingData* data, int blockSize, double* transform)
    {
        long bytes = (long)blockSize * blockSize * blockSize * blockSize * sizeof(double);
        data->BlockSize = blockSize;
        data->Transform = (double*)Marshal.AllocHGlobal((IntPtr)bytes);
        Buffer.MemoryCopy(transform, data->Transform, bytes, bytes);
        return data;
    }

    internal static unsafe partial void DestroySSEWorkingData(SSEWorkingData* data)
    {
        Marshal.FreeHGlobal((IntPtr)data->Transform);
        data->Transform = null;
    }

    // The working-data path needs no special instructions in managed code.
    internal static partial bool HasSSE()
    {
        return true;
    }

    /// <summary>Decodes width x height pixels of bytesPerPixel channels in blocks of blockSize; returns the coefficients read.</summary>
    internal static unsafe partial int DecompressSuperJPEGBasic(int* coefficients, double* quant, int blockSize, int width, int height, int* blockOrdering, double* transform, int bytesPerPixel, byte* output)
    {
        int n = blockSize * blockSize, bw = (width + blockSize - 1) / blockSize, bh = (height + blockSize - 1) / blockSize, read = 0;
        double[] coef = new double[n];
        for (int c = 0; c < bytesPerPixel; c++)
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++, read += n)
                {
                    for (int k = 0; k < n; k++)
                        coef[k] = coefficients[read + blockOrdering[k]] * quant[c * n + k];
                    for (int y = 0; y < blockSize && by * blockSize + y < height; y++)
                        for (int x = 0; x < blockSize && bx * blockSize + x < width; x++)
                        {
                            double v = 128;
                            for (int k = 0; k < n; k++)
                                v += coef[k] * transform[k * n + y * blockSize + x];
                            output[((by * blockSize + y) * width + bx * blockSize + x) * bytesPerPixel + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
                        }
                }
        return read;
    }

    /// <summary>
    /// Colour transform: pixelCount pixels of inputChannels bytes in input become outputChannels
    /// floats each in output, through the outputChannels x (inputChannels + 1) matrix (the last
    /// column is an offset).
    /// </summary>
    internal static unsafe partial void ProcessPixels(byte* input, int pixelCount, int inputChannels, void* output, int outputChannels, float* matrix)
    {
        float* o = (float*)output;
        for (int i = 0; i < pixelCount; i++)
            for (int c = 0; c < outputChannels; c++)
            {
                float* m = matrix + c * (inputChannels + 1);
                float v = m[inputChannels];
                for (int k = 0; k < inputChannels; k++)
                    v += m[k] * input[i * inputChannels + k];
                o[i * outputChannels + c] = v;
            }
    }

    // The destructor call of "delete data_" (SuperJPEGNativeDecoder.FreeWorkingData).
    internal static unsafe void DestructSSEWorkingData(SSEWorkingData* p)
    {
        DestroySSEWorkingData(p);
    }

    internal static unsafe void delete(void* p)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }
}

/// <summary>The decoder's working block: its own copy of the block transform.</summary>
internal unsafe struct SSEWorkingData
{
    internal int BlockSize;
    internal double* Transform;
}

namespace DDS.c
{
    internal enum pixel_format
    {
        DDS_BC7_TYPELESS, DDS_BC7_UNORM, DDS_BC7_UNORM_SRGB, DDS_ATI1, DDS_DXT1, DDS_ATI2, DDS_DXT2, DDS_DXT3, DDS_DXT4, DDS_DXT5,
        DDS_DX1A, DDS_AGBR, DDS_xGBR, DDS_xGxR, DDS_A2XY, DDS_CCxY, DDS_xxxA, DDS_Lxxx, DDS_LxxA, DDS_RGBx, DDS_RGBA
    }
}
