/*
 * Packs a chromatogram's time and intensity lists into small byte arrays and unpacks them again.
 * Times become consecutive differences, scaled by the largest difference into 16-bit integers and
 * grouped with a tolerant run-length code. Intensities are divided by a global scale factor,
 * rounded to Half and grouped into exact runs. Each run is stored as entries of at most 255
 * samples, and each descriptor's Encode and Decode write and read a small float header followed by
 * 3-byte entries. The joint compressor also collapses zero-intensity runs to their two edge
 * samples and drops the matching times, so both lists stay the same length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GARSANO.aqQuant.Utils.Xic
{
    /// <summary>
    ///     Efficient xic compression:
    ///     - delta encoding with global quantization and RLE
    ///     - incensity: foat16 encoding with global scaling and RLE
    /// 
    ///     Using the lossy Half type.
    /// </summary>
    internal static class BinaryReaderExtensions
    {
        /// <summary>
        /// Reads exactly the two bytes that WriteHalf writes and rebuilds the Half from them.
        /// </summary>
        public static Half ReadHalf(this BinaryReader reader)
        {
            var halfBytes = reader.ReadBytes(2);
            var hal = HalfBitConverter.ToHalf(halfBytes);
            return hal;
        }
    }

    internal static class BinaryWriterExtensions
    {
        public static void WriteHalf(this BinaryWriter writer, Half value)
        {
            var halfBytes = HalfBitConverter.GetBytes(value);
            writer.Write(halfBytes);
        }
    }

    public static class HalfBitConverter
    {
        /// <summary>
        /// Both conversions go through BitConverter, so these two bytes follow the machine's byte
        /// order, while the other BinaryWriter fields are little-endian.
        /// </summary>
        public static byte[] GetBytes(Half input)
        {
            var bits = (ushort)Half.GetBits(input);
            return BitConverter.GetBytes(bits);
        }

        public static Half ToHalf(byte[] input)
        {
            var bits = BitConverter.ToUInt16(input, 0);
            return Half.ToHalf(bits);
        }
    }

    /// <summary>
    /// One run: Count consecutive samples sharing Value. The compressors use a byte count, so one
    /// entry covers 1 to 255 samples.
    /// </summary>
    public struct RleEntry<TCount, TValue>
    {
        public TCount Count;
        public TValue Value;

        public RleEntry(TCount count, TValue value)
        {
            Count = count;
            Value = value;
        }
    }

    public class XicCompressedIntensityDescriptor
    {
        public XicCompressedIntensityDescriptor(float scaleFactor, List<RleEntry<byte, Half>> rleEntries)
        {
            ScalingFactor = scaleFactor;
            Intervals = rleEntries;
        }

        public float ScalingFactor { get; }
        public List<RleEntry<byte, Half>> Intervals { get; }

        /// <summary>
        /// Number of samples the entries expand to, summing each byte count as an int.
        /// </summary>
        public int TotalCount => Intervals.Count == 0 ? 0 : Intervals.Sum(x => x.Count);

        /// <summary>
        /// Layout: a 4-byte scaling factor, then for each entry one count byte and two Half bytes.
        /// No entries yields an empty array rather than a lone header.
        /// </summary>
        public byte[] Encode() // Compress to minimal descriptor
        {
            if (Intervals.Count == 0) return Array.Empty<byte>();

            using var memoryStream = new MemoryStream();

            using var writer = new BinaryWriter(memoryStream);

            writer.Write(ScalingFactor);
            Intervals.ForEach(x =>
            {
                writer.Write(x.Count);
                writer.WriteHalf(x.Value);
            });
            writer.Flush();

            var byteArray = memoryStream.ToArray();
            return byteArray;
        }

        /// <summary>
        /// Reads entries until the stream ends, so the data must be 4 bytes plus a multiple of 3.
        /// An empty array decodes to scale 1 with no entries, the same as compressing an empty
        /// list.
        /// </summary>
        public static XicCompressedIntensityDescriptor Decode(byte[] data)
        {
            if (data.Length == 0) return new XicCompressedIntensityDescriptor(1, new List<RleEntry<byte, Half>>());

            using var memoryStream = new MemoryStream(data);

            using var reader = new BinaryReader(memoryStream);

            var scalingFactor = reader.ReadSingle();

            var rleEntries = new List<RleEntry<byte, Half>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var count = reader.ReadByte();
                var value = reader.ReadHalf();

                rleEntries.Add(new RleEntry<byte, Half>(count, value));
            }

            return new XicCompressedIntensityDescriptor(scalingFactor, rleEntries);
        }
    }

    public class XicCompressedTimeDescriptor
    {
        public XicCompressedTimeDescriptor(float startTime, float deltaScale, List<RleEntry<byte, short>> rleEntries)
        {
            StartTime = startTime;
            DeltaScale = deltaScale;
            Intervals = rleEntries;
        }

        public float DeltaScale { get; }
        public float StartTime { get; }

        public List<RleEntry<byte, short>> Intervals { get; }

        public int TotalCount => Intervals.Count == 0 ? 0 : Intervals.Sum(x => x.Count);

        /// <summary>
        /// Layout: start time and delta scale as 4-byte floats, then for each entry one count byte
        /// and a 2-byte short. No entries yields an empty array.
        /// </summary>
        public byte[] Encode() // Compress to minimal descriptor
        {
            if (Intervals.Count == 0) return Array.Empty<byte>();

            using var memoryStream = new MemoryStream();

            using var writer = new BinaryWriter(memoryStream);

            writer.Write(StartTime);
            writer.Write(DeltaScale);
            Intervals.ForEach(x =>
            {
                writer.Write(x.Count);
                writer.Write(x.Value);
            });
            writer.Flush();

            var byteArray = memoryStream.ToArray();
            return byteArray;
        }

        /// <summary>
        /// The data must be 8 bytes plus a multiple of 3; empty input gives start 0, scale 0 and no
        /// entries.
        /// </summary>
        public static XicCompressedTimeDescriptor Decode(byte[] data)
        {
            if (data.Length == 0) return new XicCompressedTimeDescriptor(0, 0, new List<RleEntry<byte, short>>());

            using var memoryStream = new MemoryStream(data);

            using var reader = new BinaryReader(memoryStream);

            var startTime = reader.ReadSingle();
            var deltaScale = reader.ReadSingle();

            var rleEntries = new List<RleEntry<byte, short>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var count = reader.ReadByte();
                var value = reader.ReadInt16();

                rleEntries.Add(new RleEntry<byte, short>(count, value));
            }

            return new XicCompressedTimeDescriptor(startTime, deltaScale, rleEntries);
        }
    }

    public static class XicCompressor
    {
        /// <summary>
        /// Each entry's Half is multiplied back by the global scale and repeated Count times; for
        /// example, scale 2 and entry (3, 1000) yield 2000 three times.
        /// </summary>
        public static List<float> DecompressIntensity(XicCompressedIntensityDescriptor descriptor)
        {

            var scale = descriptor.ScalingFactor;

            var recovered = new List<float>();
            foreach (var interval in descriptor.Intervals)
            {
                var factor = (float)(interval.Value * scale);
                for (var i = 0; i < interval.Count; i++)
                {
                    recovered.Add(factor);
                }
            }

            return recovered;
        }

        public static List<float> DecompressTime(XicCompressedTimeDescriptor descriptor)
        {
            var time = descriptor.StartTime;

            // Stored shorts are fractions of the largest delta times 32767, so this factor turns
            // them back into time units.
            var deltaMultiplier = descriptor.DeltaScale / 32767;

            var recovered = new List<float>();

            foreach (var interval in descriptor.Intervals)
            {
                var count = interval.Count;
                var value = interval.Value * deltaMultiplier;

                for (var i = 0; i < count; i++)
                {
                    // Every sample adds its run's delta to the running time, so the first sample's
                    // stored 0 delta reproduces StartTime. For example, start 10, scale 0.5 and
                    // entries (1,0),(3,32767) give 10, 10.5, 11, 11.5.
                    time += (float)value;
                    recovered.Add(time);
                }
            }

            return recovered;
        }

        // Compress and encode to bytes
        public static byte[] CompressIntensityToBytes(List<float> values, float? forceScaling = null)
        {
            var descriptor = CompressIntensity(values, forceScaling);
            var bytes = descriptor.Encode();
            return bytes;
        }

        // Decompress from bytes
        public static List<float> DecompressIntensity(byte[] encodedCompressedIntensityDescriptor)
        {
            var descriptor = XicCompressedIntensityDescriptor.Decode(encodedCompressedIntensityDescriptor);
            var recovered = DecompressIntensity(descriptor);
            return recovered;
        }

        public static byte[] CompressTimeToBytes(List<float> values, double tolerance = 0)
        {
            var descriptor = CompressTime(values, tolerance);
            var bytes = descriptor.Encode();
            return bytes;
        }

        public static List<float> DecompressTime(byte[] encodedCompressedTimeDescriptor)
        {
            var descriptor = XicCompressedTimeDescriptor.Decode(encodedCompressedTimeDescriptor);
            var recovered = DecompressTime(descriptor);
            return recovered;
        }


        // Compress time data signal
        public static XicCompressedTimeDescriptor CompressTime(List<float> values, double tolerance = 0)
        {
            // tolerance is a percentage of "similarity" to be within

            if (values.Count == 0)
                return new XicCompressedTimeDescriptor(0, 0, new List<RleEntry<byte, short>>());
            // start with tr-delta coding and quantization to exploit sparsity and small ranges as good as possible.

            var lst = values;
            // StartTime is the smallest time, which equals the first time only for ascending
            // input; decompression starts its running sum there.
            var minTime = lst.Min();
            // Prepending 0 keeps one delta per sample, so the first sample decodes to StartTime
            // itself.
            var deltas = new List<float> { 0 }.Concat(lst.Skip(1).Zip(lst.Take(lst.Count - 1), (x, y) => x - y))
                .ToList();

            // global maximum for scaling
            var maxDelta = deltas.Max();

            // scale to 16 bit (note that tr 0 is not efficient compressed, but covers the rare case of discontinuities.)
            var scaledDeltas = deltas.Select(x => (short)((x / maxDelta) * 32767)).ToList();


            // Tolerant RLE: tolerate small changes before switching to a new run.

            // RLE with a max count of 255 per entry due to the byte count
            var tolerantRle = new List<int>();
            // Closed runs, each stored as (average scaled delta, sample count).
            var finalList = new List<(double, int)>();

            for (var i = 0; i < scaledDeltas.Count; i++)
            {
                if (!tolerantRle.Any())
                {
                    tolerantRle.Add(scaledDeltas[i]);
                    continue;
                }

                // check if scaled delta is within tolerance of the running average

                var avg = tolerantRle.Average(); // adding average might be more tolerant... but slower.
                // A delta joins the current run when it lies within plus or minus tolerance (as a
                // fraction) of the run's average. With tolerance 0.05 and average 32767 the window
                // is 31128.65 to 34405.35, and with tolerance 0 only equal values join.
                var lowerBound = avg * (1 - tolerance);
                var upperBound = avg * (1 + tolerance);

                if (scaledDeltas[i] >= lowerBound && scaledDeltas[i] <= upperBound)
                {
                    tolerantRle.Add(scaledDeltas[i]);
                    continue;
                }

                // The run is stored as its average, so each member's own delta is replaced by it
                // and the decoded times accumulate the difference.
                finalList.Add((avg, tolerantRle.Count));
                tolerantRle.Clear();
                tolerantRle.Add(scaledDeltas[i]);
            }

            // Closes the last open run; values is non-empty here, so it holds at least one delta.
            finalList.Add((tolerantRle.Average(), tolerantRle.Count));

            var rleExpanded = new List<RleEntry<byte, short>>();
            foreach (var tuple in finalList)
            {
                var value = tuple.Item1;
                var length = tuple.Item2;
                var scaled = (short)Math.Round(value);
                // Runs longer than 255 are split: a run of 600 becomes two entries of 255 and one
                // of 90, all carrying the same rounded value.
                var count = length / 255;

                for (var i = 0; i < count; i++)
                {
                    rleExpanded.Add(new RleEntry<byte, short>(255, scaled));
                }

                var remainder = length - (count * 255);
                if (remainder > 0)
                {
                    rleExpanded.Add(new RleEntry<byte, short>((byte)remainder, scaled));
                }
            }

            // DeltaScale carries the largest delta so that decompression can undo the division by
            // it.
            return new XicCompressedTimeDescriptor(startTime: minTime, deltaScale: maxDelta, rleEntries: rleExpanded);
        }

        // compress intensity
        public static XicCompressedIntensityDescriptor CompressIntensity(List<float> values, float? forceScaling = null)
        {
            if (values.Count == 0)
                return new XicCompressedIntensityDescriptor(1, new List<RleEntry<byte, Half>>());
            var maxIntensity = values.Max();
            // Values are divided by the scale so the largest stays at or below 65000, inside
            // Half's range. A maximum of 130000 gives scale 2, while any maximum up to 65000 keeps
            // scale 1; a forced scaling overrides both.
            var scaleFactor = forceScaling ?? (maxIntensity <= 65000 ? 1 : maxIntensity / 65000);


            // start with float16 encoding and large scale normalization (standard is 65504)

            var halfLst = values.Select(x => (Half)(x / scaleFactor)).ToList();

            // perform RLE
            List<Half> halflst = null;
            var rle1 = new List<(Half, int)>();

            // Exact-match run-length coding: a new run starts whenever a Half differs from the
            // run's first value, so [0,0,0,5,5,0] gives (0,3),(5,2),(0,1). Nearby floats that
            // round to the same Half merge into one run.
            foreach (var item in halfLst)
            {
                if (halflst == null)
                {
                    halflst = new List<Half> { item };
                    continue;
                }

                if (item == halflst.First())
                {
                    halflst.Add(item);
                    continue;
                }

                rle1.Add((halflst.First(), halflst.Count()));
                halflst = new List<Half> { item };
            }

            // Closes the last run; values is non-empty, so the current run exists here.
            rle1.Add((halflst.First(), halflst.Count()));


            // expand to simple rle
            var rleExpanded = new List<RleEntry<byte, Half>>();
            foreach (var valueTuple in rle1)
            {
                var (value, length) = valueTuple;
                // Same 255-per-entry split as in CompressTime.
                var count = length / 255;

                for (var i = 0; i < count; i++)
                {
                    rleExpanded.Add(new RleEntry<byte, Half>(255, value));
                }

                var remainder = length - (count * 255);
                if (remainder > 0)
                {
                    rleExpanded.Add(new RleEntry<byte, Half>((byte)remainder, value));
                }
            }

            return new XicCompressedIntensityDescriptor(scaleFactor, rleExpanded);
        }

        /// <summary>
        /// Runs the joint compression below and encodes both descriptors, giving byte arrays that
        /// DecompressTime(byte[]) and DecompressIntensity(byte[]) read back.
        /// </summary>
        public static (byte[], byte[]) JointCompressXicToBytesWithBoringDataElimination(List<float> timeData,
            List<float> intensityData, float timeTolerance = 0.05f)
        {
            var (timeDescriptor, intensityDescriptor) =
                JointCompressXicWithBoringDataElimination(timeData, intensityData, timeTolerance);
            var timeBytes = timeDescriptor.Encode();
            var intensityBytes = intensityDescriptor.Encode();
            return (timeBytes, intensityBytes);
        }

        public static (XicCompressedTimeDescriptor, XicCompressedIntensityDescriptor)
            JointCompressXicWithBoringDataElimination(List<float> timeData, List<float> intensityData,
                float timeTolerance = 0.05f)
        {
            // Perform joint XIC compression. This basically assumes, that there is some actual content.

            // intensity has higher information entropy, so optimize the number of data points by annihilating plateaus if possible


            // first: perform intensity RLE on quantized, minimal size intensity

            var intensityRleInformation = CompressIntensity(intensityData);
            // Sample indices, in the original order, whose times will be dropped.
            var skipIndices = new List<int>();
            // copy to change data structure

            var finalIntensity = new List<RleEntry<byte, Half>>();
            {
                // Index in the uncompressed sample sequence of the first sample covered by the
                // current entry.
                var runningIndex = 0;
                foreach (var interval in intensityRleInformation.Intervals)
                {
                    // A zero entry longer than 2 keeps only its first and last sample, so the
                    // decoded trace still sits at 0 at both edges. Long zero runs were already
                    // split at 255, so a run of 300 zeros arrives as (255,0) and (45,0), becomes
                    // two (2,0) entries, and skips indices 1 to 253 and 256 to 298.
                    if (interval.Value == (Half)0 && interval.Count > 2)
                    {
                        // edgecase
                        for (var i = runningIndex + 1; i < runningIndex + interval.Count - 1; i++)
                        {
                            skipIndices.Add(i);
                        }

                        finalIntensity.Add(new RleEntry<byte, Half>(2, (Half)0));
                    }
                    else
                    {
                        finalIntensity.Add(interval);
                    }

                    runningIndex += interval.Count;
                }
            }


            // remove time data accordingly
            var finalTime = timeData.Select((x, i) => (x, i)).Where(x => !skipIndices.Contains(x.Item2))
                .Select(x => x.Item1).ToList();

            // The removed interior times make the delta across each gap larger, so it usually
            // forms its own run and may become the DeltaScale. The default tolerance lets nearly
            // equal spacings share one run.
            var timeDescriptor = CompressTime(finalTime, timeTolerance);

            // The original scaling factor is kept, since the surviving Half values were produced
            // with it.
            var intensityDescriptor = new XicCompressedIntensityDescriptor(intensityRleInformation.ScalingFactor,
                finalIntensity);


            // Holds only when timeData and intensityData have the same length, because the time
            // list is shortened by exactly the skipped indices.
            if (timeDescriptor.TotalCount != intensityDescriptor.TotalCount) throw new Exception("Unequal counts");

            return (timeDescriptor, intensityDescriptor);
        }
    }
}
