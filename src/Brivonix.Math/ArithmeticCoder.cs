using System;
using System.Collections.Generic;
using System.Linq;



namespace Brivonix.Math
{
    /// <summary>
    /// Encodes and decodes byte symbols with a range coder. Bounds are cumulative frequencies, and
    /// symbol i covers the span [lower[i], upper[i]).
    /// </summary>
    public class ArithmeticCoder
    {

        uint[] codingUpperBounds_;
        uint[] codingLowerBounds_;
        uint probabilityTotal_;
        /// <summary>
        /// Scale the provided array of probabilities, such that the end result is an array of probabilities
        /// who don't add up to more that 1G. The 1G limit is to help eleiminate odd cases. 
        /// </summary>
        public static uint[] ScaleSymbolProbabilities(uint[] probs)
        {
            uint total = 0;
            foreach (uint p in probs)
            {
                total += p;
            }

            // Scales totals down so they stay at or below 2^30. Example: a total of 3*2^30 gives
            // factor 3, so each probability is divided by 3. A total of 0 gives factor 0 and the
            // probabilities come back as they are. The uint sum can wrap if the inputs are large.
            double divideBy = 1 << 30;

            uint factor = (uint)(System.Math.Ceiling(((double)total) / divideBy));

            if (factor<=1) return probs;

            uint[] scaledProbabilities = new uint[probs.Length];
            for (int i = 0; i < scaledProbabilities.Length; ++i)
            {
                scaledProbabilities[i] = probs[i] / factor;
                // If Zero and not zero before
                if (scaledProbabilities[i] == 0 && probs[i] != 0)
                    scaledProbabilities[i] = 1;

            }

            return scaledProbabilities;

        }
        /// <summary>
        /// Running cumulative sums. Example: {2,3,5} gives {2,5,10}. The last entry is the total
        /// and is used as the coder denominator.
        /// </summary>
        public static uint[] CalcArithmeticCodingBounds(uint[] probabilities)
        {
            uint[] codingBounds = new uint[probabilities.Length];

            uint runningTotal = 0;
            for (int i = 0; i < probabilities.Length; ++i)
            {
                runningTotal += probabilities[i];

                codingBounds[i] = runningTotal;
            }
            return codingBounds;
        }

        public static Dictionary<byte, uint> GetProbDictionaryUpper(uint[] probs)
        {
            Dictionary<byte, uint> probDictionary = new Dictionary<byte, uint>();

            for (int i = 0; i < probs.Length; i++)
            {
                probDictionary.Add((byte)i, probs[i]);
            }

            return probDictionary;
        }

        


        /// <summary>
        /// Lower bound of symbol i is the upper bound of symbol i-1, with 0 for symbol 0. More than
        /// 256 entries would produce duplicate byte keys, and Add throws on a duplicate key.
        /// </summary>
        public static Dictionary<byte, uint> GetProbDictionaryLower(uint[] probs)
        {
            Dictionary<byte, uint> probDictionary = new Dictionary<byte, uint>();

            probDictionary.Add(0, 0);

            for (int i = 1; i < probs.Length; i++)
            {
                probDictionary.Add((byte)i, probs[i - 1]);
            }

            return probDictionary;
        }



        /// <summary>
        /// A symbol whose bound equals the previous one has zero width and is never added. The key
        /// is the upper bound, which maps back to the first symbol reaching it.
        /// </summary>
        public static Dictionary<uint, byte> GetInverseProbDictionary(uint[] probs)
        {
            Dictionary<uint, byte> probDictionary = new Dictionary<uint, byte>(probs.Length);

            uint lastVal = 0;
            for (int i = 0; i < probs.Length; i++)
            {
                // Prevent duplicate/void symbols from being inserted
                if (probs[i] != lastVal)
                {
                    lastVal = probs[i];
                    probDictionary.Add(probs[i], (byte)i);
                }
            }

            return probDictionary;
        }

        //*************************************************************************
        /// <summary>
        /// convert provided probabilities into an array of lower and upper bounds.
        /// The lower bounds will be coding lower bounds for a symbol at the same index
        /// </summary>
        /// <param name="probs">Probabilities that add up to 1</param>
        public void SetCodingBoundsHelper(uint[] probs)
        {
            // Expects cumulative bounds, as from CalcArithmeticCodingBounds, not raw
            // probabilities. The last entry becomes the total.
            int tabelSize = probs.Length;
            codingLowerBounds_ = new uint[tabelSize];
            codingUpperBounds_ = new uint[tabelSize];

            for (uint i = 0; i < tabelSize; i++)
            {
                uint probabilityByte = probs[i];
                codingUpperBounds_[i] = probabilityByte;


                if (i == 0)
                {
                    codingLowerBounds_[0] = 0;
                }
                else
                {
                    codingLowerBounds_[i] = probs[i - 1];
                }
            }
            probabilityTotal_ = probs[probs.Length - 1];
        }


        //*******************************************************************************
        /// <summary>
        /// convert provided data into a coded byte array using range coder.
        /// </summary>
        /// <param name="input">input to code</param>
        /// <returns>coded byte array</returns>
        public byte[] Encode(Byte[] input, int probableSizeOfOutput)
        {
            IBounds bounds;

            // A total of exactly 65536 selects the shift-based coder. Any other total divides by
            // the total.
            if (probabilityTotal_ == 65536)
                bounds = new BoundsStructure16();
            else
                bounds = new BoundsStructure(probabilityTotal_);


            bounds.Code = new BitStream(probableSizeOfOutput);

            for (int i = 0; i < input.Length; ++i)
            {
                Byte symbol = input[i];

                // These get "cdf"'s, plot them => intuitive
                uint symUpperBound = codingUpperBounds_[symbol];
                // Each symbol value must be a valid index into the bounds and must have a nonzero
                // width. A zero-width symbol collapses the interval.
                uint symLowerBound = codingLowerBounds_[symbol];

                // Scale range bounds by current range
                bounds.Encode(symUpperBound, symLowerBound);
            }

            bounds.FinishEncoding();
            return bounds.Code.GetStreamAsBytes();
        }

        //******************************************************************
        public byte[] Decode(byte[] input, int numberOfSymbolsToDecode,
                                                out int bytesReadFrom)
        {
            IBounds bounds;
            // Must choose the same bounds type as Encode, or the symbol stream cannot be read
            // back.
            if (codingUpperBounds_.Last() == 65536)
                bounds = new BoundsStructure16();
            else
                bounds = new BoundsStructure(probabilityTotal_);

            // Load codeStream with data
            bounds.Code = new BitStream(input);

            uint decodedSymbol;

            byte[] res;


            res = new byte[numberOfSymbolsToDecode];



            // Get the symbols
            for (int sym = 0; sym < numberOfSymbolsToDecode; ++sym)
            {
                decodedSymbol = DecodeSymbol(bounds);
                res[sym] = (byte)decodedSymbol;
            }
            int shiftedOut = bounds.Code.ShiftedOut;
            // Bytes consumed: the bits shifted out, plus pending underflow bits, plus two final
            // bits, rounded up to whole bytes. Example: 30+0+2 = 32 bits gives 4 bytes.
            bytesReadFrom =(int)(System.Math.Ceiling((double)((shiftedOut + bounds.Underflow + 2) / 8.0f)));
            return res;
        }

        //**************************
        uint DecodeSymbol(IBounds bounds)
            {
                uint currentChartLocation = bounds.DecodeSymbol();

                // A, get the smallest symbol with an upper bound larger than the scaled current coding val

                // BINARY SEARCH

                uint maxIndex = (uint)this.codingUpperBounds_.Length;
            uint minIndex = 0;

            uint current;

            while (true)
            {
                // Returns the smallest index whose upper bound exceeds the location. If the loop
                // ends at maxIndex, that index has not been checked against the bounds.
                if (maxIndex - minIndex <= 1)
                {
                    if (this.codingUpperBounds_[minIndex] > currentChartLocation)
                    {
                        current = minIndex;
                        break;
                    }
                    else
                    {
                        current = maxIndex;
                        break;
                    }
                }

                current = minIndex + (maxIndex - minIndex) / 2;

                uint upperBound = this.codingUpperBounds_[current];

                if (currentChartLocation >= upperBound)
                {
                    minIndex = current;
                }
                else
                {
                    maxIndex = current;
                }
            }

            uint symUpperBound = this.codingUpperBounds_[(int)current];
            uint symLowerBound = this.codingLowerBounds_[(int)current];

            bounds.Decode(symUpperBound, symLowerBound);

            return current;
        }
    }
}
