/*
 * Reads, writes, decodes and builds DDS textures. LoadHeader parses the magic and 124-byte header,
 * and WriteHeader emits the same fields in the same order. Load then reads one raw byte array per
 * mip level, and Save writes the header and those arrays back unchanged. Decode turns the levels
 * into RGBA Surfaces, through BCnEncoder for block formats or bit masks for plain RGB. Encode
 * builds a new header and levels from Surfaces and a dxt number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BCnEncoder.Decoder;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace Brivonix.Image
{
	/// <summary>The DDS_PIXELFORMAT block.</summary>
	public class DdsPixelFormat
	{
		public int Flags;
		public Fourcc FourCCType;
		public int RGBBitCount;
		public int RBitMask, GBitMask, BBitMask, ABitMask;
	}

	/// <summary>The 'DDS ' magic and the 124-byte DDS_HEADER.</summary>
	public class DdsHeader
	{
		public int Flags, Height, Width, PitchOrLinearSize, Depth, MipMapCount;
		public int[] Reserved1 = new int[11];
		public DdsPixelFormat Pf = new DdsPixelFormat();
		public int Caps, Caps2, Caps3, Caps4, Reserved2;

		/// <summary>Reads the header at the stream's position; null if it is not one.</summary>
		public static DdsHeader LoadHeader(Stream s)
		{
			// ReadBytes returns fewer than 128 bytes at end of stream, so a short file fails the
			// length check instead of throwing; the int after the magic must be the header size
			// 124.
			byte[] b = new BinaryReader(s).ReadBytes(128);
			if (b.Length < 128 || Encoding.ASCII.GetString(b, 0, 4) != "DDS " || BitConverter.ToInt32(b, 4) != 124)
				return null;
			int[] d = new int[31];
			// The 124 bytes after the magic become 31 ints: d[0] is the size, d[1] to d[6] run
			// from flags to mip count, d[7] to d[17] are reserved, d[18] is the pixel-format size,
			// d[19] to d[25] are its fields, and d[26] to d[30] are the caps and the last reserved
			// word.
			Buffer.BlockCopy(b, 4, d, 0, 124);
			DdsHeader h = new DdsHeader { Flags = d[1], Height = d[2], Width = d[3], PitchOrLinearSize = d[4], Depth = d[5], MipMapCount = d[6],
				Caps = d[26], Caps2 = d[27], Caps3 = d[28], Caps4 = d[29], Reserved2 = d[30] };
			Array.Copy(d, 7, h.Reserved1, 0, 11);
			h.Pf = new DdsPixelFormat { Flags = d[19], RGBBitCount = d[21], RBitMask = d[22], GBitMask = d[23], BBitMask = d[24], ABitMask = d[25] };
			// Flag 4 (DDPF_FOURCC) means d[20] holds a four-character code. Without it, flag 1
			// (alpha pixels) with 32 bits is reported as ARGB, and anything else keeps the default
			// UNKNOWN.
			if ((h.Pf.Flags & 4) != 0)
				h.Pf.FourCCType = (Fourcc)d[20];
			else if ((h.Pf.Flags & 1) != 0 && h.Pf.RGBBitCount == 32)
				h.Pf.FourCCType = Fourcc.FourCC_ARGB;
			return h;
		}

		public void WriteHeader(BinaryWriter w)
		{
			w.Write(Encoding.ASCII.GetBytes("DDS "));
			foreach (int v in new[] { 124, Flags, Height, Width, PitchOrLinearSize, Depth, MipMapCount })
				w.Write(v);
			foreach (int v in Reserved1)
				w.Write(v);
			// The pixel-format size is always written as 32. The code slot is zero unless flag 4
			// is set, since ARGB is a D3DFORMAT number and not a code kept in the file.
			foreach (int v in new[] { 32, Pf.Flags, (Pf.Flags & 4) != 0 ? (int)Pf.FourCCType : 0, Pf.RGBBitCount, Pf.RBitMask, Pf.GBitMask, Pf.BBitMask, Pf.ABitMask,
				Caps, Caps2, Caps3, Caps4, Reserved2 })
				w.Write(v);
		}
	}

	/// <summary>A DDS texture: its header and the surface data of each mip level.</summary>
	public class DdsImage : IImage
	{
		public DdsHeader Header { get; private set; }
		internal List<byte[]> Levels = new List<byte[]>();

		public string Format { get { return ".dds"; } }
		public int Width { get { return Header.Width; } }
		public int Height { get { return Header.Height; } }

		public void Save(Stream output)
		{
			BinaryWriter w = new BinaryWriter(output);
			Header.WriteHeader(w);
			// Levels are written back to back with no padding, in the order Load reads them.
			foreach (byte[] level in Levels)
				w.Write(level);
			w.Flush();
		}

		static CompressionFormat BlockFormat(Fourcc f)
		{
			switch (f)
			{
				// DXT1 maps to BC1 with alpha; Encode switches to plain BC1 for each level that is
				// fully opaque.
				case Fourcc.FourCC_DXT1: return CompressionFormat.Bc1WithAlpha;
				case Fourcc.FourCC_DXT2:
				case Fourcc.FourCC_DXT3: return CompressionFormat.Bc2;
				case Fourcc.FourCC_DXT4:
				case Fourcc.FourCC_DXT5: return CompressionFormat.Bc3;
				case Fourcc.FourCC_ATI1: return CompressionFormat.Bc4;
				case Fourcc.FourCC_ATI2: return CompressionFormat.Bc5;
			}
			return CompressionFormat.Unknown;
		}

		internal static DdsImage Load(Stream s)
		{
			DdsHeader h = DdsHeader.LoadHeader(s);
			if (h == null)
				return null;
			DdsImage img = new DdsImage { Header = h };
			bool blocks = BlockFormat(h.Pf.FourCCType) != CompressionFormat.Unknown;
			// BC1 and BC4 blocks take 8 bytes per 4x4 pixels, the other block formats 16.
			int blockBytes = h.Pf.FourCCType == Fourcc.FourCC_DXT1 || h.Pf.FourCCType == Fourcc.FourCC_ATI1 ? 8 : 16;
			// At least one level is read even when the mip count is 0, and each next level halves
			// both sides, rounding down but never below 1. A DXT1 256x256 level takes 64*64*8 =
			// 32768 bytes, and its 1x1 level takes one 8-byte block.
			for (int i = 0, w = h.Width, ht = h.Height; i < Math.Max(1, h.MipMapCount); i++, w = Math.Max(1, w / 2), ht = Math.Max(1, ht / 2))
				img.Levels.Add(new BinaryReader(s).ReadBytes(blocks ? (w + 3) / 4 * ((ht + 3) / 4) * blockBytes : w * ht * h.Pf.RGBBitCount / 8));
			return img;
		}

		static int Channel(uint v, int mask)
		{
			if (mask == 0)
				return 0;
			int shift = 0;
			// The loop finds the mask's lowest set bit, then the field is scaled to 0..255. For a
			// 5-bit mask 0xF800, a field of 16 gives 16*255/31 = 131.
			while (((uint)mask >> shift & 1) == 0)
				shift++;
			return (int)((v & (uint)mask) >> shift) * 255 / (int)((uint)mask >> shift);
		}

		/// <summary>The pixels of every level; null for formats neither block-coded nor plain RGB.</summary>
		internal List<Surface> Decode()
		{
			CompressionFormat f = BlockFormat(Header.Pf.FourCCType);
			int bpp = Header.Pf.RGBBitCount / 8;
			if (f == CompressionFormat.Unknown && (Header.Pf.Flags & 0x40) == 0)
				return null;
			List<Surface> res = new List<Surface>();
			for (int i = 0, w = Width, h = Height; i < Levels.Count; i++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
			{
				Surface s = new Surface(w, h, null);
				ColorRgba32[] px = f == CompressionFormat.Unknown ? null : new BcDecoder().DecodeRaw(Levels[i], w, h, f);
				for (int p = 0; p < w * h; p++)
				{
					if (px != null)
					{
						s.Rgba[p * 4] = px[p].r; s.Rgba[p * 4 + 1] = px[p].g; s.Rgba[p * 4 + 2] = px[p].b; s.Rgba[p * 4 + 3] = px[p].a;
						continue;
					}
					uint v = 0;
					// The pixel's bytes are joined little-endian, so with Encode's masks byte 0 is
					// blue and byte 2 is red.
					for (int k = 0; k < bpp; k++)
						v |= (uint)Levels[i][p * bpp + k] << (8 * k);
					s.Rgba[p * 4] = (byte)Channel(v, Header.Pf.RBitMask);
					s.Rgba[p * 4 + 1] = (byte)Channel(v, Header.Pf.GBitMask);
					s.Rgba[p * 4 + 2] = (byte)Channel(v, Header.Pf.BBitMask);
					s.Rgba[p * 4 + 3] = (byte)(Header.Pf.ABitMask == 0 ? 255 : Channel(v, Header.Pf.ABitMask));
				}
				res.Add(s);
			}
			return res;
		}

		/// <summary>
		/// Builds a DDS from levels: dxt 1, 3, 5, 6, 7 give DXT1, DXT3, DXT5, ATI1 (BC4), ATI2 (BC5); anything else 32-bit ARGB.
		/// </summary>
		internal static DdsImage Encode(List<Surface> levels, int dxt)
		{
			Fourcc cc = dxt == 1 ? Fourcc.FourCC_DXT1 : dxt == 3 ? Fourcc.FourCC_DXT3 : dxt == 5 ? Fourcc.FourCC_DXT5
				: dxt == 6 ? Fourcc.FourCC_ATI1 : dxt == 7 ? Fourcc.FourCC_ATI2 : Fourcc.FourCC_ARGB;
			CompressionFormat f = BlockFormat(cc);
			bool mips = levels.Count > 1;
			// Flags 0x1007 mark caps, height, width and pixel format as set; 0x20000 adds the mip
			// count, 0x8 the pitch for plain pixels and 0x80000 the linear size for blocks. Caps
			// 0x400008 mark a complex mipmapped texture.
			DdsHeader h = new DdsHeader { Width = levels[0].Width, Height = levels[0].Height, MipMapCount = levels.Count,
				Flags = 0x1007 | (mips ? 0x20000 : 0) | (f == CompressionFormat.Unknown ? 0x8 : 0x80000), Caps = 0x1000 | (mips ? 0x400008 : 0) };
			h.Pf = f == CompressionFormat.Unknown
				? new DdsPixelFormat { Flags = 0x41, FourCCType = cc, RGBBitCount = 32, RBitMask = 0xFF0000, GBitMask = 0xFF00, BBitMask = 0xFF, ABitMask = unchecked((int)0xFF000000) }
				: new DdsPixelFormat { Flags = 4, FourCCType = cc };
			BcEncoder enc = new BcEncoder(f);
			enc.OutputOptions.GenerateMipMaps = false;
			DdsImage img = new DdsImage { Header = h };
			foreach (Surface s in levels)
			{
				if (f == CompressionFormat.Bc1WithAlpha)
					enc.OutputOptions.Format = s.HasAlpha() ? f : CompressionFormat.Bc1;
				byte[] data = f == CompressionFormat.Unknown ? (byte[])s.Rgba.Clone() : enc.EncodeToRawBytes(s.Rgba, s.Width, s.Height, PixelFormat.Rgba32)[0];
				if (f == CompressionFormat.Unknown)
					for (int p = 0; p < data.Length; p += 4)
					{
						// The clone is R, G, B, A per pixel. Swapping bytes 0 and 2 gives B, G, R,
						// A, which the masks 0xFF0000, 0xFF00, 0xFF and 0xFF000000 read back as
						// red, green, blue and alpha.
						data[p] = s.Rgba[p + 2];
						data[p + 2] = s.Rgba[p];
					}
				img.Levels.Add(data);
			}
			// Plain data records the top level's row pitch (width*4 bytes), block data the top
			// level's byte size.
			h.PitchOrLinearSize = f == CompressionFormat.Unknown ? h.Width * 4 : img.Levels[0].Length;
			return img;
		}
	}
}
