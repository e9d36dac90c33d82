using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using StbImageSharp;
using StbImageWriteSharp;

namespace Brivonix.Image
{
	/// <summary>Loads, converts and compares images; the format is named by its extension.</summary>
	public static class ImageManager
	{
		/// <summary>RMS difference, in levels of 255, that Compare reports as an error ratio of 1 (about 30 dB PSNR).</summary>
		const double Tolerance = 8.0;

		public static IImage Load(string path)
		{
			using (Stream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				return Load(s, Path.GetExtension(path));
		}

		/// <summary>Reads an image of the format named by extension; null for a format it does not know.</summary>
		public static IImage Load(Stream input, string extension)
		{
			string ext = extension.ToLowerInvariant();
			if (ext == ".dds")
				return DdsImage.Load(input);
			if (ext == ".tgt")
				return TgtImage.Load(input);
			if (!PlainImage.Known(ext))
				return null;
			if (ext == ".tif" || ext == ".tiff")
				using (Tiff t = Tiff.ClientOpen("tiff", "r", input, new KeepOpen()))
				{
					int w = t.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), h = t.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
					int[] raster = new int[w * h];
					if (!t.ReadRGBAImageOriented(w, h, raster, Orientation.TOPLEFT))
						return null;
					Surface s = new Surface(w, h, null);
					Buffer.BlockCopy(raster, 0, s.Rgba, 0, s.Rgba.Length);
					for (int p = 0; p < s.Rgba.Length; p += 4)
						if (s.Rgba[p + 3] > 0 && s.Rgba[p + 3] < 255)
							for (int c = 0; c < 3; c++)
								s.Rgba[p + c] = (byte)System.Math.Min(255, (s.Rgba[p + c] * 255 + s.Rgba[p + 3] / 2) / s.Rgba[p + 3]);
					return new PlainImage(ext, s, 90);
				}
			ImageResult r = ImageResult.FromStream(input, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			return new PlainImage(ext, new Surface(r.Width, r.Height, r.Data), 90);
		}

		static T Option<T>(Dictionary<string, object> options, string key, T otherwise)
		{
			object v;
			return options != null && options.TryGetValue(key, out v) ? (T)v : otherwise;
		}

		static List<Surface> Pixels(IImage image)
		{
			if (image is PlainImage)
				return new List<Surface> { ((PlainImage)image).Surface };
			if (image is DdsImage)
				return ((DdsImage)image).Decode();
			if (image is TgtImage)
				return ((TgtImage)image).Decode();
			return null;
		}

		/// <summary>
		/// Re-encodes image in the format named by extension, with its mip levels where the format keeps them.
		/// Options: "quality", "chromaQuality" (0-100), "forceRGBA" for .tgt; "quality" for .jpg; "dxt" for .dds.
		/// Null if the image cannot be read or the format is not known.
		/// </summary>
		public static IImage Convert(IImage image, string extension, Dictionary<string, object> options)
		{
			List<Surface> levels = image == null ? null : Pixels(image);
			string ext = extension.ToLowerInvariant();
			if (levels == null)
				return null;
			if (ext == ".tgt")
				return TgtImage.Encode(levels, Option(options, "quality", 80), Option(options, "chromaQuality", 80), Option(options, "forceRGBA", false));
			if (ext == ".dds")
				return DdsImage.Encode(levels, Option(options, "dxt", 0));
			return PlainImage.Known(ext) ? new PlainImage(ext, levels[0], Option(options, "quality", 90)) : null;
		}

		/// <summary>
		/// The RMS difference of the top levels' R, G, B, A over Tolerance: under 1 is close enough;
		/// negative when the two cannot be compared (unreadable, or of other sizes).
		/// </summary>
		public static float Compare(IImage a, IImage b)
		{
			List<Surface> la = Pixels(a), lb = Pixels(b);
			if (la == null || lb == null || la[0].Width != lb[0].Width || la[0].Height != lb[0].Height)
				return -1f;
			double sum = 0;
			for (int i = 0; i < la[0].Rgba.Length; i++)
			{
				int d = la[0].Rgba[i] - lb[0].Rgba[i];
				sum += d * d;
			}
			return (float)(Math.Sqrt(sum / la[0].Rgba.Length) / Tolerance);
		}
	}

	/// <summary>Leaves the caller's stream open when LibTiff closes.</summary>
	internal class KeepOpen : TiffStream
	{
		public override void Close(object clientData)
		{
		}
	}

	/// <summary>A PNG, JPEG, BMP, TGA or TIFF image, held as pixels.</summary>
	internal class PlainImage : IImage
	{
		internal Surface Surface;
		int quality;

		public string Format { get; private set; }
		public int Width { get { return Surface.Width; } }
		public int Height { get { return Surface.Height; } }

		internal PlainImage(string format, Surface surface, int quality)
		{
			Format = format;
			Surface = surface;
			this.quality = quality;
		}

		internal static bool Known(string ext)
		{
			return Array.IndexOf(new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tga", ".tif", ".tiff" }, ext) >= 0;
		}

		/// <summary>Writes RGB, or RGBA when some pixel is not opaque.</summary>
		public void Save(Stream output)
		{
			int ch = Surface.HasAlpha() ? 4 : 3, w = Width, h = Height;
			byte[] data = new byte[w * h * ch];
			for (int p = 0; p < w * h; p++)
				Buffer.BlockCopy(Surface.Rgba, p * 4, data, p * ch, ch);
			StbImageWriteSharp.ColorComponents comp = ch == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
			ImageWriter writer = new ImageWriter();
			if (Format == ".png")
				writer.WritePng(data, w, h, comp, output);
			else if (Format == ".jpg" || Format == ".jpeg")
				writer.WriteJpg(data, w, h, comp, output, quality);
			else if (Format == ".bmp")
				writer.WriteBmp(data, w, h, comp, output);
			else if (Format == ".tga")
				writer.WriteTga(data, w, h, comp, output);
			else
				using (Tiff t = Tiff.ClientOpen("tiff", "w", output, new KeepOpen()))
				{
					t.SetField(TiffTag.IMAGEWIDTH, w);
					t.SetField(TiffTag.IMAGELENGTH, h);
					t.SetField(TiffTag.SAMPLESPERPIXEL, ch);
					t.SetField(TiffTag.BITSPERSAMPLE, 8);
					t.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
					t.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
					t.SetField(TiffTag.COMPRESSION, Compression.LZW);
					t.SetField(TiffTag.ROWSPERSTRIP, h);
					if (ch == 4)
						t.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
					for (int y = 0; y < h; y++)
						t.WriteScanline(data, y * w * ch, y, 0);
				}
		}
	}
}
