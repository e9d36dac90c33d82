/*
 * Declares native entry points that decode integer coefficient buffers through either an SSE path
 * or a plain path, and that process pixels through a float matrix. It also adds managed lookups
 * over DDS pixel formats. The SSE decoder takes a working-data pointer built by
 * ConstructSSEWorkingData from a block size and transform, while the basic decoder takes the
 * transform directly. DestroySSEWorkingData accepts that same pointer type. The three format
 * lookups agree on which formats are block-compressed.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class ImageNatives
{
    /// <summary>
    /// Skips the runtime's unmanaged-code permission stack walk on each call, and the same
    /// attribute is on every native import here.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int DecompressSuperJPEGSSE(int* coefficients, double* quant, int blockSize, int width, int height, int* blockOrdering, SSEWorkingData* data, int bytesPerPixel, byte* output);

    /// <summary>
    /// The returned pointer is the type that DecompressSuperJPEGSSE and DestroySSEWorkingData take.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial SSEWorkingData* ConstructSSEWorkingData(SSEWorkingData* data, int blockSize, double* transform);

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void DestroySSEWorkingData(SSEWorkingData* data);

    /// <summary>
    /// The native bool is read as a single byte, not as the default four-byte Win32 BOOL.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static partial bool HasSSE();

    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial int DecompressSuperJPEGBasic(int* coefficients, double* quant, int blockSize, int width, int height, int* blockOrdering, double* transform, int bytesPerPixel, byte* output);

    /// <summary>
    /// Input is bytes with inputChannels bytes per pixel. Output is untyped, so this managed
    /// signature does not fix its element size.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe partial void ProcessPixels(byte* input, int pixelCount, int inputChannels, void* output, int outputChannels, float* matrix);

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsCompressedFormat(DDS.c.pixel_format fmt)
    {
        // The formats that count as compressed are exactly those that GetBlockSize gives a nonzero
        // size. Every other format, including DDS_xxxA and DDS_Lxxx, returns false.
        switch (fmt)
        {
            case DDS.c.pixel_format.DDS_BC7_TYPELESS:
            case DDS.c.pixel_format.DDS_BC7_UNORM:
            case DDS.c.pixel_format.DDS_BC7_UNORM_SRGB:
            case DDS.c.pixel_format.DDS_ATI1:
            case DDS.c.pixel_format.DDS_DXT1:
            case DDS.c.pixel_format.DDS_ATI2:
            case DDS.c.pixel_format.DDS_DXT2:
            case DDS.c.pixel_format.DDS_DXT3:
            case DDS.c.pixel_format.DDS_DXT4:
            case DDS.c.pixel_format.DDS_DXT5:
            case DDS.c.pixel_format.DDS_DX1A:
            case DDS.c.pixel_format.DDS_AGBR:
            case DDS.c.pixel_format.DDS_xGBR:
            case DDS.c.pixel_format.DDS_xGxR:
            case DDS.c.pixel_format.DDS_A2XY:
            case DDS.c.pixel_format.DDS_CCxY:
                return true;
        }
        return false;
    }

    /// <summary>
    /// For block formats, bits per pixel times the 16 pixels of a 4×4 block gives the block size.
    /// DXT1 gives 4 × 16 = 64 bits = 8 bytes, and DXT5 gives 8 × 16 = 128 bits = 16 bytes, matching
    /// GetBlockSize.
    /// </summary>
    internal static uint GetBitsPerPixel(DDS.c.pixel_format fmt)
    {
        switch (fmt)
        {
            case DDS.c.pixel_format.DDS_DX1A:
            case DDS.c.pixel_format.DDS_ATI1:
            case DDS.c.pixel_format.DDS_DXT1:
                return 4U;
            case DDS.c.pixel_format.DDS_ATI2:
            case DDS.c.pixel_format.DDS_BC7_TYPELESS:
            case DDS.c.pixel_format.DDS_BC7_UNORM:
            case DDS.c.pixel_format.DDS_BC7_UNORM_SRGB:
            case DDS.c.pixel_format.DDS_DXT2:
            case DDS.c.pixel_format.DDS_DXT3:
            case DDS.c.pixel_format.DDS_DXT4:
            case DDS.c.pixel_format.DDS_DXT5:
            case DDS.c.pixel_format.DDS_xGxR:
            case DDS.c.pixel_format.DDS_xxxA:
            case DDS.c.pixel_format.DDS_AGBR:
            case DDS.c.pixel_format.DDS_xGBR:
            case DDS.c.pixel_format.DDS_A2XY:
            case DDS.c.pixel_format.DDS_CCxY:
            case DDS.c.pixel_format.DDS_Lxxx:
                return 8U;
            case DDS.c.pixel_format.DDS_LxxA:
                return 16U;
            case DDS.c.pixel_format.DDS_RGBx:
                return 24U;
            case DDS.c.pixel_format.DDS_RGBA:
                return 32U;
        }
        // Unlisted formats yield 0, so any size computed from this result comes out as zero rather
        // than raising an error.
        return 0U;
    }

    /// <summary>
    /// Returns bytes per 4×4 block: 8 for DXT1, ATI1 and DX1A, and 16 for the other compressed
    /// formats. A 256×256 DXT1 image is 64×64 blocks × 8 = 32768 bytes.
    /// </summary>
    internal static uint GetBlockSize(DDS.c.pixel_format fmt)
    {
        switch (fmt)
        {
            case DDS.c.pixel_format.DDS_DXT1:
            case DDS.c.pixel_format.DDS_ATI1:
            case DDS.c.pixel_format.DDS_DX1A:
                return 8U;
            case DDS.c.pixel_format.DDS_BC7_TYPELESS:
            case DDS.c.pixel_format.DDS_BC7_UNORM:
            case DDS.c.pixel_format.DDS_BC7_UNORM_SRGB:
            case DDS.c.pixel_format.DDS_ATI2:
            case DDS.c.pixel_format.DDS_DXT2:
            case DDS.c.pixel_format.DDS_DXT3:
            case DDS.c.pixel_format.DDS_DXT4:
            case DDS.c.pixel_format.DDS_DXT5:
            case DDS.c.pixel_format.DDS_xGBR:
            case DDS.c.pixel_format.DDS_AGBR:
            case DDS.c.pixel_format.DDS_xGxR:
            case DDS.c.pixel_format.DDS_A2XY:
            case DDS.c.pixel_format.DDS_CCxY:
                return 16U;
        }
        // Non-block formats return 0, which lines up with IsCompressedFormat returning false for
        // them.
        return 0U;
    }
}
