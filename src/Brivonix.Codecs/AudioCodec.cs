/*
 * Encodes a whole audio file to Ogg through the native Entry.OGGEncode at a fixed quality and
 * decodes Ogg back through Entry.DecodeOgg. Both return the output path on success and null on
 * failure.
 */
using System;
using System.IO;

using Brivonix.Data;
using Brivonix.Audio;
namespace Brivonix.Codecs
{
	public class AudioCodec : ICodec
	{
        public AudioCodec()
		{
			// Reading AudioHelpers.Initialised runs its static constructor, which loads the native
			// audio libraries; if it reports false, the extensions stay unset.
			if (!AudioHelpers.Initialised)
				return;

			CompressExtension = ".wav";
			DecompressExtension = ".ogg";
		}

		public override string Compress(string srcFile, string outputFilename, string qualityDir)
		{
			lock (this)
			{
				using (var file = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
				{
					var audioData = new byte[file.Length];
					file.Read(audioData, 0, audioData.Length);

					// The output buffer is the size of the input; outLen carries that capacity in
					// and the written byte count back for the resize below.
					var compressedData = new byte[file.Length];
					int outLen = compressedData.Length;
					const float quality = 0.3f;

					var ret = Entry.OGGEncode(audioData, compressedData, ref outLen, quality, -1.0);
					if (ret == false)
						return null;

					Array.Resize(ref compressedData, outLen);
					using (var outStream = new FileStream(outputFilename, FileMode.Create))
					{
						outStream.Write(compressedData, 0, compressedData.Length);
					}
				}
			}
			return outputFilename;
		}

		public override string Decompress(string srcFile, string outputFilename)
		{
			if (!Entry.DecodeOgg(srcFile, outputFilename))
				return null;
            return outputFilename;
        }
	}
}
