// Stand-in of the host SDK (not the host's code): peak look-ups on a centroid list (used by apQuant).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.MassSpec
{
    public partial class MassCentroidCollection
    {
        /// <summary>The centroids with lowMass ≤ position ≤ highMass, in list order.</summary>
        public IEnumerable<MassCentroid> FindAllPeaksWithinMassRange(double lowMass, double highMass)
            => this.Where(c => c.Position >= lowMass && c.Position <= highMass).ToList();

        /// <summary>The centroid nearest to the position, or null when the list is empty.</summary>
        public MassCentroid FindClosestPeak(double position)
        {
            MassCentroid best = null;
            foreach (var c in this)
                if (best == null || Math.Abs(c.Position - position) < Math.Abs(best.Position - position))
                    best = c;
            return best;
        }
    }
}
