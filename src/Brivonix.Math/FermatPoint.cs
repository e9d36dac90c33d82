/*
 * Finds the Fermat point of a 3D triangle, the point with the smallest summed distance to the
 * three corners. Compute_Fermat_Point swaps axes when the corners lie in a plane whose normal has
 * no Z component, because Process_Triangle divides by that component. Process_Triangle maps the
 * triangle to 2D coordinates that keep lengths and angles and builds an equilateral triangle
 * outward on two sides. It then finds where the lines from each new apex to the opposite corner
 * cross by solving a small linear system, and maps that point back onto the plane.
 * CheckValidPoints tells callers whether every angle stays below about 110 degrees.
 */
using System;

namespace Brivonix.Math
{
    public static class FermatPoint
    {
        public static Vector4f Compute_Fermat_Point(Vector4f point_1, Vector4f point_2, Vector4f point_3)
        {
            Plane H = new Plane(point_1, point_2, point_3);
            int plane_id = Assign_plane_identifier(point_1, point_2, point_3);

            Vector4f reverted_fp;
            if (plane_id == 0)
            {
                reverted_fp = Process_Triangle(point_1, point_2, point_3, plane_id);
            }
            else if (plane_id == 1)
            {
                // All corners share Y. Swapping Y and Z gives them a common Z, so the plane
                // becomes horizontal, and the result is swapped back.
                Vector4f rp1 = new Vector4f(point_1[0], point_1[2], point_1[1], 0.0f);
                Vector4f rp2 = new Vector4f(point_2[0], point_2[2], point_2[1], 0.0f);
                Vector4f rp3 = new Vector4f(point_3[0], point_3[2], point_3[1], 0.0f);

                Vector4f resultXZ = Process_Triangle(rp1, rp2, rp3, plane_id);

                reverted_fp = new Vector4f(resultXZ[0], resultXZ[2], resultXZ[1], 0.0f);
            }
            else if (plane_id == 2)
            {
                // All corners share X, so X and Z trade places in the same way.
                Vector4f rp1 = new Vector4f(point_1[2], point_1[1], point_1[0], 0.0f);
                Vector4f rp2 = new Vector4f(point_2[2], point_2[1], point_2[0], 0.0f);
                Vector4f rp3 = new Vector4f(point_3[2], point_3[1], point_3[0], 0.0f);
                Vector4f resultYZ = Process_Triangle(rp1, rp2, rp3, plane_id);

                reverted_fp = new Vector4f(resultYZ[2], resultYZ[1], resultYZ[0], 0.0f);
            }
            else
            {

                // A vertical plane (for one, two corners that share X and Y) has a normal with no Z
                // component. Swapping Y and Z moves the plane out of that case before projecting.
                if (H.Normal[2] == 0f ||
                  (point_1[0] == point_2[0] && point_1[1] == point_2[1]) ||
                  (point_1[0] == point_3[0] && point_1[1] == point_3[1]) ||
                   (point_2[0] == point_3[0] && point_2[1] == point_3[1]))
                {
                    /// Vertical plane XZ invariant
                    Vector4f rp1 = new Vector4f(point_1[0], point_1[2], point_1[1], 0.0f);
                    Vector4f rp2 = new Vector4f(point_2[0], point_2[2], point_2[1], 0.0f);
                    Vector4f rp3 = new Vector4f(point_3[0], point_3[2], point_3[1], 0.0f);
                    Vector4f resultXZ = Process_Triangle(rp1, rp2, rp3, plane_id);

                    reverted_fp = new Vector4f(resultXZ[0], resultXZ[2], resultXZ[1], 0.0f);
                }
                else if ((point_1[0] == point_2[0] && point_1[2] == point_2[2]) ||
                  (point_1[0] == point_3[0] && point_1[2] == point_3[2]) ||
                   (point_2[0] == point_3[0] && point_2[2] == point_3[2]))
                {
                    /// The plane is vertical YX invariant 
                    Vector4f rp1 = new Vector4f(point_1[0], point_1[1], point_1[2], 0.0f);
                    // This branch and the next keep the axis order. They only rebuild the corners
                    // with W set to 0 before making the same call as the last branch.
                    Vector4f rp2 = new Vector4f(point_2[0], point_2[1], point_2[2], 0.0f);
                    Vector4f rp3 = new Vector4f(point_3[0], point_3[1], point_3[2], 0.0f);
                    Vector4f resultXY =
                        Process_Triangle(rp1, rp2, rp3, plane_id);

                    reverted_fp = new Vector4f(resultXY[0], resultXY[1], resultXY[2], 0.0f);
                }
                else if ((point_1[1] == point_2[1] && point_1[2] == point_2[2]) ||
                  (point_1[1] == point_3[1] && point_1[2] == point_3[2]) ||
                   (point_2[1] == point_3[1] && point_2[2] == point_3[2]))
                {
                    /// Vertical plane XY
                    Vector4f rp1 = new Vector4f(point_1[0], point_1[1], point_1[2], 0.0f);
                    Vector4f rp2 = new Vector4f(point_2[0], point_2[1], point_2[2], 0.0f);
                    Vector4f rp3 = new Vector4f(point_3[0], point_3[1], point_3[2], 0.0f);
                    Vector4f resultXY = Process_Triangle(rp1, rp2, rp3, plane_id);

                    reverted_fp = new Vector4f(resultXY[0], resultXY[1], resultXY[2], 0.0f);
                }
                else
                {
                    // A tilted plane whose normal has a nonzero Z goes straight to the projection.
                    reverted_fp = Process_Triangle(point_1, point_2, point_3, plane_id);
                }
            }

            return reverted_fp;
        }


        /// <summary>
        /// Rotates p2 - p1 by -60 degrees in XY and adds the result to p1. This gives the third
        /// corner of an equilateral triangle on side p1p2, to the right of the direction from p1 to
        /// p2. Example: p1 at the origin and p2 at (1, 0) give (0.5, -0.866). Z is ignored, which
        /// suits projected points, whose Z is 0.
        /// </summary>
        static Vector4f Find_ExternalPoint(Vector4f p1, Vector4f p2)
        {
            Vector4f d = Vector4f.Subtract(p2, p1);
            float v_m = d.Magnitude;
            float dx1 = d[0] * (float)System.Math.Cos(-(float)System.Math.PI / 3.0f) - d[1] * (float)System.Math.Sin(-(float)System.Math.PI / 3.0f);
            float dy1 = d[1] * (float)System.Math.Cos(-(float)System.Math.PI / 3.0f) + d[0] * (float)System.Math.Sin(-(float)System.Math.PI / 3.0f);
            Vector4f dir1 = new Vector4f(dx1, dy1, 0.0f, 0.0f);
            dir1.Normalize();
            dir1.Scale(v_m);
            Vector4f p3 = Vector4f.Add(p1, dir1);

            return p3;
        }

        static float[] Test_Fermat_Point(Vector4f v_1, Vector4f v_2, Vector4f v_3, Vector4f Fermat_point)
        {
            Vector4f D1 = new Vector4f();
            Vector4f D2 = new Vector4f();
            Vector4f D3 = new Vector4f();

            D1 = Vector4f.Subtract(v_1, Fermat_point);
            D2 = Vector4f.Subtract(v_2, Fermat_point);
            D3 = Vector4f.Subtract(v_3, Fermat_point);

            D1.Normalize();
            D2.Normalize();
            D3.Normalize();

            float[] angles = new float[3];
            angles[0] = D1.DotProduct(D2);
            angles[1] = D2.DotProduct(D3);
            angles[2] = D3.DotProduct(D1);


            return angles;
        }

        /// <summary>
        /// Builds the 2x2 system t*dir1 - s*dir2 = p2 - p1 in the top-left of an identity 4x4. This
        /// makes the solver's first unknown the parameter along dir1. mt is indexed [column, row],
        /// as MatrixImmutable(float[,]) reads it, so mt[0, *] is the dir1 column and mt[1, *] the
        /// -dir2 column. Parallel directions leave the block singular.
        /// </summary>
        static float[,] Define_Matrix_To_Solve(Vector4f v_dir1, Vector4f v_dir2)
        {
            float[,] mt = new float[4, 4];
            // The unused rows and columns hold the identity and the right-hand side has zero Z and
            // W, so the extra unknowns come out 0 and only the top-left block matters.
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    if (j != i) mt[i, j] = 0.0f;
                    else
                        mt[i, j] = 1.0f;
                }
            }
            mt[0, 0] = v_dir1[0];
            mt[0, 1] = v_dir1[1];

            mt[1, 0] = -1 * v_dir2[0];
            mt[1, 1] = -1 * v_dir2[1];
            return mt;
        }
        /// <summary>
        /// Right-hand side p2 - p1 of the line-intersection system, in XY only.
        /// </summary>
        static Vector4f Define_IndependentVector(Vector4f v1, Vector4f v2)
        {
            return new Vector4f(v2[0] - v1[0], v2[1] - v1[1], 0.0f, 0.0f);

        }
        /// <summary>
        /// Solves p1 + t*dir1 = p2 + s*dir2 by LU decomposition. The result holds t and then s.
        /// </summary>
        static Vector4fImmutable Find_Intersection_Parameters(Vector4f p1, Vector4f p2, Vector4f dir1, Vector4f dir2)
        {
            float[,] mt = Define_Matrix_To_Solve(dir1, dir2);
            Vector4fImmutable i_v = new Vector4fImmutable(Define_IndependentVector(p1, p2));
            MatrixImmutable m = new MatrixImmutable(mt);
            MatrixImmutable lu = m.LU_Decompose();
            return lu.SolveSystem(i_v);
        }
        /// <summary>
        /// Only t is used: the crossing is p1 + t*dir1 in the projected plane, with Z and W left at
        /// 0.
        /// </summary>
        static Vector4f Find_Fermat_proj(Vector4f p1, Vector4f dir1, Vector4fImmutable i_params)
        {
            float p_1 = i_params[0];
            Vector4f p;
            p = new Vector4f();
            p[0] = p1[0] + p_1 * dir1[0];
            p[1] = p1[1] + p_1 * dir1[1];
            p[2] = 0.0f;
            p[3] = 0.0f;
            return p;
        }

        /// <summary>
        /// Checks Z first, then Y, then X, so a triangle sharing more than one coordinate gets the
        /// lowest matching id. 3 means no coordinate is shared.
        /// </summary>
        static int Assign_plane_identifier(Vector4f v_1, Vector4f v_2, Vector4f v_3)
        {

            if (v_1[2] == v_2[2] && v_1[2] == v_3[2])
            {
                return 0;

            }
            else if (v_1[1] == v_2[1] && v_1[1] == v_3[1])
            {
                return 1;

            }
            if (v_1[0] == v_2[0] && v_1[0] == v_3[0])
            {
                return 2;

            }
            else
            {
                return 3;

            }
        }

        static Vector4f Process_Triangle(Vector4f v1, Vector4f v2, Vector4f v3, int plane_id)
        {
            Plane H = new Plane(v1, v2, v3);

            Vector4f normal_v = H.Normal;
            Vector4f p_0 = new Vector4f();
            // The centroid becomes the 2D origin, and the inverse projection adds it back.
            p_0[0] = (v1[0] + v2[0] + v3[0]) / 3.0f;
            p_0[1] = (v1[1] + v2[1] + v3[1]) / 3.0f;
            p_0[2] = (v1[2] + v2[2] + v3[2]) / 3.0f;
            p_0[3] = 0.0f;
            float a3 = H.Normal[0];
            float b3 = H.Normal[1];
            float c3 = H.Normal[2];

            // The plane is written as z = A*x + B*y + const by dividing by the normal's Z. For a
            // horizontal plane A and B are 0, which gives A3 = C3 = 1 and B3 = 0, so the
            // projection is just a shift to the centroid.
            float A = -1 * a3 / c3;
            float B = -1 * b3 / c3;

            // A3, B3 and C3 factor the plane's metric (1+A², AB, 1+B²), so distances between
            // projected points equal the 3D distances. This is what lets the equilateral
            // construction run in 2D.
            float A3 = (float)System.Math.Sqrt(1.0 + A * A);
            float B3 = (A * B) / (float)System.Math.Sqrt(1.0 + A * A);
            float C3 = (float)System.Math.Sqrt(1.0 + A * A + B * B) / (float)System.Math.Sqrt(1.0 + A * A);



            // Transform to vertical 3D
            Vector4f t_v1 = Point_XYProjection(v1, p_0, A3, B3, C3);
            Vector4f t_v2 = Point_XYProjection(v2, p_0, A3, B3, C3);
            Vector4f t_v3 = Point_XYProjection(v3, p_0, A3, B3, C3);


            Plane H2 = new Plane(t_v1, t_v2, t_v3);

            Vector4f normal_v2 = H2.Normal;


            // A normal with Z equal to -1 means clockwise winding. Swapping two corners makes the
            // -60 degree rotation push each equilateral point outward, not inward.
            if (normal_v[2] < 0f ||
                    normal_v2[2] < 0f)
            {
                Vector4f temp_vec = new Vector4f();
                temp_vec[0] = t_v2[0];
                temp_vec[1] = t_v2[1];
                temp_vec[2] = t_v2[2];
                temp_vec[3] = t_v2[3];

                t_v2[0] = t_v3[0];
                t_v2[1] = t_v3[1];
                t_v2[2] = t_v3[2];
                t_v2[3] = t_v3[3];

                t_v3[0] = temp_vec[0];
                t_v3[1] = temp_vec[1];
                t_v3[2] = temp_vec[2];
                t_v3[3] = temp_vec[3];
            }

            Vector4f p1 = Find_ExternalPoint(t_v1, t_v2);
            Vector4f p2 = Find_ExternalPoint(t_v2, t_v3);
            Vector4f p3 = Find_ExternalPoint(t_v3, t_v1);


            // Lines from each apex to the corner opposite its side. The Fermat point is where they
            // cross, and p1_p is also the direction used to rebuild that point.
            Vector4f p1_p = Vector4f.Subtract(t_v3, p1);
            Vector4f p2_p = Vector4f.Subtract(t_v1, p2);

            Vector4fImmutable i_params = Find_Intersection_Parameters(p1, p2,
                                            p1_p, p2_p);

            Vector4f f_xy_point = Find_Fermat_proj(p1, p1_p, i_params);

            return Point_Inverse_XYProjection(f_xy_point, p_0,
                                 A3, B3, C3, A, B);

        }

        /// <summary>
        /// Maps a point in the plane to 2D as x' = A3*dx + B3*dy and y' = C3*dy, with dx and dy
        /// measured from the centroid.
        /// </summary>
        static Vector4f Point_XYProjection(Vector4f p, Vector4f p0,
                                                float a, float b, float c)
        {
            Vector4f p_;
            p_ = new Vector4f();
            p_[0] = a * (p[0] - p0[0]) + b * (p[1] - p0[1]);
            p_[1] = c * (p[1] - p0[1]);
            p_[2] = 0.0f;
            p_[3] = 0.0f;
            return p_;
        }
        /// <summary>
        /// Undoes Point_XYProjection for dx and dy, then rebuilds Z from the plane equation with
        /// slopes A and B.
        /// </summary>
        static Vector4f Point_Inverse_XYProjection(Vector4f p, Vector4f p0,
                                float a1, float b1, float c1, float a2, float b2)
        {
            Vector4f p_0;
            p_0 = new Vector4f();
            p_0[0] = p0[0] + (1.0f / a1) * p[0] - b1 / (a1 * c1) * p[1];
            p_0[1] = p0[1] + (1.0f / c1) * p[1];
            p_0[2] = p0[2] + (a2) * (p_0[0] - p0[0]) + b2 * (p_0[1] - p0[1]);
            p_0[3] = 0.0f;
            return p_0;
        }

        /// <summary>
        /// Rejects the triangle when any corner angle has a cosine below -0.35, about 110 degrees.
        /// Above 120 degrees the Fermat point is that corner, and the outward-triangle construction
        /// no longer finds it.
        /// </summary>
        public static bool CheckValidPoints(Vector4f p1, Vector4f p2, Vector4f p3)
        {
            var a = p2 - p1;
            a.Normalize();
            var b = p3 - p1;
            b.Normalize();
            if (b.DotProduct(a) < -0.35f) return false;
            var c = p3 - p2;
            c.Normalize();
            // -a points from p2 to p1, so -a·c is the cosine at p2. b·c is the cosine at p3, since
            // both vectors point into p3.
            if (-a.DotProduct(c) < -0.35f) return false;
            if (b.DotProduct(c) < -0.35f) return false;

            return true;

        }

    }
}
