/*
 * Converts numeric lists to and from Base64 text by packing each value as raw BitConverter bytes
 * in machine byte order. Doubles take 8 bytes and floats take 4. The encoders always write 8-byte
 * doubles, float lists included, so their output matches the 8-byte decoders. The 32-bit decoders
 * read data packed as 4-byte floats and widen each one to double.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Utils.Output
{
    public static class Encoding
    {
        public static string Base64Encode(this List<double> items)
        {
            // Null input gives an empty string rather than throwing.
            if (items == null)
            {
                return string.Empty;
            }
            // Each double takes 8 bytes at offset i * 8; 3 values make 24 bytes, or 32 Base64
            // characters.
            var buffer = new byte[items.Count * 8];

            for (var i = 0; i < items.Count; i++)
            {
                var b = BitConverter.GetBytes(items[i]);

                for (var j = 0; j < b.Length; j++)
                {
                    buffer[i * 8 + j] = b[j];
                }
            }

            return Convert.ToBase64String(buffer);
        }


        public static string Base64Encode(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static string Base64Encode(this List<float> items)
        {
            // Floats are widened first, so each still takes 8 bytes and decodes with Base64Decode,
            // not with the 32-bit variants.
            return Base64Encode(items.Select(q => (double)q).ToList());
        }

        /// <summary>
        /// Trailing bytes that do not fill a whole double are ignored. Input shorter than 8 bytes
        /// gives an empty list.
        /// </summary>
        public static List<double> Base64Decode(this string base64EncodedData)
        {
            // Invalid Base64 makes Convert.FromBase64String throw a FormatException.
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            // Integer division truncates, so 20 bytes give 2 doubles.
            var result = new double[base64EncodedBytes.Length / 8];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToDouble(base64EncodedBytes, i * 8);
            }

            if (result.Length > 0) Console.WriteLine(result[0]);

            return new List<double>(result);
        }


        /// <summary>
        /// Reads 4-byte floats and widens them to double; input shorter than 4 bytes gives
        /// an empty list.
        /// </summary>
        public static List<double> Base64DecodeWith32BitPrecision(this byte[] bytes)
        {
            // Example: 10 bytes give 2 floats, read from offsets 0 and 4.
            var result = new double[bytes.Length / 4];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToSingle(bytes, i * 4);
            }

            if (result.Length > 0) Console.WriteLine(result[0]);
            return new List<double>(result);
        }


        /// <summary>
        /// Same as the string overload but starts from already decoded bytes.
        /// </summary>
        public static List<double> Base64Decode(this byte[] base64EncodedBytes)
        {
            var result = new double[base64EncodedBytes.Length / 8];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToDouble(base64EncodedBytes, i * 8);
            }

            if (result.Length > 0) Console.WriteLine(result[0]);

            return new List<double>(result);
        }


        public static List<double> Base64DecodeWith32BitPrecision(this string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);

            // Integer division by 4 drops trailing bytes, so 9 bytes give 2 values.
            var result = new double[base64EncodedBytes.Length / 4];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToSingle(base64EncodedBytes, i * 4);
            }

            if (result.Length > 0) Console.WriteLine(result[0]);

            return new List<double>(result);
        }


        /// <summary>
        /// Decodes Base64 text into 4-byte floats exactly as Base64DecodeWith32BitPrecision(string)
        /// does.
        /// </summary>
        public static List<double> Base32Decode(this string base32EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base32EncodedData);
            var result = new double[base64EncodedBytes.Length / 4];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToSingle(base64EncodedBytes, i * 4);
            }

            if (result.Length > 0) Console.WriteLine(result[0]);

            return new List<double>(result);
        }
    }
}
