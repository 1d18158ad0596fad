/*
 * Keeps items in a growing list of fixed-size arrays, filling the last array and appending a new
 * one when it is full. Count and the indexer turn a flat index into an array number and an offset
 * inside that array. BinarySearch walks the flat index range, so its result is meaningful only if
 * items were added in sorted order. Items can only be appended and read; nothing is removed or
 * replaced.
 */
using System;
using System.Collections.Generic;

namespace LogLib
{
    // This class is to be used when we need to keep a (big) collection of items in memory.
    // It takes significantly less memory compared to List as it stores items in arrays with a fixed (configurable)
    // number of items.
    // Since we are often dealing with tens/hundreds of millions of items, the size savings are significant.
    public class CompactList<T>
    {
        public CompactList(int numMaxElementsInArray)
        {
            mMaxNumElementsInArray = numMaxElementsInArray;
            // Starting the counter at the maximum makes the first Add allocate the first array.
            mNumElementsInLastArray = numMaxElementsInArray;
        }

        public void Add(T element)
        {
            if (mNumElementsInLastArray == mMaxNumElementsInArray)
            {
                // need to add a new array
                mArrays.Add(new T[mMaxNumElementsInArray]);
                mNumElementsInLastArray = 0;
            }
            mArrays[mArrays.Count - 1][mNumElementsInLastArray++] = element;
        }

        public int Count
        {
            get
            {
                if (mArrays.Count == 0)
                {
                    return 0;
                }
                else
                {
                    // Example: with 4 items per array, three arrays and 2 items in the last one,
                    // Count is 4*2+2 = 10.
                    return mMaxNumElementsInArray * (mArrays.Count - 1) + mNumElementsInLastArray;
                }
            }
        }

        public T this[int index]
        {
            get
            {
                // Example: with 4 items per array, index 10 gives quotient 2 and offset 10-8 = 2.
                // Indexes are not checked against Count.
                int quotient = index / mMaxNumElementsInArray;
                return mArrays[quotient][index - quotient*mMaxNumElementsInArray];
            }
        }

        public int BinarySearch(T value)
        {
            return BinarySearch(value, Comparer<T>.Default);
        }

        public int BinarySearch(T value, IComparer<T> comparer)
        {
            return BinarySearch(value, comparer.Compare);
        }

        private int BinarySearch<TSearch>(TSearch value, Func<TSearch,T, int> comparer)
        {
            if (comparer == null)
            {
                throw new ArgumentNullException("comparer");
            }
            
            int lo = 0;
            int hi = Count - 1;

            while (lo <= hi)
            {
                // Taking half the distance from lo avoids the overflow that lo+hi could cause.
                int i = lo + ((hi - lo) >> 1);
                int order = comparer(value, this[i]);

                if (order < 0)
                {
                    hi = i - 1;
                }
                else if (order > 0)
                {
                    lo = i + 1;
                }
                else
                {
                    return i;
                }
            }

            // When nothing matches, the result is the bitwise complement of the insertion point,
            // as with List<T>.BinarySearch: it is negative, and ~result is the index of the first
            // larger item.
            return ~lo;
        }

        private readonly IList<T[]> mArrays = new List<T[]>();
        private readonly int mMaxNumElementsInArray;
        private int mNumElementsInLastArray;

    }
}
