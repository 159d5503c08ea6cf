// Stand-in of the host SDK (not the host's code): a filter over spectra by MS order and polarity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.MassSpec
{
    public partial class SpectrumFilter
    {
        private readonly List<Func<MassSpectrum, bool>> m_conditions = new List<Func<MassSpectrum, bool>>();

        private static bool Compare<T>(EqualityConditionOperator op, T value, T reference) where T : IComparable
        {
            int c = value.CompareTo(reference);
            switch (op)
            {
                case EqualityConditionOperator.Equal: return c == 0;
                case EqualityConditionOperator.NotEqual: return c != 0;
                case EqualityConditionOperator.Less: return c < 0;
                case EqualityConditionOperator.LessOrEqual: return c <= 0;
                case EqualityConditionOperator.Greater: return c > 0;
                default: return c >= 0;
            }
        }

        /// <summary>Keeps spectra whose MS order compares as asked with any of the given orders.</summary>
        public void SetMSOrderFilter(EqualityConditionOperator op, params MSOrderType[] orders)
        {
            m_conditions.Add(s => op == EqualityConditionOperator.NotEqual
                ? orders.All(o => s.ScanEvent.MSOrder != o)
                : orders.Any(o => Compare(op, (int)s.ScanEvent.MSOrder, (int)o)));
        }

        public void SetPolarityFilter(EqualityConditionOperator op, PolarityType polarity)
        {
            m_conditions.Add(s => Compare(op, (int)s.ScanEvent.Polarity, (int)polarity));
        }

        public bool Matches(MassSpectrum spectrum) => m_conditions.All(c => c(spectrum));

        public MassSpectrumCollection FilterSpectra(IEnumerable<MassSpectrum> spectra)
        {
            return new MassSpectrumCollection(spectra.Where(Matches));
        }
    }
}
