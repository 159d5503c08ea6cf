/*
 * Plain data holder pairing a numeric Id with an Accession string.
 */
namespace GARSANO.apQuant.Utils.Output
{
    public class ProteinDto
    {
        public int Id { get; set; }

        public string Accession { get; set; }
    }
}
