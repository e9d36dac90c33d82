/*
 * Holds a 4×4 float matrix as four row vectors and supports products, vector transforms, inversion
 * and linear solves through an LU decomposition with scaled partial pivoting. LU_Decompose returns
 * a new instance. That instance's rows hold both factors in place, and its permutationIndices
 * record the row swaps. SolveSystem on such an instance runs forward and back substitution; on any
 * other instance it decomposes first. Invert solves against each unit vector in turn. Constructors
 * that take float[,] read data[j, i] as element j of row i, and every static builder relies on
 * that layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brivonix.Math
{
    public class MatrixImmutable
    {
    
        /// <summary>
        /// After LU_Decompose these rows hold L below the diagonal, with its unit diagonal left
        /// implicit, and U on and above the diagonal.
        /// </summary>
        Vector4fImmutable[] rows;
        /// <summary>
        /// Non-null only on instances made by LU_Decompose. Entry k is the row that was swapped
        /// with row k at step k, and SolveSystem uses a non-null value here to tell a decomposed
        /// matrix from a plain one.
        /// </summary>
        int[] permutationIndices;

        /// <summary>
        /// Rows are taken in enumeration order. More than four rows overruns the array and throws;
        /// fewer leaves the remaining entries at their default value.
        /// </summary>
        public MatrixImmutable(IEnumerable<Vector4fImmutable> rowList)
        {
            rows = new Vector4fImmutable[4];
            int i = 0;
            foreach (Vector4fImmutable row in rowList)
            {
                rows[i] = row;
                ++i;
            }
        }
        /// <summary>
        /// LU_Decompose uses this to attach its pivot record to the decomposed rows; the
        /// permutation entries are copied into a new array.
        /// </summary>
        public MatrixImmutable(MatrixImmutable toCopy, int[] PermutationIndices)
        {
            permutationIndices = new int[PermutationIndices.Count()];
            for (int i = 0; i < PermutationIndices.Count(); i++)
            {
                permutationIndices[i] = PermutationIndices[i];
            }
            rows = new Vector4fImmutable[4];
            for (int i = 0; i < 4; i++)
            {
                rows[i] = toCopy.GetRow(i);
            }
        }
        /// <summary>
        /// Example: data[0, 1] = 5 becomes element 0 of row 1. getFloatArray applies the reverse
        /// mapping, so the two round-trip.
        /// </summary>
        public MatrixImmutable(float[,] data)
        {
            rows = new Vector4fImmutable[4];
            for (int i = 0; i < 4; i++)
            {
                float[] rowTemp = new float[4];
                for (int j = 0; j < 4; j++)
                {
                    rowTemp[j] = data[j, i];
                }
                Vector4fImmutable rowTempV = new Vector4fImmutable(rowTemp);
                rows[i] = rowTempV;
            }
        }
        
        public Vector4fImmutable GetRow(int index)
        {
            return rows[index];
        }

        public Vector4fImmutable GetColumn(int index)
        {
            return new Vector4fImmutable(rows[0][index],rows[1][index],rows[2][index],rows[3][index]);
        }

        /// <summary>
        /// Returns 0 for an all-zero row, which GetLUScaleFactors treats as singular.
        /// </summary>
        public float GetLargestAbsoluteValueInRow(int rowIndex)
        {
            Vector4fImmutable row = rows[rowIndex];
            float AbsLarge = 0.0f;
            for(int i=0;i<4;i++)
            {
                float val = row[i];
                if(System.Math.Abs(val)>AbsLarge)
                {
                    AbsLarge = System.Math.Abs(val);
                }
            }
            return AbsLarge;
        }

        /// <summary>
        /// Each factor is 1 over the row's largest magnitude, so row (2, -8, 1, 0) gets 0.125.
        /// Pivot candidates are compared after this scaling, so rows of very different size compete
        /// on equal terms. An all-zero row throws before any elimination.
        /// </summary>
        private float[] GetLUScaleFactors()
        {
            float[] scaleFactors = new float[4];
            for(int i=0;i<4;i++)
            {
                float AbsLargest = GetLargestAbsoluteValueInRow(i);
                if (AbsLargest > 0)
                {
                    scaleFactors[i] = 1.0f / AbsLargest;
                }
                else
                {
                    throw new NotFiniteNumberException("Error: Singular matrix");
                }
            }
            return scaleFactors;
        }

        /// <summary>
        /// Solves A·x = b, where A is the matrix before decomposition and A[i][j] is rows[i][j].
        /// </summary>
        public Vector4fImmutable SolveSystem(Vector4fImmutable rightHandSideVector)
        {
            if (permutationIndices != null)
            {
                // Undoes the recorded swaps on b in the same order k = 0..3 in which LU_Decompose
                // made them. At the same time it does forward substitution with the unit-diagonal
                // L.
                float[] rightHandSideVec = rightHandSideVector.GetFloatArray();
                for (int i = 0; i < 4; i++)
                {
                    float temp = rightHandSideVec[permutationIndices[i]];
                    rightHandSideVec[permutationIndices[i]] = rightHandSideVec[i];
                    for (int j = 0; j < i; j++)
                        temp -= rows[i][j] * rightHandSideVec[j];
                    rightHandSideVec[i] = temp;
                }
                // Back substitution with U, from the last row upward, dividing by each diagonal
                // pivot; LU_Decompose has already rejected exact zero pivots.
                for (int i = 3; i >= 0; --i)
                {
                    float temp = rightHandSideVec[i];
                    for (int j = (i + 1); j < 4; j++)
                        temp -= rows[i][j] * rightHandSideVec[j];
                    rightHandSideVec[i] = temp / rows[i][i];
                }
                return new Vector4fImmutable(rightHandSideVec);
            }
            else
            {
                // The decomposition is not kept on this instance. Every call on an undecomposed
                // matrix runs LU_Decompose again, and Invert makes four such calls.
                MatrixImmutable decomposedMatrix = LU_Decompose();
                return decomposedMatrix.SolveSystem(rightHandSideVector);
            }
        }


        /// <summary>
        /// Crout's method on a transposed copy, where data[c, r] is row r, column c. For each
        /// column, LU_CalculateBeta fills the U entries above the diagonal. LU_CalculateAlpha then
        /// fills the diagonal and below and picks the pivot row with the largest scaled magnitude.
        /// That row is swapped into place, and the entries below the diagonal are divided by the
        /// pivot.
        /// </summary>
        public MatrixImmutable LU_Decompose()
        {
            float[,] data = getFloatArray();
            float[] scaleFactors = GetLUScaleFactors();
            int[] permutationIndices = ArrayHelper.CreateSequentialIntArray(4);
            for (int index = 0; index < 4; index++)
            {
                data = LU_CalculateBeta(index, data);
                int pivotIndex;
                data = LU_CalculateAlpha(index, data, scaleFactors, out pivotIndex);
                // When a lower row wins, only its scale factor needs the old value of row index.
                // Row index's own factor is never read again, because later steps look only at
                // rows beyond index.
                if (index != pivotIndex)
                {
                    // swap rows.
                    data = SwapRows(pivotIndex, index, data);
                    // update scale factors
                    scaleFactors[pivotIndex] = scaleFactors[index];
                }
                // record pivot to our permutation indices
                permutationIndices[index] = pivotIndex;
                // An exact zero here means every candidate in the column was zero after
                // elimination, so no row swap could help.
                if (data[index, index] == 0) throw new InvalidOperationException("Error: Matrix is singular");
                float alphaXX = data[index, index];
                // These divisions turn the entries below the diagonal in this column into L
                // multipliers, which later columns use.
                for (int j = index + 1; j < 4; j++)
                    data[index, j] /= alphaXX;
            }
            // The inner constructor transposes data back into row form, and the outer one attaches
            // the pivot record.
            return new MatrixImmutable(new MatrixImmutable(data),permutationIndices);
        }

        /// <summary>
        /// Computes U for column xIndex in each row i above the diagonal: the entry minus the sum
        /// over j &lt; i of L[i][j]·U[j][xIndex]. It works on a copy, so the input array is left
        /// unchanged.
        /// </summary>
        private float[,] LU_CalculateBeta(int xIndex, float[,] alphaBetaInput)
        {
            float[,] alphaBeta = ArrayHelper.CopyArray(alphaBetaInput, 4, 4);
            for (int i = 0; i < xIndex; i++)
            {
                float a = alphaBeta[xIndex, i];
                for (int j = 0; j < i; j++)
                {
                    a -= alphaBeta[j, i] * alphaBeta[xIndex, j];
                }
                alphaBeta[xIndex, i] = a;
            }
            return alphaBeta;
        }

        /// <summary>
        /// For rows i ≥ xIndex, subtracts the sum over j &lt; xIndex of L[i][j]·U[j][xIndex],
        /// leaving the pivot candidates. With &gt;=, the last of equal scaled candidates wins; for
        /// example, scaled values 0.5, 0.5, 0.2 pick the second row.
        /// </summary>
        private float[,] LU_CalculateAlpha(int xIndex, float[,] alphaBetaInput, float[] scaleFactors, out int pivotIndex)
        {
            float[,] alphaBeta = ArrayHelper.CopyArray(alphaBetaInput, 4, 4);
            float largestPivotValue = 0.0f; // our largest pivot value
            pivotIndex = -1; // our pivot found for scaled partial pivoting
            for (int i = xIndex; i < 4; i++)
            {
                float a = alphaBeta[xIndex, i];
                for (int j = 0; j < xIndex; j++)
                {
                    a -= alphaBeta[j, i] * alphaBeta[xIndex, j];
                }
                alphaBeta[xIndex, i] = a;
                // determine if our current pivot value is larger than our largest one found so far.
                // apply element scale factors for scaled partial pivoting
                float pivotValue = System.Math.Abs(a) * scaleFactors[i];
                if (pivotValue >= largestPivotValue)
                {
                    largestPivotValue = pivotValue;
                    pivotIndex = i;
                }

            }
            return alphaBeta;
        }

        /// <summary>
        /// Returns a new array with rows a and b exchanged. In this layout the second index is the
        /// row, so it swaps data[i, a] and data[i, b] for every column i.
        /// </summary>
        private float[,] SwapRows(int a, int b, float[,] dataInput)
        {
            float[,] data = new float[4, 4];
            for(int i=0;i<4;i++)
            {
                for(int j=0;j<4;j++)
                {
                    if ( j != a && j != b)
                    {
                        data[i, j] = dataInput[i, j];
                    }
                    else if (j == a)
                    {
                        data[i, j] = dataInput[i, b];
                    }
                    else if (j == b)
                    {
                        data[i, j] = dataInput[i, a];
                    }
                }
            }
            return data;
        }

        private float[,] getFloatArray()
        {
            float[,] output = new float[4,4];
            for(int i=0;i<4;i++)
            {
                for(int j=0;j<4;j++)
                {
                    output[j,i] = rows[i][j];
                }
            }
            return output;
        }

        /// <summary>
        /// Treats pos as a row vector on the left: element i of the result is pos dotted with
        /// column i. So when pos has w = 1, row 3 adds a translation.
        /// </summary>
        public Vector4f Transform(Vector4f pos)
        {
            Vector4f transformed = new Vector4f();
            for (int i = 0; i < 4; i++)
            {
                Vector4fImmutable thisRow = GetColumn(i);
                transformed[i] = pos.DotProduct(thisRow.Vector);
            }
            return transformed;
        }

        /// <summary>
        /// Each result is one column of the inverse. Out stores them as rows, so reading Out's
        /// columns back gives the inverse in row form.
        /// </summary>
        public MatrixImmutable Invert()
        {
            Vector4fImmutable Column1 = SolveSystem(new Vector4fImmutable(1f,0f,0f,0f));
            Vector4fImmutable Column2 = SolveSystem(new Vector4fImmutable(0f, 1f, 0f, 0f));
            Vector4fImmutable Column3 = SolveSystem(new Vector4fImmutable(0f, 0f, 1f, 0f));
            Vector4fImmutable Column4 = SolveSystem(new Vector4fImmutable(0f, 0f, 0f, 1f));

            MatrixImmutable Out = new MatrixImmutable(new List<Vector4fImmutable>() { Column1,Column2,Column3,Column4});

            return new MatrixImmutable(new List<Vector4fImmutable>() {
                Out.GetColumn(0),
                Out.GetColumn(1),
                Out.GetColumn(2),
                Out.GetColumn(3)
            });
        }

        /// <summary>
        /// Transposes the upper-left 3×3 and sets element 3 of rows 0 to 2 to 0. Row 3 becomes the
        /// negated dot products of the old row 3 with each of the first three rows. Under
        /// Transform's row-vector convention, this inverts a matrix whose first three rows are
        /// orthonormal with zero last entries and whose row 3 is a translation.
        /// </summary>
        public MatrixImmutable InvertOrthonormal()
        {
            Vector4fImmutable Col1 = GetRow(0);
            Vector4fImmutable Col2 = GetRow(1);
            Vector4fImmutable Col3 = GetRow(2);
            Vector4fImmutable Col4 = GetRow(3);

            // This is written in data[i, j] form, so each brace row here becomes a column of the
            // result.
            float[,] data = new float[4, 4] { 
                { Col1[0],  Col1[1],  Col1[2], -Col4.DotProduct(Col1) },
                { Col2[0],  Col2[1],  Col2[2], -Col4.DotProduct(Col2) },
                { Col3[0],  Col3[1],  Col3[2], -Col4.DotProduct(Col3) },
                {   0     ,    0   ,    0    ,        1               }
            };

            return new MatrixImmutable(data);
        }

        /// <summary>
        /// Through the data layout, rows 1 and 2 come out as (0, cos, -sin, 0) and (0, sin, cos,
        /// 0), while rows 0 and 3 are identity rows. The angle is in radians, as Math.Cos and
        /// Math.Sin expect.
        /// </summary>
        public static MatrixImmutable CreateRotationX(float angle)
        {
            float[,] data = new float[4,4];
            float CTheta = (float)System.Math.Cos((double)angle);
            float STheta = (float)System.Math.Sin((double)angle);

            data[0,0] = 1f;
            data[1,0] = 0f;
            data[2,0] = 0f;
            data[3,0] = 0f;

            data[0,1] = 0f;
            data[1,1] = CTheta;
            data[2,1] = -STheta;
            data[3,1] = 0f;

            data[0,2] = 0f;
            data[1,2] = STheta;
            data[2,2] = CTheta;
            data[3,2] = 0f;
                
            data[0,3] = 0f;
            data[1,3] = 0f;
            data[2,3] = 0f;
            data[3,3] = 1f;

            return new MatrixImmutable(data);
        }


        /// <summary>
        /// Rows 0 and 2 come out as (cos, 0, sin, 0) and (-sin, 0, cos, 0); rows 1 and 3 are
        /// identity rows.
        /// </summary>
        public static MatrixImmutable CreateRotationY(float angle)
        {
            float[,] data = new float[4,4];
            float CTheta = (float)System.Math.Cos((double)angle);
            float STheta = (float)System.Math.Sin((double)angle);

            data[0,0] = CTheta;
            data[1,0] = 0f;
            data[2,0] = STheta;
            data[3,0] = 0f;

            data[0,1] = 0f;
            data[1,1] = 1f;
            data[2,1] = 0f;
            data[3,1] = 0f;

            data[0,2] = -STheta;
            data[1,2] = 0f;
            data[2,2] = CTheta;
            data[3,2] = 0f;
                
            data[0,3] = 0f;
            data[1,3] = 0f;
            data[2,3] = 0f;
            data[3,3] = 1f;

            return new MatrixImmutable(data);
        }

        /// <summary>
        /// Element (row j, column i) is row j of mat1 dotted with column i of mat2. With
        /// Transform's row-vector convention, pos·(A*B) applies A first. The += adds to a
        /// zero-filled array, so it acts as a plain assignment.
        /// </summary>
        public static MatrixImmutable operator *(MatrixImmutable mat1, MatrixImmutable mat2)
        {
            float[,] data = new float[4,4];
            for(int j=0;j<4;j++)
            {
                for(int i=0;i<4;i++)
                {
                    Vector4fImmutable row = mat1.GetRow(j);
                    Vector4fImmutable col = mat2.GetColumn(i);
                    data[i,j] += row.DotProduct(col);
                }
            }

            return new MatrixImmutable(data);
        }
    }
}
