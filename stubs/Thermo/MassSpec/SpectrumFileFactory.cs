// Stand-in of the host SDK (not the host's code): opens a raw file for reading its spectra. Raw files are MGF
// files here (read by MgfReader, MS1 and MSn blocks); spectra come in file order (retention-time order).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.MassSpec
{
    public partial interface IMassSpectrumSource : IDisposable
    {
        void Open(string fileName);
        IEnumerable<MassSpectrum> GetFilteredSpectra(SpectrumFilter filter);
    }

    public partial class SpectrumFileFactory
    {
        public static SpectrumFileFactory Instance { get; } = new SpectrumFileFactory();

        /// <summary>A reader for the file, or null when the file type cannot be read.</summary>
        public IMassSpectrumSource CreateSpectrumFileReader(string fileName) =>
            fileName.EndsWith(".mgf", StringComparison.OrdinalIgnoreCase) ? new MgfSpectrumSource() : null;
    }

    public partial class MgfSpectrumSource : IMassSpectrumSource
    {
        private List<MassSpectrum> m_spectra;

        public void Open(string fileName) => m_spectra = MgfReader.Read(fileName, 0, 1);

        public IEnumerable<MassSpectrum> GetFilteredSpectra(SpectrumFilter filter)
        {
            if (m_spectra == null)
                throw new InvalidOperationException("The spectrum file is not open");
            return m_spectra.Where(filter.Matches).Select(s => s.Clone());
        }

        public void Dispose() => m_spectra = null;
    }
}
