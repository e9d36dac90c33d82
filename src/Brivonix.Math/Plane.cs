/*
 * Stores a plane as one Vector4f holding the unit normal in x, y, z and the distance from the
 * origin along that normal in w. It measures signed distances and segment crossings against that
 * vector.
 */
using System;

namespace Brivonix.Math
{
    public class Plane
    {
        private Vector4f plane;
        public Vector4f Normal { get { return new Vector4f(plane[0], plane[1], plane[2], 0.0f); } }
        public float Distance { get { return plane[3]; } }
        public Plane(Vector4f p0, Vector4f p1, Vector4f p2)
        {
            Vector4f U = p1 - p0;
            Vector4f V = p2 - p0;
            Vector4f normal = Vector4f.Cross(U, V);
            normal.Normalize();
            plane = normal;
            plane[3] = p0.DotProduct(normal);
        }
        /// <summary>
        /// n is not copied. The caller's vector gets w set to 0 and is normalized, and because
        /// plane refers to the same object it then receives the distance in w.
        /// </summary>
        public Plane(Vector4f n, Vector4f p0)
        {
            Vector4f normal = n;
            normal[3] = 0f;
            normal.Normalize();
            plane = normal;
            plane[3] = p0.DotProduct(normal);
        }
        public float DistanceTo(Vector4f point)
        { 
            // For a point with w = 0 this is n·p - d, which is positive on the side the normal
            // points to.
            return (point.DotProduct(plane) - plane[3]);
        }
        /// <summary>
        /// Returns the fraction of the way from a to b where the line meets the plane, or null when
        /// the segment is parallel to it. For example, plane z = 0 with a = (0,0,2) and b =
        /// (0,0,-2) gives (-2 / -1) / 4 = 0.5.
        /// </summary>
        public float? CrossesAt(Vector4f a, Vector4f b)
        {
            Vector4f R = b - a;
            float distance = R.Magnitude;
            R.Normalize();
            float dotRTheta = R.DotProduct(plane) ;
            if (dotRTheta == 0f)
            {
                return null;
            }
            else
            {
                return (-DistanceTo(a) / dotRTheta) / distance;
            }
        }
        /// <summary>
        /// All three vectors go to the three-point constructor as points, and all of them lie in z
        /// = 0.
        /// </summary>
        public static Plane XY()
        {
            Vector4f normal = new Vector4f(1f, 0f, 0f, 0f);
            Vector4f p0 = new Vector4f(0f, 0f, 0f, 0f);
            Vector4f p1 = new Vector4f(0f, 1f, 0f, 0f);
            return new Plane(normal,p0,p1);
        }
        public static Plane YZ()
        {
            Vector4f normal = new Vector4f(0f, 0f, 1f, 0f);
            Vector4f p0 = new Vector4f(0f, 0f, 0f, 0f);
            Vector4f p1 = new Vector4f(0f, 1f, 0f, 0f);
            return new Plane(normal, p0, p1);
        }
        public static Plane XZ()
        {
            Vector4f normal = new Vector4f(1f, 0f, 0f, 0f);
            Vector4f p0 = new Vector4f(0f, 0f, 0f, 0f);
            Vector4f p1 = new Vector4f(0f, 0f, 1f, 0f);
            return new Plane(normal, p0, p1);
        }
    }
}
