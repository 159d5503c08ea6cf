using System;

namespace GARSANO.Examples.Host
{
    /// <summary>The example host: runs the nodes the way the host program would and prints what they wrote.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("Example host");
            return 0;
        }
    }
}
