/*
 * Plain data holder for a precursor: settable m/z, uncharged mass, intensity, charge, C13 and Rank
 * values.
 */
namespace MSAmanda.Utils
{
    public class Precursor
    {


        public double MOverZ { get; set; }
        public double UnChargedMass { get; set; }
        public double Intensity { get; set; }
        public int Charge { get; set; }
        public int C13 { get; set; }
        public int Rank { get; set; }
    }
}
