using System;
using System.IO;
using System.Runtime.InteropServices;
using Concentus.Enums;

namespace Brivonix.Audio
{
	/// <summary>
	/// The native half of Entry: file conversions through libsndfile, resampling through
	/// libsamplerate (both loaded under their Windows names; a dllmap maps them elsewhere) and Opus
	/// through Concentus. Every method reports failure by its result, never by an exception.
	/// </summary>
	public partial class Entry
	{
		const int SF_FORMAT_WAV = 0x010000, SF_FORMAT_OGG = 0x200000;
		const int SF_FORMAT_PCM_16 = 0x0002, SF_FORMAT_VORBIS = 0x0060;
		const int SFM_READ = 0x10, SFM_WRITE = 0x20;
		const int SFC_GET_FORMAT_MAJOR_COUNT = 0x1030, SFC_GET_FORMAT_SUBTYPE_COUNT = 0x1032;
		const int SFC_SET_VBR_ENCODING_QUALITY = 0x1300;

		[StructLayout(LayoutKind.Sequential)]
		internal struct SF_INFO
		{
			public long frames;
			public int samplerate, channels, format, sections, seekable;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct SF_FORMAT_INFO
		{
			public int format;
			public IntPtr name, extension;
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate long VioTell(IntPtr user);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate long VioSeek(long offset, int whence, IntPtr user);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate long VioIo(IntPtr ptr, long count, IntPtr user);

		/// <summary>
		/// libsndfile's virtual I/O, here over a MemoryStream held by a GCHandle in user.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct SF_VIRTUAL_IO
		{
			public VioTell get_filelen;
			public VioSeek seek;
			public VioIo read, write;
			public VioTell tell;
		}

		/// <summary>
		/// libsamplerate's SRC_DATA; its C longs are pointer-sized on LP64 and 32-bit systems.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		unsafe struct SRC_DATA
		{
			public float* data_in, data_out;
			public IntPtr input_frames, output_frames, input_frames_used, output_frames_gen;
			public int end_of_input;
			public double src_ratio;
		}

		[DllImport("libsndfile-1.dll")] static extern IntPtr sf_open_virtual(ref SF_VIRTUAL_IO sfvirtual, int mode, ref SF_INFO info, IntPtr user);
		[DllImport("libsndfile-1.dll")] static extern long sf_readf_short(IntPtr sndfile, short[] ptr, long frames);
		[DllImport("libsndfile-1.dll")] static extern long sf_writef_short(IntPtr sndfile, short[] ptr, long frames);
		[DllImport("libsndfile-1.dll")] static extern int sf_close(IntPtr sndfile);
		[DllImport("libsndfile-1.dll")] static extern int sf_format_check(ref SF_INFO info);
		[DllImport("libsndfile-1.dll")] static extern int sf_command(IntPtr sndfile, int command, ref double data, int datasize);
		[DllImport("libsndfile-1.dll")] static extern int sf_command(IntPtr sndfile, int command, ref int data, int datasize);
		[DllImport("libsndfile-1.dll")] static extern int sf_command(IntPtr sndfile, int command, ref SF_FORMAT_INFO data, int datasize);
		[DllImport("libsamplerate-0.dll")] static extern int src_simple(ref SRC_DATA data, int converter_type, int channels);
		[DllImport("libsamplerate-0.dll")] static extern void src_short_to_float_array(short[] input, float[] output, int len);
		[DllImport("libsamplerate-0.dll")] static extern void src_float_to_short_array(float[] input, short[] output, int len);

		static MemoryStream Stream(IntPtr user) { return (MemoryStream)GCHandle.FromIntPtr(user).Target; }

		// Kept in a static field so the delegates outlive every native call.
		static SF_VIRTUAL_IO vio_ = new SF_VIRTUAL_IO
		{
			get_filelen = user => Stream(user).Length,
			seek = (offset, whence, user) => Stream(user).Seek(offset, (SeekOrigin)whence),
			tell = user => Stream(user).Position,
			read = (ptr, count, user) =>
			{
				var buffer = new byte[count];
				int read = Stream(user).Read(buffer, 0, buffer.Length);
				Marshal.Copy(buffer, 0, ptr, read);
				return read;
			},
			write = (ptr, count, user) =>
			{
				var buffer = new byte[count];
				Marshal.Copy(ptr, buffer, 0, buffer.Length);
				Stream(user).Write(buffer, 0, buffer.Length);
				return count;
			},
		};

		static IntPtr Open(MemoryStream stream, int mode, ref SF_INFO info, out GCHandle handle)
		{
			handle = GCHandle.Alloc(stream);
			return sf_open_virtual(ref vio_, mode, ref info, GCHandle.ToIntPtr(handle));
		}

		/// <summary>
		/// Reads a whole audio file image (any format libsndfile reads) as interleaved 16-bit
		/// samples; null if it can't be read.
		/// </summary>
		internal static short[] ReadFrames(byte[] fileData, out SF_INFO info)
		{
			info = new SF_INFO();
			GCHandle handle;
			IntPtr sndfile = Open(new MemoryStream(fileData, false), SFM_READ, ref info, out handle);
			try
			{
				if (sndfile == IntPtr.Zero)
					return null;
				var samples = new short[info.frames * info.channels];
				long frames = sf_readf_short(sndfile, samples, info.frames);
				sf_close(sndfile);
				Array.Resize(ref samples, (int)(frames * info.channels));
				return samples;
			}
			finally
			{
				handle.Free();
			}
		}

		/// <summary>
		/// Writes interleaved 16-bit samples as a file image of the given libsndfile format, with a
		/// VBR quality (0..1) when quality is not negative; null if libsndfile refuses it.
		/// </summary>
		static byte[] WriteFrames(short[] samples, int sampleRate, int channels, int format, double quality)
		{
			var info = new SF_INFO { samplerate = sampleRate, channels = channels, format = format };
			if (samples == null || sf_format_check(ref info) == 0)
				return null;
			var stream = new MemoryStream();
			GCHandle handle;
			IntPtr sndfile = Open(stream, SFM_WRITE, ref info, out handle);
			try
			{
				if (sndfile == IntPtr.Zero)
					return null;
				if (quality >= 0)
					sf_command(sndfile, SFC_SET_VBR_ENCODING_QUALITY, ref quality, sizeof(double));
				long frames = samples.Length / channels;
				bool written = sf_writef_short(sndfile, samples, frames) == frames;
				return (sf_close(sndfile) == 0 && written) ? stream.ToArray() : null;
			}
			finally
			{
				handle.Free();
			}
		}

		/// <summary>
		/// Copies data into output; the length copied, or 0 when it does not fit.
		/// </summary>
		static int CopyOut(byte[] data, byte[] output, int capacity)
		{
			if (data == null || data.Length > capacity || data.Length > output.Length)
				return 0;
			Buffer.BlockCopy(data, 0, output, 0, data.Length);
			return data.Length;
		}

		/// <summary>
		/// Decodes an Ogg (or any file libsndfile reads) to a 16-bit PCM WAV file.
		/// </summary>
		static unsafe bool Decode(char* inputFilename, char* outputFilename)
		{
			try
			{
				SF_INFO info;
				var samples = ReadFrames(File.ReadAllBytes(new string(inputFilename)), out info);
				var wav = WriteFrames(samples, info.samplerate, info.channels, SF_FORMAT_WAV | SF_FORMAT_PCM_16, -1);
				if (wav == null)
					return false;
				File.WriteAllBytes(new string(outputFilename), wav);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Encodes a WAV image to Ogg Vorbis at a VBR quality (0..1). outLen gives the room in
		/// oggOut and returns the bytes written. The last parameter is not used: its one caller
		/// passes -1, "not set".
		/// </summary>
		public static bool OGGEncode(byte[] wavData, byte[] oggOut, ref int outLen, float quality, double unset)
		{
			SF_INFO info;
			var samples = ReadFrames(wavData, out info);
			int written = CopyOut(WriteFrames(samples, info.samplerate, info.channels, SF_FORMAT_OGG | SF_FORMAT_VORBIS, quality), oggOut, outLen);
			if (written == 0)
				return false;
			outLen = written;
			return true;
		}

		/// <summary>
		/// libsndfile's format whose name (subtypes) or extension (majors) matches; 0 if none.
		/// Subtype names may leave out a leading word ("16 bit PCM" is "Signed 16 bit PCM").
		/// </summary>
		static int FindFormat(int countCommand, string name, bool byExtension)
		{
			int count = 0;
			sf_command(IntPtr.Zero, countCommand, ref count, sizeof(int));
			for (int i = 0; i < count; i++)
			{
				var format = new SF_FORMAT_INFO { format = i };
				sf_command(IntPtr.Zero, countCommand + 1, ref format, Marshal.SizeOf(format));
				string text = Marshal.PtrToStringAnsi(byExtension ? format.extension : format.name);
				if (byExtension ? text == name : (text == name || text.EndsWith(" " + name)))
					return format.format;
			}
			return 0;
		}

		/// <summary>
		/// Converts an audio file image to the major format named by its extension ("wav", "flac")
		/// and the subtype named as libsndfile names it ("IMA ADPCM", "U-Law", "16 bit PCM").
		/// Returns the bytes written to output, 0 on failure.
		/// </summary>
		public static int SndLibConvert(byte[] input, byte[] output, string subtype, string formatExt)
		{
			SF_INFO info;
			var samples = ReadFrames(input, out info);
			int format = FindFormat(SFC_GET_FORMAT_MAJOR_COUNT, formatExt, true) | FindFormat(SFC_GET_FORMAT_SUBTYPE_COUNT, subtype, false);
			return CopyOut(WriteFrames(samples, info.samplerate, info.channels, format, -1), output, output.Length);
		}

		/// <summary>
		/// Resamples a 16-bit PCM WAV image to targetRate and writes it as a WAV image. Returns the
		/// bytes written, 0 on failure.
		/// </summary>
		public static unsafe int ConvertSampleRate(byte[] wavIn, byte[] wavOut, float targetRate)
		{
			SF_INFO info;
			var samples = ReadFrames(wavIn, out info);
			if (samples == null || info.channels == 0)
				return 0;
			double ratio = targetRate / info.samplerate;
			var input = new float[samples.Length];
			var output = new float[((long)(info.frames * ratio) + 1) * info.channels];
			src_short_to_float_array(samples, input, input.Length);
			fixed (float* pIn = input, pOut = output)
			{
				var data = new SRC_DATA
				{
					data_in = pIn, data_out = pOut, src_ratio = ratio, end_of_input = 1,
					input_frames = (IntPtr)(input.Length / info.channels),
					output_frames = (IntPtr)(output.Length / info.channels),
				};
				// 1 is SRC_SINC_MEDIUM_QUALITY.
				if (src_simple(ref data, 1, info.channels) != 0)
					return 0;
				var resampled = new short[(long)data.output_frames_gen * info.channels];
				src_float_to_short_array(output, resampled, resampled.Length);
				return CopyOut(WriteFrames(resampled, (int)targetRate, info.channels, SF_FORMAT_WAV | SF_FORMAT_PCM_16, -1), wavOut, wavOut.Length);
			}
		}

		/// <summary>
		/// Encodes interleaved 16-bit PCM as Opus, 20 ms a packet. The stream is the sample frame
		/// count and the encoder's lookahead (two ints), then each packet after its 16-bit length.
		/// Returns the bytes written to output, 0 on failure.
		/// </summary>
		public static int OpusEncoder(byte[] pcm, ref int inLen, byte[] output, int channels, int sampleRate, int bitRate, string application)
		{
			try
			{
				var encoder = new Concentus.Structs.OpusEncoder(sampleRate, channels,
					application == "voip" ? OpusApplication.OPUS_APPLICATION_VOIP : OpusApplication.OPUS_APPLICATION_AUDIO);
				encoder.Bitrate = bitRate;
				int frameSize = sampleRate / 50, frames = inLen / 2 / channels, lookahead = encoder.Lookahead;
				var samples = new short[(frames + lookahead + frameSize) * channels];
				Buffer.BlockCopy(pcm, 0, samples, 0, frames * channels * 2);
				var packet = new byte[1275];
				var stream = new MemoryStream();
				var writer = new BinaryWriter(stream);
				writer.Write(frames);
				writer.Write(lookahead);
				// The encoder delays the sound by its lookahead, so that many frames more go in.
				for (int pos = 0; pos < frames + lookahead; pos += frameSize)
				{
					int length = encoder.Encode(samples, pos * channels, frameSize, packet, 0, packet.Length);
					writer.Write((ushort)length);
					writer.Write(packet, 0, length);
				}
				return CopyOut(stream.ToArray(), output, output.Length);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Decodes what OpusEncoder wrote back to interleaved 16-bit PCM in pcmOut. Returns the
		/// bytes written (as many as fit), 0 on failure.
		/// </summary>
		public static int OpusDecoder(byte[] input, byte[] pcmOut, int channels, int sampleRate)
		{
			try
			{
				var decoder = new Concentus.Structs.OpusDecoder(sampleRate, channels);
				var reader = new BinaryReader(new MemoryStream(input));
				int frames = reader.ReadInt32(), lookahead = reader.ReadInt32();
				var samples = new short[(frames + lookahead + sampleRate / 50) * channels];
				int decoded = 0;
				while (reader.BaseStream.Position < input.Length)
				{
					var packet = reader.ReadBytes(reader.ReadUInt16());
					decoded += decoder.Decode(packet, 0, packet.Length, samples, decoded * channels, (samples.Length / channels) - decoded, false);
				}
				int length = Math.Min(Math.Min(frames, decoded - lookahead) * channels * 2, pcmOut.Length);
				Buffer.BlockCopy(samples, lookahead * channels * 2, pcmOut, 0, Math.Max(length, 0));
				return Math.Max(length, 0);
			}
			catch (Exception)
			{
				return 0;
			}
		}
	}
}
