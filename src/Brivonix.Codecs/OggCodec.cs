/*
 * Transcodes between Ogg and the Opus container through a temporary WAV. Ogg is decoded by
 * AudioCodec and re-encoded by OpusCodec, and the reverse path decodes Opus and re-encodes to Ogg.
 */
using System;
using System.IO;

namespace Brivonix.Codecs
{
	public class OggCodec : AudioCodec
	{
		public OggCodec()
		{
			this.CompressExtension = ".ogg";
			this.DecompressExtension = ".opus";
		}

		public override string Compress(string srcFile, string outputFilename, string qualityDir)
		{
			// compress requirement is for uncompressed filetype.


			var outputExt = Path.GetExtension(outputFilename);
			// String.Replace swaps every occurrence of the extension text, so track.opus gives
			// track.wav as the temporary file.
			var outputFile = outputFilename.Replace(outputExt, ".wav");
			var decoded = base.Decompress(srcFile, outputFile);

			var opusCodec = new OpusCodec();

			var res = (decoded == null) ? null : opusCodec.Compress(outputFile, outputFilename, qualityDir);

			File.Delete(outputFile);

			return res;
		}

		public override string Decompress(string srcFile, string outputFilename)
		{
			var opusCodec = new OpusCodec();
			
			var outputExt = Path.GetExtension(outputFilename);
			var outputFile = outputFilename.Replace(outputExt, ".wav");
			outputFile = opusCodec.Decompress(srcFile, outputFile);

			// A null quality argument is not read, because AudioCodec.Compress uses its own fixed
			// quality.
			var res = base.Compress(outputFile, outputFilename, null);


			File.Delete(outputFile);

			return (res == null) ? null : outputFilename;
		}
	}
}
