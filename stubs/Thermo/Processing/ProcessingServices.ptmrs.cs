// Stand-in of the host SDK (not the host's code): the PSM query reader service.
using Thermo.Magellan.BL.Processing.Interfaces;

namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingServices
    {
        private MassPeakQueryItemReaderService m_massPeakQueryItemReaderService;

        /// <summary>Reads the PSMs of PeptideSpectrumMatchService with the spectra of SpectrumProcessingService.</summary>
        public IMassPeakQueryItemReaderService MassPeakQueryItemReaderService
        {
            get
            {
                PeptideSpectrumMatchService.Spectra = SpectrumProcessingService;
                if (m_massPeakQueryItemReaderService == null)
                    m_massPeakQueryItemReaderService = new MassPeakQueryItemReaderService(PeptideSpectrumMatchService);
                return m_massPeakQueryItemReaderService;
            }
        }
    }
}
