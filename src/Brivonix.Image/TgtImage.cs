/*
 * Turns a list of mip surfaces into quantised DCT coefficients and back, and reads and writes them
 * as a .tgt stream. Encode converts each surface's RGBA bytes to coded channels with ProcessPixels
 * and the forward Matrix, then cuts each channel into blocks, transforms them and quantises them
 * into one int array per level. Save and Load move those arrays through the header and per-level
 * deflate blocks. Decode hands each level to the native decoder and converts the result back to
 * RGBA with the inverse Matrix. Quant and Matrix are rebuilt from channels, rgba and the two
 * qualities, never stored, so those fields must be restored before Decode runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Brivonix.Image
{
	/// <summary>
	/// The .tgt texture. Layout (little-endian): "TGT ", width, height, channels, level count, block size,
	/// quality, chromaQuality, forceRGBA (byte), the UserData count and its key/value strings, then per mip level
	/// an int32 length and the deflated int16 coefficients that SuperJPEGNativeDecoder decodes.
	/// Pixels are coded as Y, Cb, Cr (+ A when alpha is used) or, with forceRGBA, as R, G, B, A; each channel in
	/// 8x8 blocks of an orthonormal DCT, quantised by steps that grow with frequency and shrink with quality
	/// (chromaQuality for Cb and Cr).
	/// </summary>
	internal class TgtImage : ITGTexture
	{
		const int N = 8;
		static readonly double[,,,] transform = MakeTransform();
		static readonly int[,] ordering = MakeOrdering();
		/// <summary>
		/// Rows give Y, Cb and Cr from R, G and B; the last column adds 128 so chroma lands near
		/// the middle of the byte range.
		/// </summary>
		static readonly float[,] ycc = { { .299f, .587f, .114f, 0 }, { -.168736f, -.331264f, .5f, 128 }, { .5f, -.418688f, -.081312f, 128 } };
		/// <summary>
		/// The offsets fold in the +128 chroma shift, for example -179.456 = -1.402 * 128 in the R
		/// row.
		/// </summary>
		static readonly float[,] rgb = { { 1, 0, 1.402f, -179.456f }, { 1, -.344136f, -.714136f, 135.459f }, { 1, 1.772f, 0, -226.816f } };

		int width, height, channels, quality, chromaQuality;
		bool rgba;
		/// <summary>
		/// Each array lists channel by channel, then block rows, then block columns, with 64
		/// zigzag-ordered coefficients per block.
		/// </summary>
		List<int[]> levels = new List<int[]>();

		public IDictionary<string, string> UserData { get; private set; } = new Dictionary<string, string>();
		public string Format { get { return ".tgt"; } }
		public int Width { get { return width; } }
		public int Height { get { return height; } }

		static double[,,,] MakeTransform()
		{
			// The same table serves the forward sum in Encode and is passed to the native decoder.
			// The DC basis is 1/8 everywhere, so a flat block of value 10 gives a DC of 80.
			double[,,,] t = new double[N, N, N, N];
			for (int v = 0; v < N; v++)
				for (int u = 0; u < N; u++)
					for (int y = 0; y < N; y++)
						for (int x = 0; x < N; x++)
							t[v, u, y, x] = Math.Sqrt((v == 0 ? 1.0 : 2.0) / N) * Math.Sqrt((u == 0 ? 1.0 : 2.0) / N)
								* Math.Cos((2 * y + 1) * v * Math.PI / (2 * N)) * Math.Cos((2 * x + 1) * u * Math.PI / (2 * N));
			return t;
		}

		// Zigzag: ordering[v, u] is the place of coefficient (v, u) in a block's stream.
		static int[,] MakeOrdering()
		{
			int[,] o = new int[N, N];
			int k = 0;
			// Odd diagonals run with v rising and even ones with v falling, so (0,1) gets 1, (1,0)
			// gets 2 and (2,0) gets 3. The bounds check skips cells past the block on diagonals 8
			// to 14.
			for (int d = 0; d < 2 * N - 1; d++)
				for (int i = 0; i <= d; i++)
				{
					int v = d % 2 == 1 ? i : d - i, u = d - v;
					if (v < N && u < N)
						o[v, u] = k++;
				}
			return o;
		}

		double[] Quant()
		{
			double[] q = new double[channels * N * N];
			for (int c = 0; c < channels; c++)
				for (int k = 0; k < N * N; k++)
					q[c * N * N + k] = Math.Max(1.0, (1 + k / N + k % N) * (100 - (!rgba && (c == 1 || c == 2) ? chromaQuality : quality)) / 8.0);
			return q;
		}

		// Rows of the colour transform from R, G, B, A to the coded channels (forward) or back; the last column is an offset.
		float[] Matrix(bool forward)
		{
			int cols = forward ? 5 : channels + 1, rows = forward ? channels : 4;
			float[] m = new float[rows * cols];
			for (int r = 0; r < rows; r++)
				if (r == 3)
					m[r * cols + (channels == 4 ? 3 : cols - 1)] = channels == 4 ? 1 : 255;
				else if (rgba)
					m[r * cols + r] = 1;
				else
				{
					for (int k = 0; k < 3; k++)
						m[r * cols + k] = forward ? ycc[r, k] : rgb[r, k];
					m[r * cols + cols - 1] = forward ? ycc[r, 3] : rgb[r, 3];
				}
			return m;
		}

		internal static unsafe TgtImage Encode(List<Surface> src, int quality, int chromaQuality, bool forceRGBA)
		{
			TgtImage t = new TgtImage { width = src[0].Width, height = src[0].Height, quality = quality, chromaQuality = chromaQuality, rgba = forceRGBA };
			// One surface with alpha gives every level an A channel.
			t.channels = forceRGBA || src.Exists(s => s.HasAlpha()) ? 4 : 3;
			double[] quant = t.Quant();
			float[] m = t.Matrix(true);
			int n = N * N, ch = t.channels;
			foreach (Surface s in src)
			{
				int w = s.Width, h = s.Height, bw = (w + N - 1) / N, bh = (h + N - 1) / N;
				float[] planes = new float[w * h * ch];
				fixed (byte* p = s.Rgba)
				fixed (float* o = planes, mp = m)
					ImageNatives.ProcessPixels(p, w * h, 4, o, ch, mp);
				int[] coef = new int[ch * bw * bh * n];
				double[] block = new double[n];
				for (int c = 0, at = 0; c < ch; c++)
					for (int by = 0; by < bh; by++)
						for (int bx = 0; bx < bw; bx++, at += n)
						{
							for (int y = 0; y < N; y++)
								for (int x = 0; x < N; x++)
									block[y * N + x] = planes[(Math.Min(by * N + y, h - 1) * w + Math.Min(bx * N + x, w - 1)) * ch + c] - 128;
							for (int v = 0; v < N; v++)
								for (int u = 0; u < N; u++)
								{
									double sum = 0;
									for (int k = 0; k < n; k++)
										sum += block[k] * transform[v, u, k / N, k % N];
									coef[at + ordering[v, u]] = (int)Math.Round(sum / quant[c * n + v * N + u]);
								}
						}
				t.levels.Add(coef);
			}
			return t;
		}

		internal unsafe List<Surface> Decode()
		{
			List<Surface> res = new List<Surface>();
			double[] quant = Quant();
			float[] m = Matrix(false);
			using (ISuperJPEGDecode d = SuperJPEGNativeDecoder.Create(N, ordering, transform, channels))
				for (int i = 0, w = width, h = height; i < levels.Count; i++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
				{
					byte[] coded = new byte[w * h * channels];
					d.Decode(levels[i], quant, w, h, coded);
					float[] px = new float[w * h * 4];
					fixed (byte* p = coded)
					fixed (float* o = px, mp = m)
						ImageNatives.ProcessPixels(p, w * h, channels, o, 4, mp);
					Surface s = new Surface(w, h, null);
					for (int k = 0; k < px.Length; k++)
						s.Rgba[k] = (byte)Math.Max(0, Math.Min(255, Math.Round(px[k])));
					res.Add(s);
				}
			return res;
		}

		public void Save(Stream output)
		{
			BinaryWriter w = new BinaryWriter(output);
			w.Write(Encoding.ASCII.GetBytes("TGT "));
			foreach (int v in new[] { width, height, channels, levels.Count, N, quality, chromaQuality })
				w.Write(v);
			w.Write(rgba);
			w.Write(UserData.Count);
			foreach (KeyValuePair<string, string> kv in UserData)
			{
				w.Write(kv.Key);
				w.Write(kv.Value);
			}
			foreach (int[] level in levels)
			{
				MemoryStream packed = new MemoryStream();
				using (BinaryWriter z = new BinaryWriter(new DeflateStream(packed, CompressionLevel.Optimal)))
					foreach (int c in level)
						z.Write((short)c);
				// Disposing the writer closes the DeflateStream, which flushes its last block;
				// ToArray still works on the closed MemoryStream.
				byte[] b = packed.ToArray();
				w.Write(b.Length);
				w.Write(b);
			}
			w.Flush();
		}

		internal static TgtImage Load(Stream input)
		{
			BinaryReader r = new BinaryReader(input);
			if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "TGT ")
				return null;
			TgtImage t = new TgtImage { width = r.ReadInt32(), height = r.ReadInt32(), channels = r.ReadInt32() };
			int count = r.ReadInt32();
			// Only 8 is accepted, since the transform and ordering tables are fixed at that size.
			if (r.ReadInt32() != N)
				return null;
			t.quality = r.ReadInt32();
			t.chromaQuality = r.ReadInt32();
			t.rgba = r.ReadBoolean();
			// Dictionary.Add throws on a repeated key.
			for (int i = r.ReadInt32(); i > 0; i--)
				t.UserData.Add(r.ReadString(), r.ReadString());
			// Level sizes are not stored. They are rebuilt by halving, as Decode does: 100x40,
			// 50x20, 25x10, 12x5.
			for (int i = 0, w = t.width, h = t.height; i < count; i++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
			{
				int[] level = new int[t.channels * ((w + N - 1) / N) * ((h + N - 1) / N) * N * N];
				// Reading exactly the stored length leaves the outer reader at the next level's
				// length field.
				using (BinaryReader z = new BinaryReader(new DeflateStream(new MemoryStream(r.ReadBytes(r.ReadInt32())), CompressionMode.Decompress)))
					for (int k = 0; k < level.Length; k++)
						level[k] = z.ReadInt16();
				t.levels.Add(level);
			}
			return t;
		}
	}
}
