/*
 * Image codec for TIFF sources; all conversion logic lives in ImgCodec.
 */
namespace Brivonix.Codecs
{
	public class TiffCodec : ImgCodec
	{
		public TiffCodec()
		{
			this.CompressExtension = ".tiff";
		}
	}
}
