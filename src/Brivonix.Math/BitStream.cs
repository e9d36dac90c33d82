/*
 * A growable bit queue packed MSB-first into 32-bit words. PushBack and Add write at a tail cursor
 * (lastByte_, lastBit_), and PopFront and GetInt read from a head cursor (firstByte_, firstBit_).
 * Both cursors count bits from 31 down to 0 inside a word, and the Byte-named fields index words.
 * The encoder writes with PushBack and turns the words into big-endian bytes. The decoder loads
 * bytes, peeks 32 bits with StreamHeadAsUInt32, flips a bit with Not and pops; ShiftedOut counts
 * the bits popped so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brivonix.Math
{
    public class BitStream
    {
        uint[] bits_;
        Int32 lastByte_;
        Int32 firstByte_;
        Int32 lastBit_ = 31;
        Int32 firstBit_ = 31;

        Int32 shiftedOut_;
        public Int32 ShiftedOut { get { return shiftedOut_; } }
        /// <summary>
        /// The argument is a starting word count. It must be at least 1, because the first PushBack
        /// writes to word 0 before any growth.
        /// </summary>
        public BitStream(int initialSize)
        {
            bits_ = new uint[initialSize];
        }

        public BitStream(byte[] initialData)
        {
            var fullBlocks = initialData.Length / 4;
            var numIntsToInit = fullBlocks;
            // Rounds up so a trailing group of 1 to 3 bytes gets its own word. lastBit_ then
            // points just past those bytes. Example: 5 bytes gives 2 words, and lastBit_ is 23.
            // One spare word is kept for the next bit written.
            if (fullBlocks * 4 != initialData.Length) fullBlocks++;
            bits_ = new UInt32[fullBlocks + 1];
            lastByte_ = fullBlocks - 1;
            var remainingBytes = initialData.Length % 4;
            lastBit_ = 31 - remainingBytes * 8;
            if (remainingBytes == 0) ++lastByte_;

            for (int i = 0; i < numIntsToInit; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    var byteId = i * 4 + j;
                    // This could create unkown behavior if any version of c# uses signed bitshifts with byte types
                    bits_[i] |= (UInt32)(initialData[byteId]) << (3 - j) * 8;
                }
            }

            for (int i = 0; i < remainingBytes; ++i)
            {
                var largestId = fullBlocks - 1;
                var byteId = largestId * 4 + i;
                bits_[largestId] |= (UInt32)(initialData[byteId]) << (3 - i) * 8;
            }
        }

        public void PushBack(bool bit)
        {
            // Only ORs in a 1, so it relies on the tail word's unwritten bits still being zero,
            // which holds for new, grown and loaded words.
            uint mask = (uint)(1 << lastBit_);

            if (bit)
            {
                bits_[lastByte_] |= mask;
            }

            IncrementLastBit();
        }

        public void Add(Int32 value, Int32 numBits)
        {
            for (int bit = 0; bit < numBits; ++bit)
            {
                // Writes the least significant bit first, and GetInt reads in the same order.
                // Example: value 6 with 3 bits writes 0, 1, 1.
                bool isSet = ((value >> bit) & 1) == 1;
                PushBack(isSet);
            }
        }

        public Int32 GetInt(Int32 numBits, bool signExtend)
        {
            Int32 value = 0;

            Int32 bit = 0;
            for (int i = 0; i < numBits; ++i)
            {
                bit = (Int32)PopFront();
                value |= bit << i;
            }

            if (signExtend && numBits < 32)
            {
                // Copies the last bit read into bits numBits..31 through an arithmetic shift.
                // Example: numBits 4 with a top bit of 1 gives 0x80000000 >> 27 = 0xFFFFFFF0.
                var sext = (bit << 31) >> (31 - numBits);
                value |= sext;
            }

            return value;
        }

        void IncrementFirstBit()
        {
            firstBit_--;

            if (firstBit_ < 0)
            {
                firstBit_ = 31;
                firstByte_++;
            }

            shiftedOut_ += 1;
        }

        void IncrementLastBit()
        {
            lastBit_--;

            if (lastBit_ < 0)
            {
                lastBit_ = 31;
                lastByte_++;
            }

            // Doubles the array once the tail reaches its end, so a word always exists for the
            // next bit.
            if (lastByte_ >= bits_.Length)
            {
                var newBits = new UInt32[bits_.Length * 2];
                Array.Copy(bits_, newBits, bits_.Length);
                bits_ = newBits;
                
            }
        }

        public UInt32 StreamHeadAsUInt32
        {
            get
            {
                // Puts the head bit at bit 31 and fills the rest from the next word. Example:
                // firstBit_ 20 takes 21 bits from this word shifted left by 11 and 11 bits from
                // the next word shifted right by 21. At the end of the array the missing bits read
                // as 0.
                UInt32 front = bits_[firstByte_] << (31 - firstBit_);


                if (firstByte_ + 1 < bits_.Length && firstBit_ != 31)
                {
                    UInt32 back = bits_[firstByte_ + 1];

                    back >>= (firstBit_ + 1);

                    return front | back;
                }
                else
                {
                    return front;
                }
            }
        }

        public UInt32 Front { get { return (bits_[firstByte_] >> firstBit_) & (UInt32)1; } }

        public UInt32 PopFront()
        {
            var front = Front;

            IncrementFirstBit();

            return front;
        }

        public void Not(int index)
        {
            // Counts index bits past the head, stepping into later words. Example: firstBit_ 0 and
            // index 1 give bit 31 of the next word.
            Int32 front = firstBit_ - index;
            Int32 firstByteOffset = 0;
            while (front < 0)
            {
                front += 32;
                firstByteOffset += 1;
            }

            // Just set immediately is a hack, may not always wokr.
            var mask = (UInt32)(1 << front % 32);
            if ((mask & bits_[firstByteOffset + firstByte_]) > 0)
            {
                bits_[firstByteOffset + firstByte_] &= ~mask;
            }
            else
            {
                bits_[firstByteOffset + firstByte_] |= mask;
            }
        }

        public byte[] GetStreamAsBytes()
        {
            List<byte> streamAsBytes = new List<byte>((lastByte_ + 1) * 4);

            // Each full word before the tail word goes out as four big-endian bytes. The tail word
            // then adds only the bytes its written bits reach. Example: lastBit_ 20 means 11 bits,
            // and (11 + 7) / 8 = 2 bytes.
            for (int i = 0; i < this.lastByte_; ++i)
            {
                UInt32 currentStuff = bits_[i];
                for (int k = 0; k < 4; ++k)
                {
                    streamAsBytes.Add((byte)(currentStuff >> (3 - k) * 8));
                }
            }


            if (lastBit_ != 31)
            {
                UInt32 lastBits = bits_[lastByte_];

                var remainingBits = (31 - lastBit_ + 7) / 8;

                for (int k = 0; k < remainingBits; ++k)
                {

                    streamAsBytes.Add((byte)(lastBits >> (3 - k) * 8));
                }
            }
            return streamAsBytes.ToArray();
        }

    }
}
