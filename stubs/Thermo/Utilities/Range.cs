// Stand-in of the host SDK (not the host's code): a closed range [LowerLimit, UpperLimit].
using System;

namespace Thermo.Magellan.Utilities
{
    public partial class Range<T> where T : IComparable<T>
    {
        public Range(T lowerLimit, T upperLimit)
        {
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public T LowerLimit { get; }
        public T UpperLimit { get; }

        public bool Contains(T value) => LowerLimit.CompareTo(value) <= 0 && UpperLimit.CompareTo(value) >= 0;
        public override string ToString() => $"[{LowerLimit}, {UpperLimit}]";
    }

    public static partial class Range
    {
        /// <summary>The range between the two values (in either order).</summary>
        public static Range<T> Create<T>(T a, T b) where T : IComparable<T>
            => a.CompareTo(b) <= 0 ? new Range<T>(a, b) : new Range<T>(b, a);
    }
}
