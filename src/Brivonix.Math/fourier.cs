/*
 * Fits a truncated Fourier series to a sampled curve and evaluates it. FourierCoefficients
 * integrates y*cos(kx) and y*sin(kx) over the samples by the trapezoid rule and stores harmonics k
 * = 1..numberOfModes, with the sample mean as the constant term. GetPoint sums the series at an
 * angle. FourierCurveSet builds four such fits from four curves that share either one angle array
 * or one even spacing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Brivonix.Math
{
    public class FourierCoefficients
    {
        List<float> aCoefficients_;
        List<float> bCoefficients_;
        float constCoefficient_;

        public IList<float> ACoefficients
        {
            get
            {
                return aCoefficients_.AsReadOnly();
            }
        }
        public IList<float> BCoefficients
        {
            get
            {
                return bCoefficients_.AsReadOnly();
            }
        }

        public float ConstCoefficient
        {
            get
            {
                return constCoefficient_;
            }
        }

        /// <summary>
        /// Resamples the curve onto 1000 evenly spaced angles before integrating, so unevenly
        /// spaced input samples carry equal weight in the mean.
        /// </summary>
        public FourierCoefficients(float[] signal, float[] angles, int numberOfModes)
        {
            aCoefficients_ = new List<float>(numberOfModes);
            bCoefficients_ = new List<float>(numberOfModes);

            var expanded = Expand(signal, angles);
            analyseSignal(expanded[0], expanded[1], numberOfModes);

        }

        public FourierCoefficients(float[] signal, float start, float end, int numberOfModes)
        {
            aCoefficients_ = new List<float>(numberOfModes);
            bCoefficients_ = new List<float>(numberOfModes);

            float[] angles = new float[signal.Length];
            // Angles run evenly from 0 to 2π inclusive. Example: 5 samples give a step of π/2 and
            // the angles 0, π/2, π, 3π/2 and 2π.
            var step = (2 * (float)System.Math.PI) / (float)(signal.Length - 1);
            for (int i = 0; i < signal.Length; ++i)
                angles[i] = step * i;
            analyseSignal(signal, angles, numberOfModes);

        }

        private void analyseSignal(float[] signal, float[] angles, int numberOfModes)
        {
            // The constant term is the plain mean of the samples, not an integral, so it matches
            // the curve's average only when the samples are evenly spaced.
            constCoefficient_ = signal.Sum() / (float)signal.Length;

            var xStep = (angles.Last() - angles.First()) / (1000 - 1);

            for (int mode = 0; mode < numberOfModes; mode++)
            {
                float aCoefficent = 0;
                float bCoefficent = 0;

                // Adds up trapezoids over each pair of neighbouring samples. The harmonic is mode
                // + 1, so list index k holds harmonic k + 1.
                for (int i = 0; i < angles.Length - 1; ++i)
                {
                    aCoefficent += EvalSegment(angles[i], angles[i + 1], signal[i], signal[i + 1], (x, y) =>
                       y * (float)System.Math.Cos(x * (mode + 1)));
                    bCoefficent += EvalSegment(angles[i], angles[i + 1], signal[i], signal[i + 1], (x, y) =>
                       y * (float)System.Math.Sin(x * (mode + 1)));
                }


                // Scales by 2 / (last angle - first angle). Example: y = cos x over 0..2π
                // integrates to π against cos x, which gives a coefficient of 1.
                aCoefficent = aCoefficent * 2;
                aCoefficent /= (angles.Last() - angles.First());

                bCoefficent = bCoefficent * 2;
                bCoefficent /= (angles.Last() - angles.First());

                aCoefficients_.Add(aCoefficent);
                bCoefficients_.Add(bCoefficent);
            }
        }


        /// <summary>
        /// Trapezoid area under f between two samples. Example: width 1 with f values 2 and 4 gives
        /// 3.
        /// </summary>
        private float EvalSegment(float startX, float endX,
                                  float startY, float endY, Func<float, float, float> signalFunc)
        {
            var difference = endX - startX;

            var eval_startX = signalFunc(startX, startY);
            var eval_endX = signalFunc(endX, endY);

            var area = 0.5f * difference * (eval_startX + eval_endX);

            return area;
        }

        /// <summary>
        /// Linear interpolation onto 1000 points. xValues must be increasing; each step advances
        /// over every interval it has passed.
        /// </summary>
        private float[][] Expand(float[] yValues, float[] xValues)
        {
            var xMin = xValues.First();
            var xStep = (xValues.Last() - xMin) / (1000 - 1);

            float[] res = new float[1000];
            float[] inputAngles = new float[1000];

            int startIndex = 0;
            // Fills the first 999 points by interpolation. The last point is set to the final
            // sample exactly, so rounding in xStep*999 cannot move it.
            for (int x = 0; x < 999; ++x)
            {
                float currentX = xStep * x + xMin;


                // Stops one interval short of the end so that startIndex + 1 stays a valid index.
                // Points beyond the start of the last interval use that interval.
                while (startIndex + 2 < xValues.Length && currentX >= xValues[startIndex + 1])
                {
                    startIndex++;
                }

                var alpha = (currentX - xValues[startIndex]) / (xValues[startIndex + 1] - xValues[startIndex]);

                inputAngles[x] = currentX;
                res[x] = alpha * yValues[startIndex + 1] + (1 - alpha) * yValues[startIndex];
            }

            inputAngles[999] = xValues.Last();
            res[999] = yValues.Last();
            return new float[][] { res, inputAngles };
        }

        public float GetPoint(float v, int modes)
        {
            // Harmonic mode reads index mode - 1, so modes must not exceed the number of harmonics
            // fitted. A value of 0 returns only the constant.
            float point = constCoefficient_;
            for (int mode = 1; mode <= modes; ++mode)
            {
                point += aCoefficients_[mode - 1] * (float)System.Math.Cos(mode * v);
                point += bCoefficients_[mode - 1] * (float)System.Math.Sin(mode * v);
            }

            return point;
        }
    }

    public class FourierCurveSet
    {
        public FourierCoefficients innerFourier;
        public FourierCoefficients innerMiddleFourier;
        public FourierCoefficients outerMiddleFourier;
        public FourierCoefficients outerFourier;

        public int NumModes;
        private FourierCurveSet() { }

        public FourierCurveSet(float[] innerCurve, float[] innerMostMiddleCurve, float[] outerMostMiddleCurve,
                               float[] outerCurve, float[] angles, int numModes)
        {
            // Each fit gets numModes - 1 harmonics, so NumModes also counts the constant term.
            NumModes = numModes;

            innerFourier = new FourierCoefficients(innerCurve, angles, numModes - 1);
            innerMiddleFourier = new FourierCoefficients(innerMostMiddleCurve, angles, numModes - 1);
            outerMiddleFourier = new FourierCoefficients(outerMostMiddleCurve, angles, numModes - 1);
            outerFourier = new FourierCoefficients(outerCurve, angles, numModes - 1);
        }

        public FourierCurveSet(float[] innerCurve, float[] innerMostMiddleCurve, float[] outerMostMiddleCurve,
                       float[] outerCurve, float startAngle, float endAngle, int numModes)
        {
            NumModes = numModes;

            innerFourier = new FourierCoefficients(innerCurve, startAngle, endAngle, numModes - 1);
            innerMiddleFourier = new FourierCoefficients(innerMostMiddleCurve, startAngle, endAngle, numModes - 1);
            outerMiddleFourier = new FourierCoefficients(outerMostMiddleCurve, startAngle, endAngle, numModes - 1);
            outerFourier = new FourierCoefficients(outerCurve, startAngle, endAngle, numModes - 1);
        }


        /// <summary>
        /// Forwards to the evenly spaced constructor with 0 and π.
        /// </summary>
        public FourierCurveSet(float[] innerCurve, float[] innerMostMiddleCurve, float[] outerMostMiddleCurve,
                                            float[] outerCurve, int numModes) :
                                            this(innerCurve, innerMostMiddleCurve, outerMostMiddleCurve, outerCurve,
                                                0, (float)System.Math.PI, numModes)
        {

        }
    }



}
