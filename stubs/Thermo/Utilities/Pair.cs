// Stand-in of the host SDK (not the host's code): a pair of values.
namespace Thermo.Magellan.Utilities
{
    public partial class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; set; }
        public T2 Second { get; set; }
    }
}
