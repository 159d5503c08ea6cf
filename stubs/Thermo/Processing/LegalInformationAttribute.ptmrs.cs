// Stand-in of the host SDK (not the host's code): the licence type a node declares.
namespace Thermo.Magellan.BL.Processing
{
    public partial class LegalInformationAttribute
    {
        public string LicenseType { get; set; }
    }

    public static partial class StandardLicenseTypes
    {
        public const string ClosedSource = "ClosedSource";
    }
}
