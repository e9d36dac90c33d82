using System.Collections.Generic;
using System.IO;

namespace Brivonix.Image
{
	public interface IImage
	{
		/// <summary>The extension of the image's format (".png", ".dds", ".tgt"...).</summary>
		string Format { get; }

		int Width { get; }

		int Height { get; }

		/// <summary>Writes the image in its own format.</summary>
		void Save(Stream output);
	}

	/// <summary>A .tgt texture; UserData is written by Save and read back by ImageManager.Load.</summary>
	public interface ITGTexture : IImage
	{
		IDictionary<string, string> UserData { get; }
	}

	/// <summary>One level of pixels, 4 bytes a pixel in R, G, B, A order.</summary>
	internal class Surface
	{
		internal int Width, Height;
		internal byte[] Rgba;

		internal Surface(int width, int height, byte[] rgba)
		{
			Width = width;
			Height = height;
			Rgba = rgba ?? new byte[width * height * 4];
		}

		internal bool HasAlpha()
		{
			for (int i = 3; i < Rgba.Length; i += 4)
				if (Rgba[i] != 255)
					return true;
			return false;
		}
	}
}
