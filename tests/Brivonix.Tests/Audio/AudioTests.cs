/*
 * Builds 16-bit PCM WAV test data and checks that WavData parses it and can rebuild the same
 * header. Tone writes a mono or interleaved tone with an odd-sized LIST chunk and an empty junk
 * chunk before the data chunk. Samples goes back through WavData to pull out the data chunk as
 * shorts, and the codec tests reuse both helpers. The test then builds a header from scratch,
 * fills each chunk's payload from the parsed file, and expects the exact original bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Brivonix.Audio;
using Xunit;

namespace Brivonix.Tests.Audio
{
    public class AudioTests
    {
        // A 16-bit PCM WAV of a 440 Hz tone, with an odd-sized "LIST" and an empty "junk" chunk before "data".
        internal static byte[] Tone(int rate, int channels, double seconds)
        {
            // Frame count truncates, so 8000 Hz for 0.5 s gives 4000 frames and 8000 Hz for 0.05 s
            // gives 400.
            int frames = (int)(rate * seconds);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * channels * 2);
            w.Write((short)(channels * 2));
            w.Write((short)16);
            // This is LIST of size 5 with payload "INFO!" and one zero pad byte to reach an even
            // length, then junk of size 0, then the "data" tag whose size follows.
            w.Write(Encoding.ASCII.GetBytes("LIST\x05\0\0\0INFO!\0junk\0\0\0\0data"));
            w.Write(frames * channels * 2);
            for (int i = 0; i < frames * channels; i++)
                w.Write((short)(8000 * System.Math.Sin(2 * System.Math.PI * 440 * (i / channels) / rate)));
            w.Flush();
            var bytes = ms.ToArray();
            // The RIFF size counts everything after its own 8 bytes. For 8000 Hz mono 0.5 s the
            // header is 12+24+14+8+8 = 66 bytes plus 8000 data bytes, so 8066 - 8 = 8058.
            BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
            return bytes;
        }

        internal static short[] Samples(byte[] wav)
        {
            var data = WavData.Create(wav);
            var bytes = data.ExtractChunk(wav, data.ListChunks().Single(c => c.name == "data"));
            var samples = new short[bytes.Length / 2];
            // Each sample is two bytes, so an 8000-byte data chunk gives 4000 shorts.
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        [Fact]
        public void WavDataParsesBuildsAndLaysOutChunks()
        {
            var tone = Tone(8000, 1, 0.5);
            var wav = WavData.Create(tone);
            Assert.Equal(new[] { 1, 1, 8000, 16 }, new[] { wav.AudioType, wav.Channels, wav.SampleRate, wav.BitsPerSample });
            Assert.Equal(0.5f, wav.Duration, 3);
            var chunks = wav.ListChunks();
            Assert.Equal(new[] { "LIST", "junk", "data" }, chunks.Select(c => c.name));
            // The reported size leaves out the pad byte, so LIST is 5 and not 6.
            Assert.Equal(new[] { 5, 0, 8000 }, chunks.Select(c => c.size));
            Assert.Equal("INFO!", Encoding.ASCII.GetString(wav.ExtractChunk(tone, chunks[0])));

            // A new header: the chunks are laid out in offset order, the odd one padded.
            var built = WavData.Create(1, 8000, 16, 1);
            built.AddChunk("data", 8000, 5);
            built.AddChunk("LIST", 5, 1);
            built.AddChunk("temp", 3, 2);
            built.AddChunk("junk", 0, 3);
            built.RemoveChunk(built.ListChunks().Single(c => c.name == "temp"));
            built.Validate();
            // The rebuilt size is 12 + 24 + (8+5+1) + 8 + (8+8000) = 8066, the same as the
            // generated tone.
            Assert.Equal(tone.Length, built.FileSize);
            Assert.Equal(chunks.Select(c => c.name), built.ListChunks().Select(c => c.name));
            var output = new byte[built.FileSize];
            // Write lays down only the headers, and WriteChunk then copies payload i into its
            // place, so both are needed before the bytes match.
            built.Write(output);
            for (int i = 0; i < chunks.Length; i++)
                built.WriteChunk(i, wav.ExtractChunk(tone, chunks[i]), output);
            Assert.Equal(tone, output);
            Assert.Equal(0.5f, built.Duration, 3);
            built.Dispose();
        }
    }
}
