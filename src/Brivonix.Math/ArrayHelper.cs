/*
 * Two small array helpers: one copies the leading xMax by yMax block of a 2D float array into a
 * new array of exactly that size, so toCopy must be at least that large, and the other returns 0,
 * 1, ..., length-1.
 */
using System;

namespace Brivonix.Math
{
    static class ArrayHelper
    {
        public static float[,] CopyArray(float[,] toCopy, int xMax, int yMax)
        {
            float[,] toReturn = new float[xMax, yMax];

            for (int i = 0; i < xMax; ++i)
            {
                for (int j = 0; j < yMax; ++j)
                {
                    toReturn[i, j] = toCopy[i, j];
                }
            }

            return toReturn;
        }

        public static int[] CreateSequentialIntArray(int length)
        {
            int[] toReturn = new int[length];

            for (int i = 0; i < length; ++i)
            {
                toReturn[i] = i;
            }
            return toReturn;
        }
    }
}
