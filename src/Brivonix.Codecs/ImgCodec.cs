/*
 * Converts images between a source format, set by subclasses through CompressExtension, and the
 * .tgt format using ImageManager. Compression skips tiny images and rejects results larger than
 * the source, while decompression converts back without those checks.
 */
using System;
using System.IO;

using Brivonix.Data;
using Brivonix.Image;

using Brivonix.Utils;
using System.Collections.Generic;

namespace Brivonix.Codecs
{
	//Translates images into tgt
	public class ImgCodec : ICodec
	{
		public ImgCodec()
		{
			this.DecompressExtension = ".tgt";
		}

		public override string Compress(string srcFile, string outputFilename, string qualityDir)
		{
			return Convert(srcFile, outputFilename, this.DecompressExtension, true);
		}
		public override string Decompress(string srcFile, string outputFilename)
		{		
			return Convert(srcFile, outputFilename, this.CompressExtension, false);
		}

		string Convert(string srcFile, string outputFilename, string destExt, bool compressing)
		{
			var image = Brivonix.Image.ImageManager.Load(srcFile);
            if (image == null || image.Format == null)
                return null;
				
			// Both sides must be under 32 pixels to skip, so a 40x16 image is still compressed.
			if (compressing
				&& (image.Width < 32 && image.Height < 32))
				return null; // avoid compressing really small images since they won't compress very well anyway and in 99% of case will actually end up larger

			// These fixed encoder settings go to ImageManager.Convert in both directions.
			var encodeOptions = new Dictionary<string, object>
				{
					{ "quality", 68 },
					{ "chromaQuality", 75 }
				};


			var res = Encode(image, destExt, encodeOptions, Path.GetFileName(srcFile), compressing);

			if (res == null)
				return null;

			using (var outFile = new FileStream(outputFilename, FileMode.Create, FileAccess.Write))
			{
				res.Save(outFile);
			}

			if (compressing) // if the new file is bigger, treat as error
			{
				var fileInfo = new FileInfo(srcFile);
				var compressedFileInfo = new FileInfo(outputFilename);

				// Equal sizes pass; only a strictly larger output is deleted and reported as a
				// failure.
				if (fileInfo.Length < compressedFileInfo.Length)
				{
					Log.Add("Failed: Compressed form of " + srcFile + " was larger");
					File.Delete(outputFilename);
					return null;
				}
			}

			return outputFilename;

		}

		/// <summary>
		/// The label and compressing arguments are not used; the result depends only on the image,
		/// the extension and the options.
		/// </summary>
		IImage Encode(IImage image, string destExt, Dictionary<string, object> convertOptions, string label, bool compressing)
		{
			return ImageManager.Convert(image, destExt, convertOptions);
		}
	}
}
