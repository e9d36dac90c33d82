/*
 * Image codec for JPEG sources; all conversion logic lives in ImgCodec.
 */
namespace Brivonix.Codecs
{
	public class JpgCodec : ImgCodec
	{
		public JpgCodec()
		{
			this.CompressExtension = ".jpg";
		}
	}
}
