/******************************************************************/
/*                     AUXILIARY FUNCTIONS                        */
/* Esta solução consiste em várias funções consideradas úteis     */
/* ao longo do desenvolvimento de vários programas.               */
/* Pode ser inserida em qualquer projeto da seguinte forma:       */
/* 1- Adicionar referência à DLL;                                 */
/* 2- Adicionar "using AuxiliaryFunctions;" ao início do código;  */
/* 3- Adicionar "using AuxiliaryFunctions.(área funcional);"      */
/*     onde área funcional deverá ser "Convert";                  */
/*                                                                */
/******************************************************************/

namespace AuxiliaryFunctions
{
    using System;
    using System.Threading;

    public static class ExtensionMethods
    {
        /// <summary>
        /// Swaps two slots in place through a temporary. If either index is out of range, the
        /// exception comes from a read before any write, so the array is left unchanged. Equal
        /// indices leave it as it was.
        /// </summary>
        public static void SwapElements<T>(this T[] array, int index1, int index2)
        {
            T helper;

            helper = array[index1];
            array[index1] = array[index2];
            array[index2] = helper;
        }

        /// <summary>
        /// Wraps long.TryParse so a failed parse, including null or text outside the Int64 range,
        /// comes back as null instead of through an out flag. It uses the current culture and
        /// integer number style, for example "-42" gives -42 and "4.2" gives null.
        /// </summary>
        public static long? TryParseInt64(this string text)
        {
            long value;

            if (long.TryParse(text, out value))
                return value;
            return null;
        }
    }

    public static class AuxMath
    {
        /// <summary>
        /// The lower bound is tested first, so if minValue is above maxValue, any input below
        /// minValue still returns minValue. For example, LimitValue(15, 0, 10) returns 10 and
        /// LimitValue(-3, 0, 10) returns 0.
        /// </summary>
        public static T LimitValue<T>(T comparableValue, T minValue, T maxValue) where T : IComparable
        {
            T value;

            if (comparableValue.CompareTo(minValue) < 0)
                value = minValue;
            else
                if (comparableValue.CompareTo(maxValue) > 0)
                value = maxValue;
            else
                value = comparableValue;
            return value;
        }

        public static double AverageIgnoringOutliers(double[] array, double outliersFraction, bool allowSortingOfArray)
        {
            double[] sortedArray;     // Cópia do array original, cujos valores estão ordenados por ordem crescente
            int numberOfOutliers;     // Número de outliers a ignorar
            int numberOfValues;       // Número de valores a usar no cálculo da média
            double sum = 0;           // Somatório dos valores não considerados outliers

            // When sorting is allowed, the caller's own array is sorted in place and stays sorted
            // afterwards. Otherwise a copy is sorted, which costs an extra array.
            if (allowSortingOfArray)
                sortedArray = array;
            else
            {
                sortedArray = new double[array.Length];
                Array.Copy(array, sortedArray, array.Length);
            }
            Array.Sort(sortedArray);
            // The cast truncates toward zero, and the same count is dropped from each end. For
            // example, 10 values with fraction 0.15 give 1 outlier per side, so the 8 middle
            // values are averaged.
            numberOfOutliers = (int)(outliersFraction * array.Length);
            numberOfValues = array.Length - 2 * numberOfOutliers;
            for (int i = numberOfOutliers; i < numberOfOutliers + numberOfValues; i++)
                sum += sortedArray[i];
            // If no values remain, such as with an empty array or fraction 0.5 on 4 values, the
            // loop adds nothing and 0/0 yields NaN.
            return sum / numberOfValues;
        }

        public static double PerformLinearInterpolation(int x, int x0, int f0, int x1, int f1)
        {
            double index_x0_x = (x - x0);
            double index_x0_x1 = (x1 - x0);
            double output = f0;

            // Returns f0 unchanged when x equals x0 or when x1 equals x0, which also avoids
            // dividing by zero. For example, x=5, x0=0, f0=10, x1=10, f1=20 gives a slope of 1,
            // times 5, for a result of 15.
            if (index_x0_x != 0 && index_x0_x1 != 0)
                output += Math.Round(((double)(f1 - f0) / (double)(x1 - x0)) * (x - x0));
            return output;
        }
    }

    public static class Memory
    {
        public static Array CreateArrayAndForceMemoryAllocation(Type T, params int[] lengths)
        {
            Array newArray;

            // Creates an array of any element type and rank, with one length per dimension.
            newArray = Array.CreateInstance(T, lengths);
            // newArray.Length is the total element count across all dimensions, so every element
            // is written with its default value.
            Array.Clear(newArray, 0, newArray.Length);
            return newArray;
        }
    }

    public static class Termination
    {
        public static void SafeDispose<T>(ref T disposableObject) where T : IDisposable
        {
            if (disposableObject != null)
            {
                disposableObject.Dispose();
                // Resetting the caller's variable through ref makes a second call skip Dispose.
                // For a non-nullable struct, the null check never fails, so Dispose runs on every
                // call.
                disposableObject = default(T);
            }
        }

        /// <summary>
        /// Waits up to timeout milliseconds for the thread to finish. It returns true only when the
        /// wait ran out and the thread was aborted, and false when the thread ended in time or was
        /// null. The caller's reference is cleared either way.
        /// </summary>
        public static bool TerminateThread(ref Thread thread, int timeout)
        {
            bool successfulTermination = true;

            if (thread != null)
            {
                successfulTermination = thread.Join(timeout);
                if (!successfulTermination)
                {
                    // Gives an audible 500 Hz tone for 2000 ms before the abort. Console.Beep
                    // blocks for that time.
                    Console.Beep(500, 2000);
                    thread.Abort();
                }
                thread = null;
            }
            return !successfulTermination;
        }
    }
}
