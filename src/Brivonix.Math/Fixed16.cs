/*
 * Stores a number in a short with 7 fraction bits: 1.5 becomes 192 and AsFloat divides by 128. The
 * float cast truncates toward zero.
 */
using System;

namespace Brivonix.Math
{
    public struct Fixed16
    {
        short value_;
        public short Value { get { return value_; } }

        public Fixed16(short v)
        {
            value_ = v;
        }

        public Fixed16(float v)
        {
            value_ = (short)(v * (1 << 7));
        }

        public float AsFloat()
        {
            return value_ / (float)(1 << 7);
        }

    }

}
