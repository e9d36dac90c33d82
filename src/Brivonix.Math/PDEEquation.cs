/*
 * Fits and evaluates a function of two parameters. Mode 0 is a cubic polynomial in u, and each
 * Fourier mode n adds terms in e^(nu), e^(-nu), u·e^(nu) and u·e^(-nu), scaled by cos(nt) and
 * sin(nt). GenCoeffs takes four Fourier curves sampled at u = 0, 0.333, 0.667 and 1 and solves one
 * 4×4 system per coefficient through LU factors built in InitSolver. Slot 0 holds mode 0, slot
 * 2n-1 the cosine part of mode n and slot 2n the sine part, and a null slot counts as zero
 * everywhere. Eval sums the slots against basis values cached in PDEEvalHelper, and the Write
 * methods serialize them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Brivonix.Math
{
    public class PDEEquation
    {
        private float[] uParam_;
        private float[,] constMatrix_;
        private MatrixImmutable decomposedConstMatrix_;
        private MatrixImmutable[] decomposedAn_;
        /// <summary>
        /// Stays unset after the parameterless constructor until GenCoeffs runs.
        /// </summary>
        private Vector4f[] coeffs_;

        public int NumModes
        {
            // Inverts the slot count 2N-1; for example, seven slots give 1 + 6/2 = 4 modes.
            get { return (1 + (coeffs_.Length - 1) / 2); }
        }

        public PDEEquation()
        { }

        public PDEEquation(int numModes)
        {
            if(numModes == 0){
                throw(new System.IndexOutOfRangeException("Error: number of modes must be greater than 0"));
            }
            InitCoeffs(numModes);
        }

        private void InitCoeffs(int numModes)
        {
            coeffs_ = new Vector4f[2 * numModes - 1];
        }

        /// <summary>
        /// Four flat scalar indices per slot, as used by Coeff and SetCoeff.
        /// </summary>
        public int CoeffCount() { return coeffs_.Length * 4; }

        /// <summary>
        /// Flat index idx maps to slot idx/4, component idx%4, so 9 reads component 1 of slot 2.
        /// Slots past the end or null read as 0, which lets callers scan every index without
        /// checks.
        /// </summary>
        public float Coeff(int idx)
        {
            int i = idx / 4;
            if (i < coeffs_.Length)
            {
                if (coeffs_[i] != null)
                {
                    return coeffs_[i][idx % 4];
                }
            }
            return 0;
        }

        public Vector4f CoeffVec(int idx)
        {
            return coeffs_[idx];
        }


        /// <summary>
        /// Creates the slot on first write. Unlike Coeff, a slot past the end throws.
        /// </summary>
        public void SetCoeff(int idx, float value)
        {
            int i = idx / 4;
            if (coeffs_[i] == null)
            {
                coeffs_[i] = new Vector4f();
            }
            coeffs_[i][idx % 4] = value;
        }

        /// <summary>
        /// Stores the reference as given, so a vector shared by several slots or equations changes
        /// in all of them if it is mutated.
        /// </summary>
        public void SetCoeffVec(int idx, Vector4f vec)
        {
            coeffs_[idx] = vec;
        }


        /// <summary>
        /// Row i of the constant system is (1, u_i, u_i², u_i³). For mode m = n + 1, row i is
        /// (e^(m·u_i), e^(-m·u_i), u_i·e^(m·u_i), u_i·e^(-m·u_i)). Decomposing these up front lets
        /// each right-hand side be solved by substitution alone. coeffs_ must already be sized,
        /// because NumModes sets how many mode systems are built.
        /// </summary>
        private void InitSolver()
        {
            uParam_ = new float[4];
            uParam_[0] = 0f;
            uParam_[1] = 0.333f;
            uParam_[2] = 0.667f;
            uParam_[3] = 1.0f;

            constMatrix_ = new float[4, 4];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Indexed [j, i] because the MatrixImmutable constructor transposes. u_0 = 0
                    // still gives 1 in column 0, since Math.Pow(0, 0) is 1.
                    constMatrix_[j, i] = (float)(System.Math.Pow((double)uParam_[i], (double)j));
                }
            }
            decomposedConstMatrix_ = new MatrixImmutable(constMatrix_).LU_Decompose();


            decomposedAn_ = new MatrixImmutable[NumModes - 1];
            for (int n = 0; n < NumModes - 1; n++)
            {
                float[,] anMatrix = new float[4, 4];
                for (int i = 0; i < 4; i++)
                {
                    float[] anCols = EvaluateAn(uParam_[i], 4, n + 1);
                    for (int j = 0; j < 4; j++)
                    {
                        anMatrix[j, i] = anCols[j];
                    }
                }
                decomposedAn_[n] = new MatrixImmutable(anMatrix).LU_Decompose();
            }
        }


        /// <summary>
        /// InitCoeffs must run before InitSolver, because the solver sizes its mode systems from
        /// NumModes; it also drops any slots from an earlier call.
        /// </summary>
        public void GenCoeffs(FourierCurveSet fcs)
        {
            InitCoeffs(fcs.NumModes);
            InitSolver();
            // n = 0
            Vector4fImmutable bmInputVector = new Vector4fImmutable(new float[] {
                                                                    fcs.innerFourier.ConstCoefficient,
                                                                    fcs.innerMiddleFourier.ConstCoefficient,
                                                                    fcs.outerMiddleFourier.ConstCoefficient,
                                                                    fcs.outerFourier.ConstCoefficient
                                                                });
            // bm holds the cubic whose values at the four sample u match the four constant terms;
            // for example, constants 1, 1, 1, 1 give about (1, 0, 0, 0).
            Vector4fImmutable bm = decomposedConstMatrix_.SolveSystem(bmInputVector);

            List<Vector4fImmutable> anVectors = new List<Vector4fImmutable>(); 
            List<Vector4fImmutable> bnVectors = new List<Vector4fImmutable>();

            // For mode n + 1, the A (cosine) and B (sine) coefficients of the four curves each get
            // their own solve against the same factors.
            for (int n = 0; n < NumModes - 1; n++)
            {
                float[] anV = new float[]
                {
                    fcs.innerFourier.ACoefficients[n],
                    fcs.innerMiddleFourier.ACoefficients[n],
                    fcs.outerMiddleFourier.ACoefficients[n],
                    fcs.outerFourier.ACoefficients[n]
                };
                float[] bnV = new float[]
                {
                    fcs.innerFourier.BCoefficients[n],
                    fcs.innerMiddleFourier.BCoefficients[n],
                    fcs.outerMiddleFourier.BCoefficients[n],
                    fcs.outerFourier.BCoefficients[n]
                };
                Vector4fImmutable anInputVector = new Vector4fImmutable(anV);
                Vector4fImmutable bnInputVector = new Vector4fImmutable(bnV);

                Vector4fImmutable anVector = decomposedAn_[n].SolveSystem(anInputVector);
                Vector4fImmutable bnVector = decomposedAn_[n].SolveSystem(bnInputVector);

                anVectors.Add(anVector);
                bnVectors.Add(bnVector);
            }

            // threshold
            float coeffMinMag = 0.0005f;

            // Slot 0 is always filled. The other slots stay null unless the solved vector's
            // magnitude exceeds 0.0005, so very small modes add nothing in Eval and are stored as
            // blank.
            coeffs_[0] = bm.Vector;
            for (int i = 0; i < anVectors.Count; i++)
            {
                Vector4f anResult = anVectors[i].Vector;
                if(anResult.Magnitude > coeffMinMag)
                    coeffs_[2 * i + 1] = anResult;
                Vector4f bnResult = bnVectors[i].Vector;
                if(bnResult.Magnitude > coeffMinMag)
                    coeffs_[2 * i + 2] = bnResult;
            }
        }

        /// <summary>
        /// For surf_order 4 the order is (e^(m·u), e^(-m·u), u·e^(m·u), u·e^(-m·u)).
        /// PDEEvalHelper.SetS builds its mode vectors in the same order, so the solved coefficients
        /// line up with them.
        /// </summary>
        private static float[] EvaluateAn(double u, int surf_order, int fourier_mode)
        {
            float[] rows = new float[surf_order];

            for (int i = 0; i < surf_order / 2; i++)
            {
                rows[i * 2] = (float)System.Math.Pow(u, i) * (float)System.Math.Exp((double)(fourier_mode) * u);
                rows[i * 2 + 1] = (float)System.Math.Pow(u, i) * (float)System.Math.Exp((-1.0 * fourier_mode) * u);
            }
            return rows;
        }

        /// <summary>
        /// Adds mode 0 plus modes 1 to min(NumModes-1, maxMode), and vals must cover at least that
        /// many modes. With maxMode 0, only coeffs_[0] dotted with (1, s, s², s³) is returned.
        /// </summary>
        public float Eval(PDEEvalHelper vals, int maxMode)
        {
            float val = 0f;
            if (coeffs_[0] != null)
            {
                val = coeffs_[0].DotProduct(vals.GetModeCoeffs(0));
            }
            for (int n = 1; n < NumModes && n <= maxMode; n++)
            {
                if (coeffs_[(n * 2) - 1] != null)
                {
                    val += coeffs_[(n * 2) - 1].DotProduct(vals.GetModeCoeffs(n)) * vals.GetCos(n);
                }
                if (coeffs_[n * 2] != null)
                {
                    val += coeffs_[n * 2].DotProduct(vals.GetModeCoeffs(n)) * vals.GetSin(n);
                }
            }
            return val;
        }


        public void WriteBinaryMode(Stream dataOut, Vector4f scalesMax, Vector4f scalesMin, int mode)
        {
            // Mode 0 uses slot 0, and mode m ≥ 1 uses its cosine slot 2m-1; for example, mode 3
            // writes slot 5.
            int coeff = (mode - 1) * 2 + 1;
            if (mode == 0)
            {
                coeff = 0;
            }
            // mul and offset are chosen so that v·mul + offset maps scalesMin to 0 and scalesMax
            // to 1 in each component. For example, min 2 and max 6 give mul 0.25 and offset -0.5.
            Vector4f coeffMul = new Vector4f(scalesMax - scalesMin);
            coeffMul = new Vector4f(1.0f, 1.0f, 1.0f, 1.0f) / coeffMul;
            Vector4f coeffOffset = new Vector4f(scalesMin[0] * -1f, scalesMin[1] * -1f, scalesMin[2] * -1f, scalesMin[3] * -1f);
            coeffOffset *= coeffMul;
            byte[] coeffBytes;
            if (coeffs_[coeff] != null)
            {
                coeffBytes = coeffs_[coeff].ToBytes(12, coeffMul, coeffOffset);
            }
            else
            {
                // A null slot is encoded as a zero vector, so a record is written for every mode.
                Vector4f blankCoeff = new Vector4f(0f, 0f, 0f, 0f);
                coeffBytes = blankCoeff.ToBytes(12, coeffMul, coeffOffset);
            }
            dataOut.Write(coeffBytes, 0, coeffBytes.Length);
        }

        /// <summary>
        /// Writes a global scale of 255/(max-min) (1 when all are equal) over all coefficients,
        /// where null slots count as 0. Then it writes a byte count of non-null slots, and for each one its slot index byte
        /// followed by four Fixed16 values.
        /// </summary>
        public void WriteBinary(Stream dataOut)
        {
            // Find min and max of all data.
            float max = float.MinValue;
            float min = float.MaxValue;
            for (int i = 0; i < coeffs_.Length * 4; i++)
            {
                float val = Coeff(i);
                if (val < min)
                    min = val;
                if (val > max)
                    max = val;
            }
            // Write out scale factor to apply to coeffs for storage
            float range = max - min;
            // Example: values from -2 to 3 give range 5 and scale 51. Only this scale is applied
            // to the coefficients below; min is not subtracted.
            float scale = range == 0f ? 1f : 255f / range;

            byte[] bytes = BitConverter.GetBytes(scale);
            dataOut.Write(bytes, 0, bytes.Length);
            int nonBlank = 0;

            for (int i = 0; i < coeffs_.Length; i++)
            {
                if (coeffs_[i] != null)
                {
                    nonBlank++;
                }
            }
            // Reuses the scale's byte buffer for single bytes. A count above 255 keeps only its
            // low eight bits.
            bytes[0] = (byte)nonBlank;
            dataOut.Write(bytes, 0, 1);

            // Write out coefficients
            for (int i = 0; i < coeffs_.Length; i++)
            {
                // The slot index byte comes first, so the sparse entries keep their slot
                // positions.
                if (coeffs_[i] != null)
                {
                    // Write out if non-blank
                    bytes[0] = (byte)i;
                    dataOut.Write(bytes, 0, 1);

                    for (int j = 0; j < 4; j++)
                    {
                        // The byte count written per value follows the type of Fixed16.Value.
                        Fixed16 fixedVal = new Fixed16(CoeffVec(i)[j] * scale);
                        bytes = BitConverter.GetBytes(fixedVal.Value);
                        dataOut.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }

    }
}
