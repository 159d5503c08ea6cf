/*
 * One chart coordinate; PlotTools fills X from Item1 and Y from Item2.
 */
namespace GARSANO.aqQuant.Utils.Models
{
   public class ChartPoint
    {

        public double X { get; set; }
        public double Y { get; set; }
    }
}
