/*
 * Image codec for TGA sources; all conversion logic lives in ImgCodec.
 */
namespace Brivonix.Codecs
{
	public class TgaCodec : ImgCodec
	{
		public TgaCodec()
		{
			this.CompressExtension = ".tga";
		}
	}
}
