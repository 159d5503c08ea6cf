/*
 * Stores a peptide's database indices, missed cleavages, occurrence string, ion counts,
 * modifications and sequence as settable properties.
 */
using MSAmanda.Utils;

namespace MSAmanda.Core
{
   public class TrimmedPeptide
   {

      public string DBIndices { get; set; }
      public int MissedCleavages { get; set; }
      public string Occurrences { get; set; }
      public int NrIons { get; set; }
      public int MatchedIons { get; set; }
      public string Modifications { get; set; }
      public string Sequence { get; set; }
   }
}
