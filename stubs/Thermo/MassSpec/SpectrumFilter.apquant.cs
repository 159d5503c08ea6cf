// Stand-in of the host SDK (not the host's code): filter of spectra by retention time.
using System.Linq;
using Thermo.Magellan.Utilities;

namespace Thermo.Magellan.MassSpec
{
    public partial class SpectrumFilter
    {
        /// <summary>Keeps spectra whose (first) retention time lies in one of the ranges (Equal / GreaterOrEqual:
        /// inside; NotEqual: outside all).</summary>
        public void SetRetentionTimeFilter(EqualityConditionOperator op, params Range<double>[] ranges)
        {
            m_conditions.Add(s =>
            {
                var rt = s.Header.RetentionTimes.FirstOrDefault();
                var inside = ranges.Any(r => r.Contains(rt));
                return op == EqualityConditionOperator.NotEqual ? !inside : inside;
            });
        }
    }
}
