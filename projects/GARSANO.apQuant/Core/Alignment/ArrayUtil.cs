/*
 * Joins array elements with ", " and applies an optional format suffix to every element. An empty
 * array gives an empty string.
 */
using System.Text;

namespace GARSANO.apQuant.Core.Alignment
{

    public static class ArrayUtil
    {
        public static string ToString<T>(T[] array, string format = "")
        {
            StringBuilder sb = new StringBuilder();
            // The format is placed directly after the index, so ":F2" gives "{0:F2}". A suffix
            // without a leading ':' or ',' makes the pattern invalid, and AppendFormat then
            // throws.
            string arrayString = "{0" + format + "}";
            for (int i = 0; i < array.Length; i++)
            {
                if (i < array.Length - 1)
                {
                    sb.AppendFormat(arrayString + ", ", array[i]);
                }
                else
                {
                    sb.AppendFormat(arrayString, array[i]);
                }
            }
            return sb.ToString();
        }
    }
}
