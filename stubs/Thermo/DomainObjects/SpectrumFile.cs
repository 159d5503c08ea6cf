// Stand-in of the host SDK (not the host's code): a raw (spectrum) file of a workflow run. The stand-in gives
// ID and SpectrumFileID the same value (nodes key files by either).
namespace Thermo.Magellan.BL.DomainObjects
{
    public partial class SpectrumFile
    {
        public int ID { get; set; }
        public int SpectrumFileID { get => ID; set => ID = value; }
        public string FullPhysicalFileName { get; set; }
    }
}
