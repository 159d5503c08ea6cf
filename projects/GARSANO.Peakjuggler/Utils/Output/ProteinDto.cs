/*
 * A data holder pairing a numeric id with an accession string.
 */
namespace GARSANO.Peakjuggler.Utils.Output
{
    public class ProteinDto
    {
        public int Id { get; set; }
        public string Accession { get; set; }
    }
}
