/*
 * Provides a mutable four-component float vector with component-wise arithmetic, and a read-only
 * wrapper around it. Instance methods such as Add, Scale and Normalize change the vector in place,
 * while the static methods and operators build a new vector and leave their inputs alone.
 * CalculateOffsetAndScale derives a per-axis scale and offset from a set of vectors. ToBytes
 * applies that scale and offset and packs each component into a fixed number of bits, and
 * FromBytes reverses the packing when given the same scale and offset. Vector4fImmutable keeps a
 * private copy and hands out only copies or new instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brivonix.Math
{
    public class Vector4f
    {
        /// <summary>
        /// The components, which the indexer addresses as 0 to 3.
        /// </summary>
        private float x_, y_, z_, w_;

        /// <summary>
        /// Maps index 0 to x, 1 to y, 2 to z and 3 to w; any other index, including a negative one,
        /// throws IndexOutOfRangeException on both get and set.
        /// </summary>
        public float this[int idx]
        {
            get
            {
                switch (idx)
                {
                    case 0:
                        return x_;
                    case 1:
                        return y_;
                    case 2:
                        return z_;
                    case 3:
                        return w_;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (idx)
                {
                    case 0:
                        x_ = value;
                        break;
                    case 1:
                        y_ = value;
                        break;
                    case 2:
                        z_ = value;
                        break;
                    case 3:
                        w_ = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }
        public float Magnitude
        {
            get
            {
                return (float)System.Math.Sqrt(x_ * x_ + y_ * y_ + z_ * z_ + w_ * w_);
            }
        }
        /// <summary>
        /// Sum of the squared components without the square root, which is enough for comparing
        /// lengths.
        /// </summary>
        public float MagnitudeSquared
        {
            get
            {
                return (float)(x_ * x_ + y_ * y_ + z_ * z_ + w_ * w_);
            }
        }

        /// <summary>
        /// Leaves all components at the float default of zero.
        /// </summary>
        public Vector4f() { }

        public Vector4f(float val)
        {
            x_ = val;
            y_ = val;
            z_ = val;
            w_ = val;
        }

        public Vector4f(Vector4f vectorToCopy)
        {
            x_ = vectorToCopy.x_;
            y_ = vectorToCopy.y_;
            z_ = vectorToCopy.z_;
            w_ = vectorToCopy.w_;
        }

        /// <summary>
        /// Uses only the first four elements: a shorter array throws IndexOutOfRangeException, and
        /// extra elements are ignored.
        /// </summary>
        public Vector4f(float[] inputData)
        {
            Set(inputData[0], inputData[1], inputData[2], inputData[3]);
        }

        public Vector4f(float x, float y, float z, float w)
        {
            Set(x, y, z, w);
        }

        public void Set(float x, float y, float z, float w)
        {
            this.x_ = x;
            this.y_ = y;
            this.z_ = z;
            this.w_ = w;
        }

        /// <summary>
        /// Returns a new four-element array in x, y, z, w order, so changing the array does not
        /// affect the vector.
        /// </summary>
        public static implicit operator float[](Vector4f vec)
        {
            return new float[] { vec.x_, vec.y_, vec.z_, vec.w_ };
        }

        /// <summary>
        /// Compares components with exact float equality, so values that differ only by rounding
        /// are unequal; a null or non-Vector4f argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Vector4f;
            return other != null &&
                   this.x_ == other.x_ &&
                   this.y_ == other.y_ &&
                   this.z_ == other.z_ &&
                   this.w_ == other.w_;
        }

        /// <summary>
        /// XOR of the component hashes, so vectors that are equal under Equals get equal hashes;
        /// swapped components such as (1,2,0,0) and (2,1,0,0) also hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return x_.GetHashCode() ^ y_.GetHashCode() ^ z_.GetHashCode() ^ w_.GetHashCode();
        }

        /// <summary>
        /// Components separated by single spaces, using the default float-to-string formatting of
        /// the current culture.
        /// </summary>
        public override string ToString()
        {
            return "" + x_ + " " + y_ + " " + z_ + " " + w_;
        }

        /// <summary>
        /// Exact comparison, so tiny nonzero components count as nonzero.
        /// </summary>
        public bool IsZero()
        {
            return (x_ == 0.0 && y_ == 0.0 && z_ == 0.0 && w_ == 0);
        }

        public void Scale(float scaleValue)
        {
            x_ = x_ * scaleValue;
            y_ = y_ * scaleValue;
            z_ = z_ * scaleValue;
            w_ = w_ * scaleValue;
        }

        /// <summary>
        /// Negates this vector in place and also returns a separate copy of the negated result.
        /// </summary>
        public Vector4f Invert()
        {
            Scale(-1.0f);
            return new Vector4f(this);
        }

        /// <summary>
        /// Euclidean distance over all four components, w included.
        /// </summary>
        public float Distance(Vector4f inputVector)
        {
            return (float)System.Math.Sqrt((x_ - inputVector.x_) * (x_ - inputVector.x_) +
                          (y_ - inputVector.y_) * (y_ - inputVector.y_) +
                          (z_ - inputVector.z_) * (z_ - inputVector.z_) +
                          (w_ - inputVector.w_) * (w_ - inputVector.w_));
        }

        public float DotProduct(Vector4f inputVector)
        {
            return (float)(x_ * inputVector.x_ + y_ * inputVector.y_ + z_ * inputVector.z_ + w_ * inputVector.w_);
        }

        public void Add(Vector4f a)
        {
            Set(x_ + a.x_, y_ + a.y_, z_ + a.z_, w_ + a.w_);
        }

        /// <summary>
        /// Copies v1 before adding so that neither argument changes; Subtract, Multiply and Divide
        /// follow the same copy-then-apply pattern.
        /// </summary>
        public static Vector4f Add(Vector4f v1, Vector4f v2)
        {
            Vector4f vt = new Vector4f(v1);
            vt.Add(v2);
            return vt;
        }

        public void Substract(Vector4f a)
        {
            Set(x_ - a.x_, y_ - a.y_, z_ - a.z_, w_ - a.w_);
        }

        public static Vector4f Subtract(Vector4f v1, Vector4f v2)
        {
            Vector4f vt = new Vector4f(v1);
            vt.Substract(v2);
            return vt;
        }

        /// <summary>
        /// Component-wise product, not a dot or cross product.
        /// </summary>
        public void Multiply(Vector4f a)
        {
            Set(x_ * a.x_, y_ * a.y_, z_ * a.z_, w_ * a.w_);
        }

        public static Vector4f Multiply(Vector4f v1, Vector4f v2)
        {

            Vector4f vt = new Vector4f(v1);
            vt.Multiply(v2);
            return vt;
        }

        /// <summary>
        /// Component-wise division; under IEEE float rules a zero divisor component gives infinity
        /// or NaN rather than an exception.
        /// </summary>
        public void Divide(Vector4f a)
        {
            Set(x_ / a.x_, y_ / a.y_, z_ / a.z_, w_ / a.w_);
        }

        public static Vector4f Divide(Vector4f v1, Vector4f v2)
        {

            Vector4f vt = new Vector4f(v1);
            vt.Divide(v2);
            return vt;
        }

        /// <summary>
        /// Reference-equal operands, including two nulls, are equal, and a null left operand
        /// against a non-null right one is unequal; otherwise Equals decides, and it returns false
        /// for a null right operand.
        /// </summary>
        public static bool operator ==(Vector4f v1, Vector4f v2)
        {
            if (object.ReferenceEquals(v1, v2))
            {
                return true;
            }
            if (ReferenceEquals(v1, null))
            {
                return false;
            }
            return v1.Equals(v2);
        }
        /// <summary>
        /// Mirrors operator == so that != is always its negation.
        /// </summary>
        public static bool operator !=(Vector4f v1, Vector4f v2)
        {
            if (object.ReferenceEquals(v1, v2))
            {
                return false;
            }
            if (ReferenceEquals(v1, null))
            {
                return true;
            }
            return !v1.Equals(v2);
        }
        public static Vector4f operator +(Vector4f v1, Vector4f v2)
        {
            return Add(v1, v2);
        }

        public static Vector4f operator -(Vector4f v1, Vector4f v2)
        {
            return Subtract(v1, v2);
        }

        public static Vector4f operator *(Vector4f v1, Vector4f v2)
        {
            return Multiply(v1, v2);
        }

        /// <summary>
        /// Scales a copy by s; the float-first overload below does the same, so scalar
        /// multiplication works in either order.
        /// </summary>
        public static Vector4f operator *(Vector4f v1, float s)
        {
            Vector4f vt = new Vector4f(v1);
            vt.Scale(s);
            return vt;
        }

        public static Vector4f operator *(float s, Vector4f v1)
        {
            Vector4f vt = new Vector4f(v1);
            vt.Scale(s);
            return vt;
        }

        public static Vector4f operator /(Vector4f v1, Vector4f v2)
        {
            return Divide(v1, v2);
        }

        /// <summary>
        /// Multiplies a copy by 1/s, so an s of zero yields infinite or NaN components.
        /// </summary>
        public static Vector4f operator /(Vector4f v1, float s)
        {
            Vector4f vt = new Vector4f(v1);
            vt.Scale((1.0f / s));
            return vt;
        }

        public static Vector4f operator /(float s, Vector4f v1)
        {
            Vector4f vt = new Vector4f(v1);
            vt.Scale((1.0f / s));
            return vt;
        }

        /// <summary>
        /// Divides by the length so that the result has magnitude 1; the zero check is needed
        /// because scaling by 1/0 would fill the vector with infinities or NaN.
        /// </summary>
        public void Normalize()
        {
            if (Magnitude == 0) throw new DivideByZeroException("Attempting to normalize a non vector");
            Scale(1.0f / Magnitude);
        }

        /// <summary>
        /// Three-dimensional cross product of x, y and z. Both inputs must have w exactly 0,
        /// otherwise a SystemException is thrown, and the result also has w of 0. Example:
        /// (1,0,0,0) × (0,1,0,0) gives (0,0,1,0).
        /// </summary>
        public static Vector4f Cross(Vector4f vector1, Vector4f vector2)
        {
            if ((vector1[3] == 0) && (vector2[3] == 0))
            {

                float v0 = (vector1.y_ * vector2.z_ - vector1.z_ * vector2.y_);
                float v1 = (vector1.z_ * vector2.x_ - vector1.x_ * vector2.z_);
                float v2 = (vector1.x_ * vector2.y_ - vector1.y_ * vector2.x_);
                return new Vector4f(v0, v1, v2, 0);
            }
            else
                throw new SystemException("Error: Cross product is only defined in three dimensions");

        }

        /// <summary>
        /// Linear blend: a parameter of 0 returns vector1's values, 1 returns vector2's and 0.5 the
        /// midpoint; values outside 0..1 extrapolate, since nothing clamps them.
        /// </summary>
        public static Vector4f Interpolate(Vector4f vector1, Vector4f vector2, float interpolationParameter)
        {
            return new Vector4f(vector1.x_ * (1 - interpolationParameter) + vector2.x_ * interpolationParameter,
                                vector1.y_ * (1 - interpolationParameter) + vector2.y_ * interpolationParameter,
                                vector1.z_ * (1 - interpolationParameter) + vector2.z_ * interpolationParameter,
                                vector1.w_ * (1 - interpolationParameter) + vector2.w_ * interpolationParameter);
        }

        /// <summary>
        /// Returns the angle in radians between the two directions, as the arccosine of the dot
        /// product of normalized copies; a zero-length input throws DivideByZeroException from
        /// Normalize.
        /// </summary>
        public static double solidAngle(Vector4f vector1, Vector4f vector2)
        {
            Vector4f vt = new Vector4f(vector1);
            Vector4f vb = new Vector4f(vector2);
            vt.Normalize();
            vb.Normalize();
            return (System.Math.Acos(vt.DotProduct(vb)));
        }
        /// <summary>
        /// Computes a per-axis scale and offset so that v * scale + offset maps the smallest value
        /// on each axis to 0 and the largest to 1, which is the transform ToBytes applies. Example:
        /// x values from 2 to 6 give a range of 4, a scale of 0.25 and an offset of -0.5, so 2 maps
        /// to 0 and 6 maps to 1.
        /// </summary>
        public static void CalculateOffsetAndScale(IEnumerable<Vector4f> vecs, out Vector4f offset, out Vector4f scale)
        {

            // find min and max along each axis for scaling parameter
            Vector4f maxes, mins;
            // Starts at the float extremes so that the first vector seen replaces both bounds.
            maxes = new Vector4f(float.MinValue);
            mins = new Vector4f(float.MaxValue);
            // Stays false for an empty sequence, which selects the identity scale and zero offset
            // below.
            bool success = false;
            foreach (Vector4f v in vecs)
            {
                success = true;
                for (int j = 0; j < 4; j++)
                {

                    float t = v[j];
                    if (t > maxes[j]) maxes[j] = t;
                    if (t < mins[j]) mins[j] = t;

                }
            }
            if (success)
            {
                // An axis where every value is the same keeps a range of 1, which avoids dividing
                // by zero; such an axis gets scale 1 and offset -min, so its value maps to 0.
                Vector4f range = new Vector4f(1);
                for (int k = 0; k < 4; k++)
                {
                    if (maxes[k] != mins[k])
                    {
                        range[k] = maxes[k] - mins[k];
                    }
                }

                scale = new Vector4f(1) / range;
                // Component-wise scale times mins, negated, so that min * scale + offset is 0.
                offset = scale * mins * -1;
            }
            else
            {

                scale = new Vector4f(1);
                offset = new Vector4f(0);

            }

        }
        /// <summary>
        /// Packs the four components into bitsPerElement bits each after applying v * scale +
        /// offset, where a null scale means 1 and a null offset means 0. Results are clamped to
        /// 0..1 and multiplied by 1 - 2^-bits, so 1.0 becomes the top code 2^bits - 1 rather than
        /// wrapping to zero.
        /// </summary>
        public byte[] ToBytes(int bitsPerElement, Vector4f scale, Vector4f offset)
        {

            // One quantization step, 2^-bitsPerElement; for 8 bits it is 1/256.
            double shift = (1.0) / (1 << bitsPerElement);

            double[] val = { x_, y_, z_, w_ };
            if (scale == null) scale = new Vector4f(1);
            if (offset == null) offset = new Vector4f(0);
            val[0] = (val[0] * scale[0]) + offset[0];
            val[1] = (val[1] * scale[1]) + offset[1];
            val[2] = (val[2] * scale[2]) + offset[2];
            val[3] = (val[3] * scale[3]) + offset[3];

            // Values above 1 are pinned to 1 - shift, the largest fraction that can be encoded;
            // values up to 1 are shrunk by the same factor, so with 8 bits 1.0 becomes 255/256.
            if (val[0] > 1) val[0] = (1 - shift);
            else val[0] *= (1 - shift);
            if (val[1] > 1) val[1] = (1 - shift);
            else val[1] *= (1 - shift);
            if (val[2] > 1) val[2] = (1 - shift);
            else val[2] *= (1 - shift);
            if (val[3] > 1) val[3] = (1 - shift);
            else val[3] *= (1 - shift);

            // Negative values are clamped only after shrinking, because the shrink factor keeps
            // their sign.
            if (val[0] < 0) val[0] = 0;
            if (val[1] < 0) val[1] = 0;
            if (val[2] < 0) val[2] = 0;
            if (val[3] < 0) val[3] = 0;


            // Enough bytes for 4 * bitsPerElement bits, rounded up; 10 bits per element needs 40
            // bits, which is 5 bytes.
            byte[] cval = new byte[((bitsPerElement * 4) + 7) / 8];
            uint off = 0;

            for (int i = 0; i < 4; i++)
            {
                // Truncates to an integer code in 0..2^bits - 1. With 8 bits, 0.5 becomes 0.5 *
                // 255/256 * 256 = 127.5, which is stored as 127.
                int t = (int)(val[i] * (1 << bitsPerElement)) % (1 << bitsPerElement);

                // Writes the code least significant bit first into one continuous bit stream:
                // component i fills stream bits from i*bits onward, and each byte is filled from
                // its lowest bit upward.
                for (int b = 0; b < bitsPerElement; b++)
                {
                    UInt32 v = (UInt32)(((t >> b) & 1) << (int)(off % 8));
                    cval[off / 8] |= (byte)v;
                    off++;
                }
            }
            return cval;

        }

        /// <summary>
        /// Inverse of ToBytes with the same bit layout: it reads each code, divides by 2^bits,
        /// undoes the 1 - shift factor, then subtracts offset and divides by scale. Continuing the
        /// 8-bit example, code 127 gives 127/256 * 256/255 = 127/255, about 0.498, so precision is
        /// limited to one step.
        /// </summary>
        public static Vector4f FromBytes(byte[] data, int bitsPerElement, Vector4f scale, Vector4f offset)
        {
            uint bytesRequired = (uint)((bitsPerElement * 4 + 7) / 8);
            // Only the minimum length is checked; extra trailing bytes are ignored.
            if (data.Length < bytesRequired)
                throw new ArgumentException("Data too short", "data");


            float shift = (1.0f) / (1 << bitsPerElement);

            Vector4f vecVal = new Vector4f();

            for (int i = 0; i < 4; i++)
            {
                uint accum = 0;
                for (int b = 0; b < bitsPerElement; b++)
                {
                    // Absolute bit position in the stream, in the same order that ToBytes wrote
                    // the bits.
                    int bitVal = bitsPerElement * i + b;
                    int t = ((data[bitVal / 8] >> (bitVal % 8)) & 1);
                    accum |= (UInt32)(t << b);
                }

                vecVal[i] = (float)accum / (1 << bitsPerElement);

            }

            vecVal.Scale(1.0f / (1.0f - shift));
            // The offset is removed before dividing by scale, reversing the multiply-then-add
            // order in ToBytes; a null value skips its step.
            if (offset != null)
                vecVal.Substract(offset);
            if (scale != null)
                vecVal.Divide(scale);

            return vecVal;
        }

    }
    /// <summary>
    /// Read-only wrapper: the vector is copied on construction and on every read of Vector, so
    /// callers never reach the stored instance.
    /// </summary>
    public class Vector4fImmutable
    {
        Vector4f internalVector;
        public Vector4f Vector
        {
            get
            {
                return new Vector4f(internalVector);
            }
        }

        public float this[int index]
        {
            get
            {
                return internalVector[index];
            }
        }

        public Vector4fImmutable(Vector4f initialVector)
        {
            internalVector = new Vector4f(initialVector);
        }

        public Vector4fImmutable(Vector4fImmutable initialVector)
        {
            // Reuses the other wrapper's stored vector instead of copying it; no member of this
            // class changes that vector.
            internalVector = initialVector.internalVector;
        }
        public Vector4fImmutable(IEnumerable<float> data)
        {
            // Materializes the sequence and uses its first four values; fewer than four throws.
            internalVector = new Vector4f(data.ToArray<float>());
        }

        public Vector4fImmutable(float x, float y, float z, float w)
        {
            internalVector = new Vector4f(x, y, z, w);
        }

        /// <summary>
        /// Normalizes a copy and returns a new wrapper, leaving this one unchanged; a zero vector
        /// throws DivideByZeroException.
        /// </summary>
        public Vector4fImmutable Normalize()
        {
            Vector4f v = new Vector4f(internalVector);
            v.Normalize();
            return new Vector4fImmutable(v);


        }

        public float DotProduct(Vector4fImmutable b)
        {

            return internalVector.DotProduct(b.internalVector);
        }

        /// <summary>
        /// Returns a new array on each call, in x, y, z, w order.
        /// </summary>
        public float[] GetFloatArray()
        {
            float[] vec = { internalVector[0], internalVector[1], internalVector[2], internalVector[3] };
            return vec;
        }
    }
}
