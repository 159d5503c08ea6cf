// Stand-in of the host SDK (not the host's code): purposes a parameter can be tagged with (IntendedPurpose).
// Strings, since the callers write both IntendedPurpose = "X" and IntendedPurpose = ParameterPurpose.X.
namespace Thermo.Magellan.BL.Processing
{
    public static partial class ParameterPurpose
    {
        public const string ProteinDatabase = "ProteinDatabase";
        public const string Enzyme = "Enzyme";
        public const string PrecursorTolerance = "PrecursorTolerance";
        public const string FragmentTolerance = "FragmentTolerance";
        public const string FragmentMassTolerance = "FragmentMassTolerance";
        public const string RunTargetDecoy = "RunTargetDecoy";
        public const string FixedModification = "FixedModification";
        public const string FixedProteinNTermModification = "FixedProteinNTermModification";
        public const string DynamicNTermModification = "DynamicNTermModification";
        public const string DynamicModification = "DynamicModification";
        /// <summary>Group purpose: every modification parameter (see ProcessingNodeInfo.GetParametersForPurpose).</summary>
        public const string AminoAcidModifications = "AminoAcidModifications";
        public const string StrictScoreThresholdForPeptideValidation = "StrictScoreThresholdForPeptideValidation";
        public const string WriteIonSeriesLabels = "WriteIonSeriesLabels";
        public const string DefaultProteinScoringFunction = "DefaultProteinScoringFunction";
        public const string AnnotationNodeAveragePrecursorMassCalculation = "AnnotationNodeAveragePrecursorMassCalculation";
    }
}
