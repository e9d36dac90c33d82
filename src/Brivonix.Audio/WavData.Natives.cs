using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The Win32 WAVEFORMATEX; cbSize extra bytes follow it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct tWAVEFORMATEX
{
	public ushort wFormatTag;
	public ushort nChannels;
	public uint nSamplesPerSec;
	public uint nAvgBytesPerSec;
	public ushort nBlockAlign;
	public ushort wBitsPerSample;
	public ushort cbSize;
}

namespace Brivonix.Audio
{
	/// <summary>
	/// The native half of WavData: the 64-byte WAVData block holds the duration (a float at
	/// offset 0, read by Duration), the file size and a handle to the fmt payload and the chunk
	/// list; the chunks other than "fmt " are kept in offset order once validated.
	/// </summary>
	public partial class WavData
	{
		[StructLayout(LayoutKind.Sequential)]
		struct Block
		{
			public float duration;
			public long fileSize;
			public IntPtr state;
		}

		class State
		{
			public byte[] fmt;
			public List<ChunkInfo> chunks = new List<ChunkInfo>();
		}

		unsafe Block* Native { get { return (Block*)info_; } }
		unsafe State Contents { get { return StateOf(info_); } }

		public int AudioType { get { return BitConverter.ToUInt16(Contents.fmt, 0); } }
		public int Channels { get { return BitConverter.ToUInt16(Contents.fmt, 2); } }
		public int SampleRate { get { return BitConverter.ToInt32(Contents.fmt, 4); } }
		public int BitsPerSample { get { return BitConverter.ToUInt16(Contents.fmt, 14); } }
		public unsafe long FileSize { get { return Native->fileSize; } }

		static unsafe WAVData* Create_Format(int nChannels, int samplesPerSec, int bitsPerSample, int format)
		{
			int blockAlign = nChannels * bitsPerSample / 8;
			var fmt = new tWAVEFORMATEX
			{
				wFormatTag = (ushort)format, nChannels = (ushort)nChannels, nSamplesPerSec = (uint)samplesPerSec,
				nAvgBytesPerSec = (uint)(samplesPerSec * blockAlign), nBlockAlign = (ushort)blockAlign, wBitsPerSample = (ushort)bitsPerSample,
			};
			var bytes = new byte[16];
			Marshal.Copy((IntPtr)(&fmt), bytes, 0, 16);
			return Create_Format(bytes);
		}

		static unsafe WAVData* Create_Format(tWAVEFORMATEX* fmt)
		{
			var bytes = new byte[18 + fmt->cbSize];
			Marshal.Copy((IntPtr)fmt, bytes, 0, bytes.Length);
			return Create_Format(bytes);
		}

		static unsafe WAVData* Create_Format(byte[] fmt)
		{
			var block = (Block*)Marshal.AllocHGlobal(sizeof(WAVData));
			*block = new Block { state = GCHandle.ToIntPtr(GCHandle.Alloc(new State { fmt = fmt })) };
			return (WAVData*)block;
		}

		static unsafe void Destroy_Format(WAVData* info)
		{
			GCHandle.FromIntPtr(((Block*)info)->state).Free();
			Marshal.FreeHGlobal((IntPtr)info);
		}

		static unsafe State StateOf(WAVData* info)
		{
			return (State)GCHandle.FromIntPtr(((Block*)info)->state).Target;
		}

		static unsafe void Add_Chunk(WAVData* info, sbyte* name, int size, long fileOffset)
		{
			StateOf(info).chunks.Add(new ChunkInfo { name = new string(name), size = size, offset = fileOffset });
		}

		static unsafe void Remove_Chunk(WAVData* info, sbyte* name, int size, long fileOffset)
		{
			string id = new string(name);
			StateOf(info).chunks.RemoveAll(c => c.name == id && c.size == size && c.offset == fileOffset);
		}

		/// <summary>
		/// Lays the chunks out in offset order after the RIFF header and the fmt chunk, each with
		/// its 8-byte header and a pad byte after an odd size, and works out the file size and the
		/// duration of the data chunk.
		/// </summary>
		static unsafe void Validate_WAV(WAVData* info)
		{
			var block = (Block*)info;
			var state = StateOf(info);
			state.chunks = state.chunks.OrderBy(c => c.offset).ToList();
			long pos = 20 + state.fmt.Length + (state.fmt.Length & 1);
			foreach (var chunk in state.chunks)
			{
				chunk.offset = pos;
				pos += 8 + chunk.size + (chunk.size & 1);
			}
			block->fileSize = pos;
			block->duration = DataDuration(state);
		}

		static float DataDuration(State state)
		{
			var data = state.chunks.FirstOrDefault(c => c.name == "data");
			int bytesPerSecond = BitConverter.ToInt32(state.fmt, 8);
			return (data == null || bytesPerSecond == 0) ? 0 : (float)data.size / bytesPerSecond;
		}

		/// <summary>
		/// Parses a RIFF WAVE image; null if it is not one or has no fmt chunk. Chunk offsets are
		/// those of their headers in the image.
		/// </summary>
		public static unsafe WavData Create(byte[] fileData)
		{
			if (fileData.Length < 12 || Encoding.ASCII.GetString(fileData, 0, 4) != "RIFF" || Encoding.ASCII.GetString(fileData, 8, 4) != "WAVE")
				return null;
			byte[] fmt = null;
			var chunks = new List<ChunkInfo>();
			for (long pos = 12; pos + 8 <= fileData.Length; )
			{
				var chunk = new ChunkInfo { name = Encoding.ASCII.GetString(fileData, (int)pos, 4), offset = pos };
				chunk.size = (int)Math.Min(BitConverter.ToUInt32(fileData, (int)pos + 4), fileData.Length - pos - 8);
				if (chunk.name == "fmt ")
					fmt = new ArraySegment<byte>(fileData, (int)pos + 8, chunk.size).ToArray();
				else
					chunks.Add(chunk);
				pos += 8 + chunk.size + (chunk.size & 1);
			}
			if (fmt == null || fmt.Length < 16)
				return null;

			var wav = new WavData();
			wav.info_ = Create_Format(fmt);
			var state = wav.Contents;
			state.chunks = chunks;
			wav.Native->fileSize = fileData.Length;
			wav.Native->duration = DataDuration(state);
			return wav;
		}

		public ChunkInfo[] ListChunks()
		{
			return Contents.chunks.Select(c => new ChunkInfo { name = c.name, offset = c.offset, size = c.size }).ToArray();
		}

		public byte[] ExtractChunk(byte[] fileData, ChunkInfo chunk)
		{
			var data = new byte[chunk.size];
			Buffer.BlockCopy(fileData, (int)chunk.offset + 8, data, 0, chunk.size);
			return data;
		}

		/// <summary>
		/// Writes the RIFF header, the fmt chunk and every chunk's header as laid out by Validate.
		/// </summary>
		public void Write(byte[] output)
		{
			var state = Contents;
			WriteHeader(output, 0, "RIFF", (int)FileSize - 8);
			Encoding.ASCII.GetBytes("WAVE", 0, 4, output, 8);
			WriteHeader(output, 12, "fmt ", state.fmt.Length);
			Buffer.BlockCopy(state.fmt, 0, output, 20, state.fmt.Length);
			foreach (var chunk in state.chunks)
				WriteHeader(output, chunk.offset, chunk.name, chunk.size);
		}

		static void WriteHeader(byte[] output, long offset, string name, int size)
		{
			Encoding.ASCII.GetBytes(name, 0, 4, output, (int)offset);
			Buffer.BlockCopy(BitConverter.GetBytes(size), 0, output, (int)offset + 4, 4);
		}

		/// <summary>
		/// Writes the payload of chunk index (in ListChunks order) where Validate laid it out.
		/// </summary>
		public void WriteChunk(int index, byte[] chunkData, byte[] output)
		{
			var chunk = Contents.chunks[index];
			Buffer.BlockCopy(chunkData, 0, output, (int)chunk.offset + 8, chunk.size);
		}
	}
}
