/*
 * Opus codec that rebuilds decompressed audio as IMA ADPCM WAV.
 */
namespace Brivonix.Codecs
{
	public class IMAAdpcmCodec : OpusCodec
	{
		public IMAAdpcmCodec()
		{
			CompressExtension = ".imaadpcm";
			Priority = 0;

			ApplicationType = SndType.Audio;
		}
	}
}
