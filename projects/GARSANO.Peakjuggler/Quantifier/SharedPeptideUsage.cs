/*
 * Choices for which peptides are used: only unique ones, those shared within one protein group, or
 * all. Each DisplayName gives the text shown for its choice.
 */
using Thermo.Magellan.Utilities;

namespace GARSANO.Peakjuggler.Quantifier
{
    public enum SharedPeptideUsage
    {
        [DisplayName("Use only unique peptides")]
        NotUsed,
        [DisplayName("Use peptides shared between one protein group")]
        UseOnlyForProteinGroups,
        [DisplayName("Use all peptides")]
        UseAll,
    }
}
