// Stand-in of the host SDK (not the host's code): a modification parameter restricted to peptide-terminal modifications.
namespace Thermo.Magellan.BL.Processing
{
    public partial class PeptideTerminusModificationParameter : ModificationParameter
    {
    }

    public partial class PeptideTerminusModificationParameterAttribute : ModificationParameterAttribute
    {
    }
}
