// Stand-in of the host SDK (not the host's code): display options of a (multi-)selection parameter in the host's editor.
namespace Thermo.Magellan.BL.Processing
{
    public partial class StringSelectionParameterAttribute
    {
        /// <summary>Whether the editor sorts the selection values.</summary>
        public bool Sorted { get; set; }
        /// <summary>Whether the order of the selected values matters.</summary>
        public bool InfluencesOrder { get; set; }
    }
}
