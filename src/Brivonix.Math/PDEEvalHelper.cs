/*
 * Caches the basis values that PDEEquation.Eval needs at one point (s, t). The s terms are
 * recomputed whenever s is set. cos(n·t) and sin(n·t) are computed on first request and kept until
 * t changes. Modes 0 through the count passed in are valid.
 */
using System;

namespace Brivonix.Math
{
    public class PDEEvalHelper
    {
        private float s_;
        private float t_;
        private Vector4f[] s_modes_;
        private float[] tCos_;
        private float[] tSin_;

        public PDEEvalHelper(float sVal, float t, int modes)
        {
            s_modes_ = new Vector4f[modes + 1];
            for (int i = 0; i < s_modes_.Length; i++)
            {
                s_modes_[i] = new Vector4f();
            }
            tCos_ = new float[modes + 1];
            tSin_ = new float[modes + 1];

            SetS(sVal);
            SetT(t);
        }

        public void SetT(float t) { 
            t_ = t;
            for (int i = 0; i < tCos_.Length; i++)
            {
                // -10 lies outside the range of sine and cosine, so it marks an entry as not yet
                // computed.
                tCos_[i] = -10.0f;
                tSin_[i] = -10.0f;
            }
        }

        public void SetS(float s) { 
            s_ = s;
            // Updates the cached vectors in place, so a vector already returned by GetModeCoeffs
            // changes too. For example, s = 0.5 and i = 2 give about (2.718, 0.368, 1.359, 0.184).
            s_modes_[0].Set(1, s_, s_ * s_, s_ * s_ * s_);
            for (int i = 1; i < s_modes_.Length; i++)
            {
                float upperMode = (float)System.Math.Exp((double)(i * s_));
                float lowerMode = (float)(1.0 / (upperMode));
                s_modes_[i].Set(upperMode, lowerMode, s_ * upperMode, s_ * lowerMode);
            }
        }

        public float GetCos(int mode) { 
            if(tCos_[mode] < (-1.0f))
            {
                tCos_[mode] = (float)System.Math.Cos((double)(t_*mode));
            }
            return tCos_[mode];
        }
        
        public float GetSin(int mode) { 
            if(tSin_[mode] < (-1.0f))
            {
                tSin_[mode] = (float)System.Math.Sin((double)(t_*mode));
            }
            return tSin_[mode];
        }
        
        public Vector4f GetModeCoeffs(int mode) { 
            return s_modes_[mode];
        }
    }
}
