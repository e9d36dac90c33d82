/*
 * Declares members for encoding and decoding symbols between upper and lower bounds over a
 * BitStream, plus an Underflow value.
 */
namespace Brivonix.Math
{
    internal interface IBounds
    {
        BitStream Code { get; set;}
        int Underflow { get; }
        void Decode(uint symUpperBound, uint symLowerBound);
        uint DecodeSymbol();
        void Encode(uint symUpperBound, uint symLowerBound);
        void FinishEncoding();
    }
}
