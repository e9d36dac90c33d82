/*
 * Two versions of the 32-bit interval state behind a binary arithmetic coder. BoundsStructure
 * scales symbol bounds by any cumulative total, and BoundsStructure16 uses a fixed total of 65536
 * with shifts. Code must be assigned before use. To encode, the caller runs Encode once per symbol
 * with its cumulative upper and lower bounds, then FinishEncoding once. To decode each symbol,
 * DecodeSymbol reads a position in [0, total) from the stream head, the caller searches for the
 * symbol covering that position, and Decode narrows the interval with that symbol's bounds, so
 * both sides keep identical bounds and consume bits in step.
 */
using System;

namespace Brivonix.Math
{
    /// <summary>
    /// The interval [LowerBound, UpperBound] starts as the full 32-bit range. underflow_ counts the
    /// straddle scalings whose bits are only known once the two MSBs next agree.
    /// </summary>
    class BoundsStructure : IBounds
    {
        const UInt32 maskMSB = 0x80000000u;
        const UInt32 maskSMSB = 0x40000000u;

        int underflow_ = 0;
        public int Underflow { get { return underflow_; } }
        public BitStream Code { get; set; }
        UInt32 UpperBound { get; set; }
        UInt32 LowerBound { get; set; }
        /// <summary>
        /// Computed in 64 bits so that the start state gives 2^32 and doesn't wrap to 0: 0xFFFFFFFF
        /// - 0 is formed as a uint, and adding 1ul widens it.
        /// </summary>
        UInt64 Range { get { return UpperBound - LowerBound + 1ul; } }
        UInt64 symbolCount_;

        public BoundsStructure(uint symbolCount)
        {
            LowerBound = 0x0u;
            UpperBound = 0xFFFFFFFFu;
            underflow_ = 0;
            symbolCount_ = symbolCount;
        }

        /// <summary>
        /// Ends the stream with lower's second bit followed by underflow_ + 1 copies of its
        /// complement, which gives the decoder a value inside the final interval.
        /// </summary>
        public void FinishEncoding()
        {
            Code.PushBack((LowerBound & maskSMSB) != 0);
            underflow_ += 1;

            while (underflow_ > 0)
            {
                Code.PushBack((LowerBound & maskSMSB) == 0);
                underflow_ -= 1;
            }
        }
        public void Encode(UInt32 upperBound, UInt32 lowerBound)
        {
            UInt64 range = Range;

            // Each new bound is the old lower plus the range times the cumulative bound over the
            // total. Example: from the start state with total 4 and symbol bounds 1..3, upper
            // becomes 0xBFFFFFFF and lower 0x40000000.
            UpperBound = (LowerBound + (UInt32)(range * upperBound / symbolCount_) - 1);
            LowerBound = LowerBound + (UInt32)(range * lowerBound / symbolCount_);
            // Each pass either emits a settled MSB, or records an underflow when lower is 01...
            // and upper is 10.... It then shifts both bounds left, which brings a 0 into lower and
            // a 1 into upper. In the example above the MSBs differ and the second case fires:
            // lower becomes 0, upper 0xFFFFFFFF and underflow_ 1, and the next pass breaks.
            while (true)
            {
                if ((UpperBound & maskMSB) == (LowerBound & maskMSB))
                {
                    Code.PushBack((UpperBound & maskMSB) != 0);

                    // Pending underflow bits go out as the opposite of the MSB just emitted, one
                    // for each deferred scaling.
                    while (underflow_ > 0)
                    {
                        Code.PushBack((UpperBound & maskMSB) == 0);
                        underflow_ -= 1;
                    }
                }
                else if ((UpperBound & maskSMSB) == 0 && (LowerBound & maskSMSB) != 0)
                {
                    underflow_++;

                    UpperBound |= maskSMSB;
                    LowerBound &= ~maskSMSB;
                }
                else
                    break;


                LowerBound <<= 1;
                UpperBound <<= 1;
                UpperBound += 1;
            }
        }

        public UInt32 DecodeSymbol()
        {
            UInt64 range = Range;

            // Reverses the encoder's scaling on the 32-bit window at the read cursor. ((head -
            // lower + 1) * total - 1) / range gives a position in [0, total). No bits are consumed
            // here, so Decode must follow.
            UInt32 currentChartLocation = (UInt32)(((((UInt64)Code.StreamHeadAsUInt32 - LowerBound + 1ul) * symbolCount_ - 1) / range));
            return currentChartLocation;
        }

        public void Decode(UInt32 symUpperBound, UInt32 symLowerBound)
        {
            UInt64 range = Range;
            UInt32 upperVal, lowerVal;

            upperVal = (UInt32)(range * symUpperBound / this.symbolCount_) - 1;
            lowerVal = (UInt32)(range * symLowerBound / this.symbolCount_);

            UpperBound = LowerBound + upperVal;
            LowerBound = LowerBound + lowerVal;

            // C, Carry out the same tests as for encoding, performing the 
            // reverse coding operations.
            while (true)
            {
                var NewLower = LowerBound;
                var NewUpper = UpperBound;

                // Mirrors Encode: when the MSBs match, the bounds just shift. In the straddle case
                // the stream bit one past the cursor is also flipped; after PopFront that bit is
                // the window's top bit, so the window changes the same way as the bounds.
                if ((NewUpper & maskMSB) != (NewLower & maskMSB))
                {
                    if ((NewLower & maskSMSB) != 0 && (NewUpper & maskSMSB) == 0)
                    {
                        NewLower &= ~maskSMSB;
                        NewUpper |= maskSMSB;
                        Code.Not(1);
                    }
                    else
                        break;
                }


                // restore MSB to 1
                LowerBound = NewLower << 1;
                UpperBound = (NewUpper << 1) + 1;
                Code.PopFront();
            }
        }
    }

    /// <summary>
    /// The same coder with the total fixed at 65536. Dividing by the total becomes a right shift by
    /// 16, and multiplying by it a left shift by 16.
    /// </summary>
    public class BoundsStructure16 : IBounds
    {
        const UInt32 maskMSB = 0x80000000u;
        const UInt32 maskSMSB = 0x40000000u;

        int underflow_ = 0;
        public int Underflow { get { return underflow_; } }
        public BitStream Code { get; set; }
        UInt32 UpperBound { get; set; }
        UInt32 LowerBound { get; set; }
        UInt64 Range { get { return UpperBound - LowerBound + 1ul; } }

        public BoundsStructure16()
        {
            LowerBound = 0x0u;
            UpperBound = 0xFFFFFFFFu;
            underflow_ = 0;
        }

        public void FinishEncoding()
        {
            Code.PushBack((LowerBound & maskSMSB) != 0);
            underflow_ += 1;

            while (underflow_ > 0)
            {
                Code.PushBack((LowerBound & maskSMSB) == 0);
                underflow_ -= 1;
            }
        }
        public void Encode(UInt32 upperBound, UInt32 lowerBound)
        {
            UInt64 range = Range;

            // Example: from the start state, a range of 2^32 and an upper bound of 32768 give
            // 0x7FFFFFFF, and a lower bound of 0 leaves lower at 0. The first pass therefore emits
            // a 0 bit and restores the full range.
            UpperBound = (LowerBound + (UInt32)(range * upperBound / 65536ul) - 1);
            LowerBound = LowerBound + (UInt32)(range * lowerBound / 65536ul);
            while (true)
            {
                if ((UpperBound & maskMSB) == (LowerBound & maskMSB))
                {
                    Code.PushBack((UpperBound & maskMSB) != 0);

                    while (underflow_ > 0)
                    {
                        Code.PushBack((UpperBound & maskMSB) == 0);
                        underflow_ -= 1;
                    }
                }
                else if ((UpperBound & maskSMSB) == 0 && (LowerBound & maskSMSB) != 0)
                {
                    underflow_++;

                    UpperBound |= maskSMSB;
                    LowerBound &= ~maskSMSB;
                }
                else
                    break;


                LowerBound <<= 1;
                UpperBound <<= 1;
                UpperBound += 1;
            }
        }

        public UInt32 DecodeSymbol()
        {
            UInt64 range = Range;

            // Same as the general DecodeSymbol, with << 16 in place of * 65536.
            UInt32 currentChartLocation = (UInt32)(((((UInt64)Code.StreamHeadAsUInt32 - LowerBound + 1ul) << 16) - 1) / range);
            return currentChartLocation;
        }

        public void Decode(UInt32 symUpperBound, UInt32 symLowerBound)
        {
            UInt64 range = Range;
            UInt32 upperVal, lowerVal;

            upperVal = (UInt32)(range * symUpperBound >> 16) - 1;
            lowerVal = (UInt32)(range * symLowerBound >> 16);

            UpperBound = LowerBound + upperVal;
            LowerBound = LowerBound + lowerVal;

            // C, Carry out the same tests as for encoding, performing the 
            // reverse coding operations.
            while (true)
            {
                var NewLower = LowerBound;
                var NewUpper = UpperBound;

                if ((NewUpper & maskMSB) != (NewLower & maskMSB))
                {
                    if ((NewLower & maskSMSB) != 0 && (NewUpper & maskSMSB) == 0)
                    {
                        NewLower &= ~maskSMSB;
                        NewUpper |= maskSMSB;
                        Code.Not(1);
                    }
                    else
                        break;
                }


                // restore MSB to 1
                LowerBound = NewLower << 1;
                UpperBound = (NewUpper << 1) + 1;
                Code.PopFront();
            }
        }
    }
}
