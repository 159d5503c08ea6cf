// Stand-in of the host SDK (not the host's code): mass recalibration services. The stand-in has no
// recalibration: the corrected value is the measured one.
namespace Thermo.Magellan.Services.Interfaces
{
    public partial interface ICorrectionServiceFactory
    {
        void Initialize();
        IMassCorrectionService GetMassCorrectionService(int workflowId, int spectrumFileId);
    }

    public partial interface IMassCorrectionService
    {
        double GetCorrectedValue(double mz, double retentionTime);
    }

    public partial class CorrectionServiceFactory : ICorrectionServiceFactory
    {
        public void Initialize() { }
        public IMassCorrectionService GetMassCorrectionService(int workflowId, int spectrumFileId) => new IdentityMassCorrection();
    }

    public partial class IdentityMassCorrection : IMassCorrectionService
    {
        public double GetCorrectedValue(double mz, double retentionTime) => mz;
    }
}

namespace Thermo.Magellan.BL.Processing
{
    public partial class ProcessingServices
    {
        public Thermo.Magellan.Services.Interfaces.CorrectionServiceFactory CorrectionServiceFactory { get; set; } =
            new Thermo.Magellan.Services.Interfaces.CorrectionServiceFactory();
    }
}
