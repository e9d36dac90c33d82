using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brivonix.Math;
using Xunit;

namespace Brivonix.Tests.Math
{
    public class MathTests
    {
        static ArithmeticCoder Coder(uint[] probs)
        {
            var coder = new ArithmeticCoder();
            coder.SetCodingBoundsHelper(ArithmeticCoder.CalcArithmeticCodingBounds(probs));
            return coder;
        }

        [Theory]
        [InlineData(new uint[] { 30000, 20000, 10000, 5536 })] // total 65536: the shift coder
        [InlineData(new uint[] { 7, 1, 2 })]
        public void ArithmeticCodingRoundTripsAndCountsBytesRead(uint[] probs)
        {
            var coder = Coder(probs);
            var rnd = new Random(probs.Length);
            for (int n = 0; n < 200; n++)
            {
                var first = Enumerable.Range(0, rnd.Next(1, 60)).Select(_ => (byte)rnd.Next(probs.Length)).ToArray();
                var second = Enumerable.Range(0, 20).Select(_ => (byte)rnd.Next(probs.Length)).ToArray();
                var a = coder.Encode(first, 1024);
                var both = a.Concat(coder.Encode(second, 1024)).ToArray();
                int read;
                Assert.Equal(first, coder.Decode(both, first.Length, out read));
                Assert.Equal(a.Length, read);
                Assert.Equal(second, coder.Decode(both.Skip(read).ToArray(), second.Length, out read));
            }
        }

        [Fact]
        public void BitStreamReadsSignedAndUnsignedInts()
        {
            var bits = new BitStream(16);
            bits.Add(5, 3);
            bits.Add(-3, 4);
            bits.Add(-123456789, 32);
            bits.Add(int.MaxValue, 31);
            var back = new BitStream(bits.GetStreamAsBytes());
            Assert.Equal(5, back.GetInt(3, false));
            Assert.Equal(-3, back.GetInt(4, true));
            Assert.Equal(-123456789, back.GetInt(32, true));
            Assert.Equal(int.MaxValue, back.GetInt(31, false));
            Assert.Single(new BitStream(new byte[3]).GetStreamAsBytes().Skip(2));
            var whole = new BitStream(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            whole.Add(1, 1);
            whole.Not(33);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0x45, 6, 7, 8, 0x80 }, whole.GetStreamAsBytes());
        }

        [Fact]
        public void ScalingAnEmptyTableKeepsItsZeros()
        {
            Assert.Equal(new uint[2], ArithmeticCoder.ScaleSymbolProbabilities(new uint[2]));
        }

        static MatrixImmutable Matrix(params float[][] rows)
        {
            return new MatrixImmutable(rows.Select(r => new Vector4fImmutable(r)));
        }

        [Fact]
        public void MatrixSolvesAndInverts()
        {
            var m = Matrix(new[] { 2f, 1, 0, 0 }, new[] { 1f, 3, 1, 0 }, new[] { 0f, 1, 4, 1 }, new[] { 1f, 0, 0, 5 });
            var x = m.SolveSystem(new Vector4fImmutable(3f, 5, 6, 6));
            for (int i = 0; i < 4; i++)
                Assert.Equal(1f, x[i], 4);
            var identity = m * m.Invert();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    Assert.Equal(r == c ? 1f : 0f, identity.GetRow(r)[c], 4);
        }

        [Fact]
        public void SingularMatrixAndZeroVectorAreRefused()
        {
            var zeroRow = Matrix(new[] { 1f, 0, 0, 0 }, new[] { 0f, 0, 0, 0 }, new[] { 0f, 0, 1, 0 }, new[] { 0f, 0, 0, 1 });
            Assert.Throws<NotFiniteNumberException>(() => zeroRow.LU_Decompose());
            var twoSame = Matrix(new[] { 1f, 2, 0, 0 }, new[] { 1f, 2, 0, 0 }, new[] { 0f, 0, 1, 0 }, new[] { 0f, 0, 0, 1 });
            Assert.Throws<InvalidOperationException>(() => twoSame.Invert());
            Assert.Throws<DivideByZeroException>(() => new Vector4f(0f).Normalize());
        }

        [Fact]
        public void PlaneMeasuresDistanceAndCrossing()
        {
            var plane = new Plane(new Vector4f(0, 0, 2, 0), new Vector4f(1, 0, 2, 0), new Vector4f(0, 1, 2, 0));
            Assert.Equal(3f, System.Math.Abs(plane.DistanceTo(new Vector4f(5, 5, 5, 0))), 5);
            Assert.Equal(0.25f, plane.CrossesAt(new Vector4f(0, 0, 1, 0), new Vector4f(0, 0, 5, 0)).Value, 5);
            Assert.Null(plane.CrossesAt(new Vector4f(0, 0, 1, 0), new Vector4f(3, 0, 1, 0)));
        }

        [Fact]
        public void FermatPointForBothWindings()
        {
            float h = (float)System.Math.Sqrt(3) / 2;
            var a = new Vector4f(0, 0, 0, 0);
            var b = new Vector4f(1, 0, 0, 0);
            var c = new Vector4f(0.5f, h, 0, 0);
            foreach (var p in new[] { FermatPoint.Compute_Fermat_Point(a, b, c), FermatPoint.Compute_Fermat_Point(a, c, b) })
            {
                Assert.Equal(0.5f, p[0], 4);
                Assert.Equal(h / 3, p[1], 4);
            }
            var q = FermatPoint.Compute_Fermat_Point(new Vector4f(-2, 0, 0, 0), new Vector4f(-2, 1, 0, 0), new Vector4f(-2, 0.5f, h, 0));
            Assert.Equal(0.5f, q[1], 4);
            Assert.Equal(h / 3, q[2], 4);
            // Scalene, and in the vertical plane x = y: the corners are seen 120 degrees apart.
            foreach (var t in new[] { new[] { a, new Vector4f(4, 0, 0, 0), new Vector4f(1, 3, 0, 0) }, new[] { a, new Vector4f(2, 2, 0, 0), new Vector4f(1, 1, 2, 0) } })
            {
                var f = FermatPoint.Compute_Fermat_Point(t[0], t[1], t[2]);
                var d = t.Select(v => { var x = v - f; x.Normalize(); return x; }).ToArray();
                for (int i = 0; i < 3; i++)
                    Assert.Equal(-0.5f, d[i].DotProduct(d[(i + 1) % 3]), 3);
            }
        }

        static float[] Signal(float[] angles)
        {
            return angles.Select(t => 1.5f + 2 * (float)System.Math.Cos(t) + 0.75f * (float)System.Math.Sin(2 * t)).ToArray();
        }

        [Theory]
        [InlineData(361)]
        [InlineData(3001)]
        public void FourierFitsAKnownSignal(int samples)
        {
            var angles = Enumerable.Range(0, samples).Select(i => (float)(2 * System.Math.PI * i / (samples - 1))).ToArray();
            var f = new FourierCoefficients(Signal(angles), angles, 3);
            Assert.Equal(1.5f, f.ConstCoefficient, 1);
            Assert.Equal(2f, f.ACoefficients[0], 2);
            Assert.Equal(0.75f, f.BCoefficients[1], 2);
            Assert.Equal(0f, f.BCoefficients[0], 2);
        }

        static FourierCurveSet Curves(int modes)
        {
            var angles = Enumerable.Range(0, 73).Select(i => (float)(2 * System.Math.PI * i / 72)).ToArray();
            Func<float, float[]> curve = k => angles.Select(t => k + (float)System.Math.Cos(t) * k / 2 + (float)System.Math.Sin(2 * t) / k).ToArray();
            return new FourierCurveSet(curve(1), curve(2), curve(3), curve(4), angles, modes);
        }

        [Fact]
        public void PdeFitReproducesItsCurves()
        {
            var curves = Curves(6);
            var pde = new PDEEquation();
            pde.GenCoeffs(curves);
            var fits = new[] { curves.innerFourier, curves.innerMiddleFourier, curves.outerMiddleFourier, curves.outerFourier };
            for (int k = 0; k < 4; k++)
            {
                var helper = new PDEEvalHelper(k / 3f, 0, pde.NumModes);
                foreach (var t in new[] { 0f, 1f, 2.5f })
                {
                    helper.SetT(t);
                    Assert.Equal(fits[k].GetPoint(t, 5), pde.Eval(helper, pde.NumModes), 0.005);
                }
            }
        }

        [Fact]
        public void PdeSetListWritesThenReads()
        {
            var list = new PDEEquationSetList<PDEEquationSet>();
            for (int i = 0; i < 3; i++)
            {
                var set = new PDEEquationSet();
                foreach (var ch in new[] { "R", "G" })
                {
                    var eq = new PDEEquation(3);
                    for (int c = 0; c < eq.CoeffCount(); c++)
                        eq.SetCoeff(c, (c % 7) - 3 + i);
                    set.AddEquation(ch, eq);
                }
                list.Add(set);
            }
            var overrides = new Dictionary<string, int> { { "G", 12 } };
            var stream = new MemoryStream();
            list.WriteHeader(stream);
            list.WriteAll(stream, 16, overrides);
            stream.Position = 0;
            var back = new PDEEquationSetList<PDEEquationSet>();
            back.ReadHeader(new BinaryReader(stream), 3);
            back.ReadAll(stream, 16, overrides);
            Assert.Equal(stream.Length, stream.Position);
            Assert.Equal(3, back.Count);
            for (int i = 0; i < 3; i++)
                foreach (var ch in new[] { "R", "G" })
                    for (int c = 0; c < 20; c++)
                        Assert.Equal(list[i].GetEquation(ch).Coeff(c), back[i].GetEquation(ch).Coeff(c), 1);
        }
    }
}
