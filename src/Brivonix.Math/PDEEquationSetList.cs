/*
 * Serializes a list of equation sets to a stream and reads it back. The header gives the set
 * count, the first set's channel names and then each set's own header. ReadHeader rebuilds every
 * set with empty equations for those channels, so all sets are taken to share the first set's
 * channels. The body goes slot by slot and, within a slot, channel by channel, and ReadAll must
 * visit them in the same order. Each slot-channel block carries its own scale and offset, a
 * bitmask of sets that repeat the previous set's encoding, and the packed encodings of the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brivonix.Math
{
    /// <summary>
    /// A list of equation sets which share the same domains and modes, but have difference number of channels and constants 
    /// E.g. A list of surface boundaries which all have different numbers of channels in R,G,B or A.
    /// </summary>
    public class PDEEquationSetList<T> : ICollection<T> where T : PDEEquationSet, new()
    {
        private List<T> data_;
        private static System.Text.Encoding stringEncoder = new UTF8Encoding();

        public PDEEquationSetList()
        {
            data_ = new List<T>();
        }

        public T this[int idx]
        {
            get { return data_[idx]; }
        }


        /// <summary>
        /// At least one set is needed, because the channel list comes from data_[0]. Names are
        /// written as a 4-byte length and then UTF-8 bytes, in the order the first set's dictionary
        /// yields them.
        /// </summary>
        public void WriteHeader(Stream dataOut)
        {
            // Write the number of equation sets in the list
            byte[] bytes = BitConverter.GetBytes(Count);
            dataOut.Write(bytes, 0, bytes.Length);

            // Write the number of channels in each equation set
            bytes = BitConverter.GetBytes(data_[0].ChannelCount);
            dataOut.Write(bytes, 0, bytes.Length);

            // Write out all the channel names in the set
            foreach (string channel in data_[0].Channels)
            {
                byte[] channelBytes = stringEncoder.GetBytes(channel);
                bytes = BitConverter.GetBytes(channelBytes.Length);
                dataOut.Write(bytes, 0, bytes.Length);
                dataOut.Write(channelBytes, 0, channelBytes.Length);
            }

            // Write out each specific headers if any
            foreach (var equationSet in data_)
            {
                equationSet.WriteHeader(dataOut);
            }
        }

        /// <summary>
        /// modeCount is not in the stream and must match the writer's. New sets are appended to any
        /// already in the list, each with a fresh PDEEquation per channel, before the per-set
        /// headers are read in list order.
        /// </summary>
        public void ReadHeader(BinaryReader reader, int modeCount)
        {
            int pdeCount = reader.ReadInt32();
            int channelCount = reader.ReadInt32();
            string[] channels = new string[channelCount];
            for (int i = 0; i < channelCount; i++)
            {
                int channelNameLength = reader.ReadInt32();
                byte[] channelBytes = new byte[channelNameLength];
                reader.BaseStream.Read(channelBytes, 0, channelNameLength);
                channels[i] = stringEncoder.GetString(channelBytes, 0, channelBytes.Length);
            }
            for (int i = 0; i < pdeCount; i++)
            {
                T nextPde = new T();
                data_.Add(nextPde);
                for (int j = 0; j < channelCount; j++)
                {
                    nextPde.AddEquation(channels[j], new PDEEquation(modeCount));
                }
            }
            foreach (var equationSet in data_)
            {
                equationSet.ReadHeader(reader.BaseStream);
            }
        }


        /// <summary>
        /// Writes slot 0 for every channel, then slot 1, and so on. The slot count 2·ModeCount-1 is
        /// taken from the first set.
        /// </summary>
        public void WriteAll(Stream dataOut, int bitDepthDefault, IDictionary<string, int> bitDepthOverride)
        {
            // since this will read in value x,0 in each equation set
            // we write out all 0 coefficients, then all 1, etc
            int numCoefficients = data_[0].ModeCount * 2 - 1;
            for (int i = 0; i < numCoefficients; i++)
            {
                WriteMode(dataOut, i, bitDepthDefault, bitDepthOverride);
            }
        }

        public void WriteMode(Stream dataOut, int idx, int bitDepthDefault, IDictionary<string, int> bitDepthOverride)
        {
            foreach (string channel in data_[0].Channels)
            {
                WriteMode(dataOut, channel, idx, bitDepthDefault, bitDepthOverride);
            }
        }

        /// <summary>
        /// Writes one channel's slots back to back. That order matches calling the channel overload
        /// of ReadMode once per slot, not ReadAll.
        /// </summary>
        public void WriteChannel(Stream dataOut, string channel, int bitDepthDefault, IDictionary<string, int> bitDepthOverride)
        {
            int numCoefficients = data_[0].ModeCount * 2 - 1;
            for (int i = 0; i < numCoefficients; i++)
            {
                WriteMode(dataOut, channel, i, bitDepthDefault, bitDepthOverride);
            }
        }

        /// <summary>
        /// Write a mode as a byte-encoded array
        /// </summary>
        public void WriteMode(Stream dataOut, string channel, int idx, int bitDepthDefault, IDictionary<string, int> bitDepthOverride)
        {
            // A per-channel override replaces the default bit depth.
            int bitDepth = bitDepthDefault;
            int over;
            if (bitDepthOverride != null && bitDepthOverride.TryGetValue(channel, out over))
            {
                bitDepth = over;
            }
            Vector4f scaleFactor, offset;

            // Scale and offset are computed from every set's vector for this slot and channel, so
            // one pair covers the whole block.
            CalcOffsetAndScale(idx, channel, out offset, out scaleFactor);

            byte[] bytes;
            // Block layout: four scale floats, four offset floats, the repeat mask, then the
            // packed encodings.
            for (int i = 0; i < 4; i++)
            {
                bytes = BitConverter.GetBytes(scaleFactor[i]);
                dataOut.Write(bytes, 0, bytes.Length);
            }

            for (int i = 0; i < 4; i++)
            {
                bytes = BitConverter.GetBytes(offset[i]);
                dataOut.Write(bytes, 0, bytes.Length);
            }

            // Rounds the bit depth so that four components fill whole bytes. For example, 12 bits
            // gives 6 bytes and stays 12, while 9 bits gives (36+7)/8 = 5 bytes and becomes 10.
            int bytesPerCoefficient = (int)((bitDepth * 4 + 7) / 8.0);
            bitDepth = bytesPerCoefficient * 2;
            // One bit per set: set i is bit i%8 of byte i/8.
            byte[] blankCoeffMask = new byte[(int)(System.Math.Ceiling((float)data_.Count / (float)8.0))];
            Vector4f blank = new Vector4f(0f);
            byte[] blankCoeffArray = blank.ToBytes(bitDepth, scaleFactor, offset);

            // Sized for the case with no repeats; only the first currentOffset bytes are written.
            byte[] nonZeroEncoding = new byte[(int)(System.Math.Ceiling((float)(data_.Count * bytesPerCoefficient)))];
            int currentOffset = 0;
            for (int i = 0; i < data_.Count; i++)
            {
                Vector4f coeff = data_[i].GetEquation(channel).CoeffVec(idx);
                if (coeff != null)
                {
                    bytes = coeff.ToBytes(bitDepth, scaleFactor, offset);
                }
                else
                {
                    bytes = blankCoeffArray;
                }
                // Compares against the last bytes.Length bytes written. Repeats are never written,
                // so those bytes hold the previous set's encoding. The first set is always
                // written.
                bool equalToPrevious = false;
                if (currentOffset != 0)
                {
                    equalToPrevious = true;
                    for (int k = 0; k < bytes.Length; k++)
                    {
                        if (bytes[k] != nonZeroEncoding[currentOffset + (k - bytes.Length)])
                        {
                            equalToPrevious = false;
                        }
                    }
                }
                // Example: encodings A, A, B, B write A and B once and set bits 1 and 3, giving
                // mask byte 0x0A.
                if (!equalToPrevious)
                {
                    for (int j = 0; j < bytes.Length; j++)
                    {
                        nonZeroEncoding[currentOffset] = bytes[j];
                        currentOffset++;
                    }
                }
                else
                {
                    int arrayIndex = i / 8;
                    int bitIndex = i % 8;
                    byte v = (byte)(1 << bitIndex);
                    blankCoeffMask[arrayIndex] = (byte)(blankCoeffMask[arrayIndex] | v);
                }
            }
            dataOut.Write(blankCoeffMask, 0, blankCoeffMask.Length);
            dataOut.Write(nonZeroEncoding, 0, currentOffset);
        }

        /// <summary>
        /// Needs the same bit depths and mode count the writer used, and reads slots in WriteAll's
        /// order.
        /// </summary>
        public void ReadAll(Stream dataIn, int bitDepthDefault, IDictionary<string, int> bitDepthOverride)
        {
            // The coefficients are ordered by 0,1,2,3 so we have to jump back and forth into the arrays of values that we read and decode.
            int numCoefficients = data_[0].ModeCount * 2 - 1;
            for (int i = 0; i < numCoefficients; i++)
            {
                ReadMode(dataIn, i, bitDepthDefault, bitDepthOverride);
            }
        }

        public void ReadMode(Stream dataIn, int idx, int bitDepthDefault, IDictionary<string, int> bitDepthOverride)
        {
            foreach (string channel in data_[0].Channels)
            {
                ReadMode(dataIn, channel, idx, bitDepthDefault, bitDepthOverride);
            }
        }

        public void ReadMode(Stream dataIn, string channel, int idx, int bitDepthDefault, IDictionary<string, int> bitDepthOverride)
        {
            int bitDepth = bitDepthDefault;
            int over;
            if (bitDepthOverride != null && bitDepthOverride.TryGetValue(channel, out over))
            {
                bitDepth = over;
            }
            // Uses the same rounding as WriteMode, so reader and writer agree on the bytes per
            // coefficient and on the bit depth passed to the codec.
            int bytesPerCoefficient = (int)((bitDepth * 4 + 7) / 8.0);
            bitDepth = bytesPerCoefficient * 2;
            byte[] bytes;

            Vector4f scaleFactor;
            Vector4f offset;

            scaleFactor = new Vector4f();
            offset = new Vector4f();
            // This 16-byte buffer is reused for each encoding, which limits bytesPerCoefficient to
            // 16, that is, bit depths up to 32.
            bytes = new byte[16];
            dataIn.Read(bytes, 0, 16);
            for (int i = 0; i < 4; i++)
            {
                scaleFactor[i] = BitConverter.ToSingle(bytes, i * 4);
            }
            dataIn.Read(bytes, 0, 16);
            for (int i = 0; i < 4; i++)
            {
                offset[i] = BitConverter.ToSingle(bytes, i * 4);
            }

            byte[] blankCoeffMask = new byte[(int)(System.Math.Ceiling((float)data_.Count / (float)8.0))];
            // Holds the last decoded vector. A mask bit on set 0 would find it null, and WriteMode
            // never sets that bit.
            Vector4f previousCoeff = null;
            dataIn.Read(blankCoeffMask, 0, blankCoeffMask.Length);
            for (int i = 0; i < data_.Count; i++)
            {
                T eq = this[i];

                int arrayIndex = i / 8;
                int bitIndex = i % 8;
                byte mask = (byte)(1 << bitIndex);
                byte compare = (byte)((blankCoeffMask[arrayIndex]) & mask);
                var output = eq.GetEquation(channel);
                // A set bit means this set repeats the previous encoding. The same Vector4f
                // instance is stored, so several equations can share one vector.
                if (compare == mask)
                {
                    // Duplicate coefficient from left
                    if (!previousCoeff.IsZero())
                    {
                        output.SetCoeffVec(idx, previousCoeff);
                    }
                }
                else
                {
                    dataIn.Read(bytes, 0, bytesPerCoefficient);
                    Vector4f Coeff = Vector4f.FromBytes(bytes, bitDepth, scaleFactor, offset);
                    // A zero vector leaves the slot null, matching the null-as-zero convention,
                    // but it still becomes previousCoeff for later repeats.
                    if (!Coeff.IsZero())
                    {
                        output.SetCoeffVec(idx, Coeff);
                    }
                    previousCoeff = Coeff;
                }

            }
        }


        /// <summary>
        /// Sets that lack the channel or have a null slot are left out of the scale and offset
        /// calculation.
        /// </summary>
        private void CalcOffsetAndScale(int idx, string channel, out Vector4f offset, out Vector4f scale)
        {
            Vector4f.CalculateOffsetAndScale(from p in this where p.Channels.Contains(channel) && p.GetEquation(channel).CoeffVec(idx) != null select p.GetEquation(channel).CoeffVec(idx), out offset, out scale);
        }

        #region ICollection<PDEEquationSet> Members

        public void Add(T item)
        {
            data_.Add(item);
        }

        public void Clear()
        {
            data_.Clear();
        }

        public bool Contains(T item)
        {
            return data_.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            data_.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Written as the first header value and used to size the repeat mask.
        /// </summary>
        public int Count
        {
            get { return data_.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(T item)
        {
            return data_.Remove(item);
        }

        #endregion

        #region IEnumerable<PDEEquationSet> Members

        /// <summary>
        /// Enumerates sets in list order; the query in CalcOffsetAndScale runs through this.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return data_.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return data_.GetEnumerator();
        }

        #endregion



    }
}
