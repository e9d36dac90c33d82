using System;
using System.Runtime.InteropServices;

/// <summary>
/// Managed bodies of the natives declared in ImageNatives.cs (their native code is gone).
/// Coefficients are laid out channel by channel, block by block (row-major), blockSize^2 per block
/// in blockOrdering order; quant holds blockSize^2 steps per channel in natural (v, u) order;
/// transform is the orthonormal basis T[v, u, y, x]; output is width*height*bpp interleaved bytes.
/// </summary>
internal partial class ImageNatives
{
    internal static unsafe partial int DecompressSuperJPEGSSE(int* p0, double* p1, int p2, int p3, int p4, int* p5, SSEWorkingData* p6, int p7, byte* p8)
    {
        return DecompressSuperJPEGBasic(p0, p1, p2, p3, p4, p5, p6->Transform, p7, p8);
    }

    internal static unsafe partial SSEWorkingData* ConstructSSEWorkingData(SSEWorkingData* p0, int p1, double* p2)
    {
        long bytes = (long)p1 * p1 * p1 * p1 * sizeof(double);
        p0->BlockSize = p1;
        p0->Transform = (double*)Marshal.AllocHGlobal((IntPtr)bytes);
        Buffer.MemoryCopy(p2, p0->Transform, bytes, bytes);
        return p0;
    }

    internal static unsafe partial void DestroySSEWorkingData(SSEWorkingData* p0)
    {
        Marshal.FreeHGlobal((IntPtr)p0->Transform);
        p0->Transform = null;
    }

    // The working-data path needs no special instructions in managed code.
    internal static partial bool HasSSE()
    {
        return true;
    }

    /// <summary>Decodes p3 x p4 pixels of p7 channels in blocks of p2; returns the coefficients read.</summary>
    internal static unsafe partial int DecompressSuperJPEGBasic(int* p0, double* p1, int p2, int p3, int p4, int* p5, double* p6, int p7, byte* p8)
    {
        int n = p2 * p2, bw = (p3 + p2 - 1) / p2, bh = (p4 + p2 - 1) / p2, read = 0;
        double[] coef = new double[n];
        for (int c = 0; c < p7; c++)
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++, read += n)
                {
                    for (int k = 0; k < n; k++)
                        coef[k] = p0[read + p5[k]] * p1[c * n + k];
                    for (int y = 0; y < p2 && by * p2 + y < p4; y++)
                        for (int x = 0; x < p2 && bx * p2 + x < p3; x++)
                        {
                            double v = 128;
                            for (int k = 0; k < n; k++)
                                v += coef[k] * p6[k * n + y * p2 + x];
                            p8[((by * p2 + y) * p3 + bx * p2 + x) * p7 + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
                        }
                }
        return read;
    }

    /// <summary>
    /// Colour transform: p1 pixels of p2 bytes in p0 become p4 floats each in p3, through the
    /// p4 x (p2 + 1) matrix p5 (the last column is an offset).
    /// </summary>
    internal static unsafe partial void ProcessPixels(byte* p0, int p1, int p2, void* p3, int p4, float* p5)
    {
        float* o = (float*)p3;
        for (int i = 0; i < p1; i++)
            for (int c = 0; c < p4; c++)
            {
                float* m = p5 + c * (p2 + 1);
                float v = m[p2];
                for (int k = 0; k < p2; k++)
                    v += m[k] * p0[i * p2 + k];
                o[i * p4 + c] = v;
            }
    }

    // The destructor call of "delete data_" (SuperJPEGNativeDecoder.FreeWorkingData).
    internal static unsafe void gz(SSEWorkingData* p)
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
