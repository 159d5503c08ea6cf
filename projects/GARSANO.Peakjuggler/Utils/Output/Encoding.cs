/*
 * Packs lists of numbers into Base64 text and unpacks Base64 text or raw bytes back into lists of
 * doubles. Each value is stored in the byte order BitConverter uses on the running machine.
 * Doubles use 8 bytes per value and singles use 4. Every decoder also writes its first value to
 * the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARSANO.Peakjuggler.Utils.Output
{
    public static class Encoding
    {
        public static string Base64Encode(this List<double> items)
        {
            // A null list gives an empty string. Decoding that string returns an empty list, so
            // null and empty lists come back the same.
            if (items == null)
            {
                return string.Empty;
            }

            // Three items give 24 bytes, which is 32 Base64 characters.
            var bytes = new byte[items.Count * 8];
            for (int i = 0; i < items.Count; i++)
            {
                var itemBytes = BitConverter.GetBytes(items[i]);
                for (int j = 0; j < itemBytes.Length; j++)
                {
                    bytes[i*8 + j] = itemBytes[j];
                }
            }
            return Convert.ToBase64String(bytes);
        }

        public static string Base64Encode(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static string Base64Encode(this List<float> items)
        {
            // Floats are widened to doubles, so this output has 8 bytes per value and must be read
            // back with the 64-bit decoders.
            return Base64Encode(items.Select(q => (double) q).ToList());
        }

        public static List<double> Base64Decode(this string base64EncodedData)
        {
            var bytes = Convert.FromBase64String(base64EncodedData);
            // Whole doubles only: 20 bytes give 2 values, and the last 4 bytes are dropped.
            var bits = new double[bytes.Length / 8]; // 64 bit floats
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = BitConverter.ToDouble(bytes, i*8);
            }

            // With fewer than 8 bytes the array is empty and nothing is printed.
            if (bits.Length > 0) Console.WriteLine(bits[0]);

            return new List<double>(bits);
        }

        public static List<double> Base64DecodeWith32BitPrecision(this byte[] bytes)
        {
            // Each 4-byte single is widened to double. Fewer than 4 bytes prints nothing below.
            var bits = new double[bytes.Length / 4]; // 32 bit floats
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = BitConverter.ToSingle(bytes, i * 4);
            }

            if (bits.Length > 0) Console.WriteLine(bits[0]);

            return new List<double>(bits);
        }

        public static List<double> Base64Decode(this byte[] base64EncodedBytes)
        {
            // Takes raw bytes that are already decoded, not Base64 text.
            var bits = new double[base64EncodedBytes.Length / 8]; // 64 bit floats
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = BitConverter.ToDouble(base64EncodedBytes, i * 8);
            }

            if (bits.Length > 0) Console.WriteLine(bits[0]);

            return new List<double>(bits);
        }

        public static List<double> Base64DecodeWith32BitPrecision(this string base64EncodedData)
        {
            var bytes = Convert.FromBase64String(base64EncodedData);
            var bits = new double[bytes.Length / 4]; // 32 bit floats
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = BitConverter.ToSingle(bytes, i * 4);
            }

            if (bits.Length > 0) Console.WriteLine(bits[0]);

            return new List<double>(bits);
        }

        public static List<double> Base32Decode(this string base32EncodedData)
        {
            // Goes through the Base64 decoder and reads 8-byte doubles, so it returns the same
            // values as Base64Decode for the same text.
            var bytes = Convert.FromBase64String(base32EncodedData);
            var bits = new double[bytes.Length / 8]; // 64-bit floats
            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = BitConverter.ToDouble(bytes, i * 8);
            }

            if (bits.Length > 0) Console.WriteLine(bits[0]);

            return new List<double>(bits);
        }
    }
}
