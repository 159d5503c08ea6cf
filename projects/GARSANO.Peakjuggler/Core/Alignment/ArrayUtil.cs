/*
 * Joins array elements into one comma-separated string, each formatted with an optional format
 * suffix.
 */
using System.Text;

namespace GARSANO.Peakjuggler.Core.Alignment
{
    public static class ArrayUtil
    {
        public static string ToString<T>(T[] array, string format = "")
        {
            var sb = new StringBuilder();
            // The suffix goes right after the index, so ":D3" gives "{0:D3}" and {7, 42} renders
            // as "007, 042"; an empty array gives an empty string.
            string myFormat = "{0" + format + "}";
            for (int i = 0; i < array.Length; i++)
            {
                if (i < (array.Length - 1))
                {
                    sb.AppendFormat(myFormat + ", ", array[i]);
                }
                else
                {
                    sb.AppendFormat(myFormat, array[i]);
                }
            }
            return sb.ToString();
        }
    }
}
