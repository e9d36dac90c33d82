/*
 * Image codec for BMP sources; all conversion logic lives in ImgCodec.
 */
namespace Brivonix.Codecs
{
	public class BmpCodec : ImgCodec
	{
		public BmpCodec()
		{
			this.CompressExtension = ".bmp";
		}
	}
}
