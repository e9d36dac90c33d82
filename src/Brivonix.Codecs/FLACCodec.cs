/*
 * Opus codec that rebuilds decompressed audio as FLAC, priority zero.
 */
namespace Brivonix.Codecs
{
	public class FLACCodec : OpusCodec
	{
		public FLACCodec()
		{
			CompressExtension = ".flac";
			Priority = 0;
			ApplicationType = SndType.Audio;
		}


	}
}
