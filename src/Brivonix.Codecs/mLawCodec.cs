/*
 * Opus codec that rebuilds decompressed audio as U-Law WAV.
 */
namespace Brivonix.Codecs
{
	public class mLawCodec : OpusCodec
	{
		public mLawCodec()
		{
			CompressExtension = ".mlaw";
			Priority = 0;

			ApplicationType = SndType.Audio;
		}
	}
}
