namespace Brivonix.Image
{
	/// <summary>
	/// A DDS pixel format: the four-character code, or the D3DFORMAT number for R16F, R32F and ARGB.
	/// DdsHeader.LoadHeader reports uncompressed 32-bit pixels with alpha as ARGB, other uncompressed ones as UNKNOWN.
	/// </summary>
	public enum Fourcc
	{
		FourCC_UNKNOWN = 0,
		FourCC_ARGB = 21,
		FourCC_R16F = 111,
		FourCC_R32F = 114,
		FourCC_DXT1 = 0x31545844,
		FourCC_DXT2 = 0x32545844,
		FourCC_DXT3 = 0x33545844,
		FourCC_DXT4 = 0x34545844,
		FourCC_DXT5 = 0x35545844,
		FourCC_ATI1 = 0x31495441,
		FourCC_ATI2 = 0x32495441,
	}
}
