/*
 * Holds one audio clip in the OPUS container: stream parameters, a table of the source's RIFF
 * chunks keyed by ChunkInfo, the source WAV format tag and the encoded payload. Create converts
 * source bytes to 16-bit PCM, may resample, encodes the data chunk with Entry.OpusEncoder and
 * keeps every other chunk's bytes. Save writes BuildHeader's bytes and then the payload. Load
 * reads versions 1 to 4 back. RawData decodes the payload on first use with Entry.OpusDecoder and
 * caches it in rawData_.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using Brivonix.Audio;

using Brivonix.Utils;

namespace Brivonix.Codecs
{
	class OpusObject
	{
		byte[] data_;
		byte[] rawData_;

		/// <summary>
		/// Objects made by Create report the latest version. Load overwrites this with the stored
		/// value, while BuildHeader always writes LatestDataVersion.
		/// </summary>
		private int dataVersion_ = LatestDataVersion;

		private static readonly int LatestDataVersion = 4;

		public int Version
		{
			get	{ return dataVersion_; }
		}

		public int SampleRate { get; private set; }
        public int Channels { get; private set; }

		public int Bitrate { get; private set; } //bitrate_in_kbps
		public float Duration { get; private set; }

		public int BitsPerSample { get; private set; }

		public string CompressionType { get; private set; }
		
		
		/// <summary>
		/// WAV format tag of the source. It defaults to 1, and that default remains for containers
		/// older than version 4, which do not store the tag.
		/// </summary>
		public int SourceAudioFormat { get; private set; }
		/// <summary>
		/// Create stores the data entry as null because the payload carries those samples; Load
		/// replaces it with decoded PCM.
		/// </summary>
		public Dictionary<ChunkInfo, byte[]> Extras { get; private set; }




		public byte[] RawData
		{
			get
			{
				if (rawData_ == null)
				{
					rawData_ = Decode();
				}
				return rawData_;
			}
		}

		public OpusObject()
		{
			data_ = null;
			rawData_ = null;
			Extras = new Dictionary<ChunkInfo, byte[]>();
			SourceAudioFormat = 1;

		}

		/// <summary>
		/// Rounds a rate up to the next supported rate, capped at 48000: 22050 gives 24000, 44100
		/// and 96000 give 48000, and zero or a negative rate gives 0.
		/// </summary>
		static int ClampSampleRate(int samples)
		{
			int sampleRate = 0;

			if (samples > 24000)
				sampleRate = 48000;
			else if (samples <= 24000 && samples > 16000)
				sampleRate = 24000;
			else if (samples <= 16000 && samples > 12000)
				sampleRate = 16000;
			else if (samples <= 12000 && samples > 8000)
				sampleRate = 12000;
			else if (samples > 0)
				sampleRate = 8000;

			return sampleRate;
		}

		public static OpusObject Load(string filename)
		{
			byte[] data = null;

			using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
			{
				data = new byte[file.Length];
				file.Read(data, 0, data.Length);
			}

			return Load(data);
		}


		public static OpusObject Load(byte[] data)
		{
			OpusObject opusObj = null;

			using (var stream = new MemoryStream(data))
			{
				var reader = new BinaryReader(stream);

				// BinaryReader and BinaryWriter both default to UTF-8, so these four characters
				// read back exactly what BuildHeader wrote.
				if (!"OPUS".ToCharArray().SequenceEqual(reader.ReadChars(4)))
				        throw new NotSupportedException("Not valid Opus data.");
 
				opusObj = new OpusObject();

				opusObj.dataVersion_ = reader.ReadInt32();
				opusObj.Channels = reader.ReadInt16();
				opusObj.SampleRate = reader.ReadInt32();
				opusObj.Duration = reader.ReadSingle();
				opusObj.BitsPerSample = reader.ReadInt16();
				opusObj.Bitrate = reader.ReadInt32();

				var stringBuilder = new StringBuilder();
				bool nulltarminator = false;

				// The compression type is read one character at a time, up to the NUL that
				// BuildHeader appends.
				while (nulltarminator == false)
				{
					char s = reader.ReadChar();
					if (s != 0)
						stringBuilder.Append(s);
					else
						nulltarminator = true;
				}
				opusObj.CompressionType = stringBuilder.ToString();

				if (opusObj.dataVersion_ == 1)
				{
					// version 1 has no extras and no way to differenciate what is data and what is fmt chunk
					var chunk = new ChunkInfo();
					chunk.name = "data";
					chunk.offset = 0;

					opusObj.Extras.Add(chunk, null);
				}
				else if (opusObj.dataVersion_ == 2)
				{
					// Version 2 stores a count of unnamed blobs, each a length followed by bytes;
					// the blobs get the names 0, 1, 2 and so on.
					var oggheadersize = reader.ReadInt32();
					var chunk = new ChunkInfo();

					chunk.name = "data";
					chunk.offset = 0;

					opusObj.Extras.Add(chunk, null);


					if (oggheadersize != 0)
					{
						for (int count = 0; count < oggheadersize; count++)
						{
							var nameSize = reader.ReadInt32();
							var bytename = reader.ReadBytes(nameSize);

							var extraChunk = new ChunkInfo();
							extraChunk.name = count.ToString();
							extraChunk.offset = count + 1; // offset needs to be at least 1 as 0 is reserved for the front data

							opusObj.Extras.Add(extraChunk, bytename);
						}
					}
				}
				else if(opusObj.dataVersion_ >= 3)
				{
					var oggheadersize = reader.ReadInt32();

					if (oggheadersize != 0)
					{
						for (int count = 0; count < oggheadersize; count++)
						{
							var chunk = new ChunkInfo();
							

							// ReadString matches BinaryWriter.Write(string), which prefixes the
							// text with its length.
							chunk.name = reader.ReadString();
							chunk.offset = reader.ReadInt32();

							var length = reader.ReadInt32();
							byte[] audioData = new byte[0];

							// A stored length of 0 comes back as an empty array, not null, so
							// Create's null data entry reads back as empty bytes until the decoded
							// PCM replaces it below.
							if (length > 0)
							{
								audioData = reader.ReadBytes(length);
							}


							opusObj.Extras.Add(chunk, audioData);
						}
					}
				}

				if(opusObj.dataVersion_ >= 4)
				{
					opusObj.SourceAudioFormat = reader.ReadInt32();
				}

				opusObj.data_ = new byte[reader.BaseStream.Length - reader.BaseStream.Position];
				reader.Read(opusObj.data_, 0, opusObj.data_.Length);


				// set raw data - we use this for OGG data wrapping w/ RIFF stuff
				foreach (var chunk in opusObj.Extras)
				{
					if (chunk.Key.name == "data")
					{
						// overwrite previous value with decoded raw data
						opusObj.Extras[chunk.Key] = opusObj.RawData;
						break;
					}
				}
			}

			return opusObj;
		}

		public static OpusObject Create(byte[] srcFileData, int bitRate, string compressionType)
		{
			// A null result means the bytes are not WAV, and AudioInfo is then tried for other
			// audio formats.
			var srcWav = WavData.Create(srcFileData);
			if (srcWav != null && !OpusCodec.SupportedRiffTypes.ContainsKey(srcWav.AudioType))
			{
				Log.Add("FAILED : Format not supported " + srcWav.AudioType);
				return null;
			}

			AudioInfo audioInfo = null;
			if (srcWav == null)
				audioInfo = AudioInfo.Create(srcFileData);

			if (srcWav == null && audioInfo == null)
			{
				Log.Add("FAILED : Format not supported");
				return null;
			}

			var pcmData = srcFileData;
			int outLen = 0;
			var pcmWav = srcWav;

			// anything other than 16 bit PCM is converted first
			if (srcWav == null || srcWav.AudioType != 1)
			{
				int pcmSize = 0;
				if (srcWav != null)
					pcmSize = (int)((srcWav.SampleRate * 16 * srcWav.Channels * (srcWav.Duration + 1.0f)) / 8);
				else
					pcmSize = (int)((audioInfo.SampleRate * 16 * audioInfo.Channels * (audioInfo.Duration + 1.0f)) / 8);

				if (pcmSize == 0)
					return null;

				pcmData = new byte[pcmSize];
				outLen = Entry.SndLibConvert(srcFileData, pcmData, "16 bit PCM", "wav");
				if (outLen == 0)
				{
					Log.Add("FAILED : Decompressing sample to PCM");
					return null;
				}

				Array.Resize(ref pcmData, outLen);
				pcmWav = WavData.Create(pcmData);
			}

			if (pcmWav == null)
				return null;

			// With resampling off, only rates above 48000 are resampled; 44100 stays as it is and
			// is mapped to an encoder rate further down.
			if ((OpusCodec.EnableResampling && !OpusCodec.SupportedSampleRates.Contains(pcmWav.SampleRate))
				|| pcmWav.SampleRate > OpusCodec.SupportedSampleRates.Last())
			{
				var targetRate = ClampSampleRate(pcmWav.SampleRate);
				var resampled = new byte[(int)((pcmWav.SampleRate * pcmWav.BitsPerSample * pcmWav.Channels * (pcmWav.Duration + 1.0f)) / 8) * 2];

				outLen = Entry.ConvertSampleRate(pcmData, resampled, targetRate);
				if (outLen <= 0)
				{
					Log.Add("FAILED : Resampling " + pcmWav.SampleRate + " -> " + targetRate);
					return null;
				}

				Array.Resize(ref resampled, outLen);
				pcmData = resampled;
				pcmWav = WavData.Create(pcmData);
			}

			// A PCM WAV with 24-bit samples still has tag 1, so it skips the conversion above and,
			// unless resampled, is rejected here.
			if (pcmWav != null && pcmWav.BitsPerSample != 16)
			{
				Log.Add("FAILED : BitsPerSample " + pcmWav.BitsPerSample + " not supported");
				return null;
			}

			// SingleOrDefault throws if the file holds more than one data chunk.
			var dataChunk = pcmWav.ListChunks().Where(c => c.name == "data").SingleOrDefault();
			if (dataChunk == null)
				return null;

			var pcmSamples = pcmWav.ExtractChunk(pcmData, dataChunk);
			// The encoded output is taken to be no larger than the PCM samples, so their length
			// sets the buffer size.
			var encodedData = new byte[pcmSamples.Length];
			// The encoder runs at the nearest supported rate while the header keeps the WAV's
			// actual rate; Decode repeats the same mapping.
			var sampleRate = GetSupportedSampleRate(pcmWav.SampleRate);
			var inLen = pcmSamples.Length;

			outLen = Entry.OpusEncoder(pcmSamples, ref inLen, encodedData, pcmWav.Channels, sampleRate, bitRate, compressionType);
			if (outLen <= 0)
			{
				Log.Add("FAILED : Opus Encoding");
				return null;
			}

			var opusObj = new OpusObject();
			opusObj.SampleRate = pcmWav.SampleRate;
			opusObj.Channels = pcmWav.Channels;
			opusObj.Duration = pcmWav.Duration;
			opusObj.BitsPerSample = pcmWav.BitsPerSample;
			opusObj.Bitrate = bitRate;
			opusObj.CompressionType = compressionType;
			opusObj.Extras = new Dictionary<ChunkInfo, byte[]>();
			opusObj.SourceAudioFormat = (srcWav ?? pcmWav).AudioType;

			// keep the original chunks so the source file can be rebuilt
			foreach (var chunk in (srcWav ?? pcmWav).ListChunks())
			{
				// Non-data chunk bytes are cut from the buffer that belongs to the WAV object
				// listing them: the source file, or the converted PCM for non-WAV sources.
				byte[] chunkData = null;
				if (chunk.name != "data")
					chunkData = (srcWav ?? pcmWav).ExtractChunk(srcWav != null ? srcFileData : pcmData, chunk);

				opusObj.Extras.Add(chunk, chunkData);
			}

			opusObj.data_ = new byte[outLen];
			Array.Copy(encodedData, opusObj.data_, opusObj.data_.Length);

			return opusObj;
		}

		public void Save(Stream stream)
		{
			var writer = new BinaryWriter(stream);
			var header = BuildHeader();

			writer.Write(header, 0, header.Length);
			writer.Write(data_, 0, data_.Length);
		}

		/// <summary>
		/// Returns the rate itself if it is supported, otherwise the closest one. OrderBy is
		/// stable, so a tie picks the lower rate; for example, 10000 gives 8000.
		/// </summary>
		public static int GetSupportedSampleRate(int sampleRate)
		{
			int s = sampleRate;
			if (!OpusCodec.SupportedSampleRates.Contains(sampleRate))
			{
				// find the sample rate that is closest
				var distance = OpusCodec.SupportedSampleRates.OrderBy(e => Math.Abs(e - sampleRate));

				s = distance.First();
			}

			return s;
		}

		byte[] Decode()
		{
			var sampleRate = GetSupportedSampleRate(SampleRate);

			// calc decode buffer size
			var buffer = new byte[(int)((SampleRate * BitsPerSample * Channels * (Duration + 1.0f)) / 8)];

			var outLen = Entry.OpusDecoder(data_,buffer, Channels, sampleRate);

			Array.Resize(ref buffer, outLen);
			return buffer;
		}

		/// <summary>
		/// Writes the version 4 header in the field order Load reads. A null chunk value is written
		/// as length 0, and the source format tag ends the header, which Save follows with the
		/// payload.
		/// </summary>
		byte[] BuildHeader()
		{
			using (var stream = new MemoryStream())
			{
				var writer = new BinaryWriter(stream);

				writer.Write("OPUS".ToCharArray());
				writer.Write(LatestDataVersion);
				writer.Write((short)Channels);
				writer.Write(SampleRate);
				writer.Write(Duration);
				writer.Write((short)BitsPerSample);
				writer.Write(Bitrate);
				writer.Write((CompressionType + "\0").ToCharArray());

				if (Extras != null)
				{
					writer.Write(Extras.Count);

					foreach (var item in Extras)
					{
						writer.Write(item.Key.name);
						writer.Write((int)item.Key.offset);

						if (item.Value == null)
						{
							writer.Write(0);
						}
						else
						{
							writer.Write(item.Value.Length);
							writer.Write(item.Value);
						}
					}
				}
				else
				{
					writer.Write(0);
				}

				writer.Write(SourceAudioFormat);

				return stream.ToArray();
			}
		}
	}
}
