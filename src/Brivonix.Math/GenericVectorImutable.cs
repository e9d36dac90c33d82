/*
 * A read-only indexed wrapper over its own copy of the input array, so later writes to the
 * caller's array don't show through. The hash XORs the element hashes, with nulls counting as 0,
 * so element order doesn't change it.
 */
using System;


namespace Brivonix.Math
{
    public class GenericVectorImutable<U>
    {
        
        U [] data;

        public GenericVectorImutable(U [] inputData)
        {
            data = new U[inputData.Length];
            Array.Copy(inputData, data, inputData.Length);
        }

        public U this[int index]
        {
            get
            {
                return data[index];
            }
        }

        public override int GetHashCode()
        {
            int val = 0;
            for (int i = 0; i < data.Length; ++i)
            {
                val ^= data[i]?.GetHashCode() ?? 0;
            }

            return val;
        }
    }
}
