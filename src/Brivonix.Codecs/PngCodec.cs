/*
 * Image codec for PNG sources; all conversion logic lives in ImgCodec.
 */
namespace Brivonix.Codecs
{
	public class PngCodec : ImgCodec
	{
		public PngCodec()
		{
			this.CompressExtension = ".png";
		}
	}


}
