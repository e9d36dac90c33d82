using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brivonix.Math
{
    /// <summary>
    /// A set of equations sharing the same fourier coefficients, but individual offsets and constants across multiple channels.
    /// All equations in a set are encoded in the same file together
    /// </summary>
    public class PDEEquationSet
    {
        /// <summary>
        /// Keyed by channel name. All equations are expected to share a mode count, because
        /// ModeCount reads only the first one.
        /// </summary>
        private Dictionary<string, PDEEquation> coeffs_;
        public int ModeCount
        {
            get
            {
                // Throws on an empty or never-populated set.
                var firstEquaton = coeffs_.First().Value;
                return firstEquaton.NumModes;
            }
        }

        public int ChannelCount
        {
            get
            {
                return coeffs_.Count;
            }
        }

        public ICollection<string> Channels
        {
            get
            {
                return coeffs_.Keys;
            }
        }


        /// <summary>
        /// Returns null for an unknown channel.
        /// </summary>
        public PDEEquation GetEquation(string channel)
        {
            PDEEquation Out = null;
            coeffs_.TryGetValue(channel, out Out);
            return Out;
        }

        public void AddEquation(string channel, PDEEquation eqn)
        {
            if (coeffs_ == null)
                coeffs_ = new Dictionary<string, PDEEquation>();
            coeffs_[channel] = eqn;
        }

        /// <summary>
        /// Write set specific header values
        /// </summary>
        public virtual void WriteHeader(Stream dataOut)
        { }

        /// <summary>
        /// Read set specific header values
        /// </summary>
        public virtual void ReadHeader(Stream dataIn)
        { }


    }
}
